// Stand-in for BepInEx 5's BepInEx.PluginInfo: what the loader knows about a loaded plug-in.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}
