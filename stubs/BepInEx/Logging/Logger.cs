// Stand-in for BepInEx 5's BepInEx.Logging.Logger: creates log sources and lists them.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ICollection<ILogSource> Sources { get; } = new List<ILogSource>();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }
    }
}
