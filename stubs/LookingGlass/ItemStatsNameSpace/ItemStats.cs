// Stand-in for LookingGlass's ItemStats: appends an item's stat lines ("Label: value unit") to its description.
using System.Globalization;
using RoR2;

namespace LookingGlass.ItemStatsNameSpace
{
    public static class ItemStats
    {
        public static void GetItemStatsFormatted(ItemStatsDef itemStats, int count, ref string result, CharacterMaster master)
        {
            var values = itemStats.calculateValues(master, count);
            for (int i = 0; i < itemStats.descriptions.Count; i++)
                result += "\n" + itemStats.descriptions[i] + values[i].ToString("0.##", CultureInfo.InvariantCulture) + itemStats.measurementUnits[i];
        }
    }
}
