// Stand-in for the mod loader's Paths: the game, loader, config and plugin folders (SetRoot picks the game folder).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string gameRoot;

        public static string GameRootPath => Root();
        public static string BepInExRootPath => Path.Combine(Root(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Stand-in only: makes dir the game folder, with BepInEx/config and BepInEx/plugins under it.</summary>
        public static void SetRoot(string dir)
        {
            gameRoot = Path.GetFullPath(dir);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        // Without SetRoot the game runs from a fresh temporary folder.
        private static string Root()
        {
            if (gameRoot == null)
            {
                SetRoot(Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N")));
            }
            return gameRoot;
        }
    }
}
