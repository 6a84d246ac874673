// Stand-in for LookingGlass's ItemStatsDef: one item's stat lines and how their values are computed.
using System;
using System.Collections.Generic;
using RoR2;

namespace LookingGlass.ItemStatsNameSpace
{
    public class ItemStatsDef
    {
        public List<string> descriptions = new List<string>();
        public List<string> measurementUnits = new List<string>();
        public Func<CharacterMaster, int, List<float>> calculateValues;
    }
}
