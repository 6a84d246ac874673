// Stand-in for BepInEx 5's BepInEx.Paths; the host sets ConfigPath.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}
