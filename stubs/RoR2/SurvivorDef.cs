// Stand-in for the game's RoR2.SurvivorDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public string descriptionToken;
    }
}
