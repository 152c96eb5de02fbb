// Stand-in for BepInEx.PluginInfo (BepInEx.dll): a loaded plug-in's metadata and live instance.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }
}
