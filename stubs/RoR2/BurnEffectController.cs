// Stand-in for the game's RoR2.BurnEffectController: plain values, shows nothing.
using UnityEngine;

namespace RoR2
{
    public class BurnEffectController : MonoBehaviour
    {
        public class EffectParams
        {
            public Material overlayMaterial;
            public GameObject fireEffectPrefab;
        }

        public static EffectParams normalEffect = new EffectParams();

        public EffectParams effectType = normalEffect;

        /// <summary>
        /// Empty here, so no burn overlay or fire effect appears; the game's version adds them.
        /// </summary>
        public void Start()
        {
        }
    }
}
