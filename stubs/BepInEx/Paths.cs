// Stand-in for BepInEx.Paths (BepInEx.dll): the BepInEx folder layout; the host sets the root.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Host call: points every path at bepInExFolder and makes sure the root and config folders exist.
        public static void SetRoot(string bepInExFolder)
        {
            BepInExRootPath = Path.GetFullPath(bepInExFolder);
            Directory.CreateDirectory(BepInExRootPath);
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
