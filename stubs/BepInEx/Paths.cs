// Stand-in for BepInEx's Paths: the folders a plug-in reads and writes, set by the host.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        /// <summary>Points every path at the BepInEx folder under root; the host calls it first.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.Combine(root, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }
}
