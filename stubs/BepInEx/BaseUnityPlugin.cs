// Stand-in for BepInEx.BaseUnityPlugin (BepInEx.dll): the MonoBehaviour base of a plug-in, with its logger, info and config.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            // The chainloader registers the info before it adds the component; the instance is filled in here, so the
            // plug-in is already registered when its own Awake runs.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}
