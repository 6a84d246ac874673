// Stand-in for LookingGlass's ItemDefinitions: the stat definitions, keyed by item index.
using System.Collections.Generic;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemDefinitions
    {
        public static Dictionary<int, ItemStatsDef> allItemDefinitions = new Dictionary<int, ItemStatsDef>();
    }
}
