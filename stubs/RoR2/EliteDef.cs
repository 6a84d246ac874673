// Stand-in for the game's RoR2.EliteDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f;
    }
}
