// Stand-in for the game's RoR2.KarmaTriggerDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class KarmaTriggerDef : ScriptableObject
    {
        public string identifier;
    }
}
