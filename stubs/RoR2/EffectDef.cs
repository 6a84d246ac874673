// Stand-in for the game's RoR2.EffectDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class EffectDef
    {
        public EffectIndex index = EffectIndex.Invalid;
        public GameObject prefab;
        public string prefabName;

        public EffectDef()
        {
        }

        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            prefabName = prefab ? prefab.name : null;
        }
    }
}
