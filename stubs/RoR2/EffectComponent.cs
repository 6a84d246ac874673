// Stand-in for the game's RoR2.EffectComponent: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;
        public bool applyScale;
        public string soundName;

        public void Reset()
        {
        }
    }
}
