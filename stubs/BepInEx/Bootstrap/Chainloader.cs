// Stand-in for BepInEx 5's BepInEx.Bootstrap.Chainloader; the host fills PluginInfos.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
