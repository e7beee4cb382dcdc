// Stand-in for the mod loader's Logger: makes named log sources and keeps them.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
