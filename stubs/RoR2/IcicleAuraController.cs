// Stand-in for the game's RoR2.IcicleAuraController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class IcicleAuraController : NetworkBehaviour
    {
        public float baseIcicleAttackInterval = 0.25f;
        public float icicleBaseRadius = 6f;
        public float icicleRadiusPerIcicle = 2f;
        public float icicleDamageCoefficientPerTick = 3f;
        public float icicleDamageCoefficientPerTickPerIcicle = 1f;
        public float icicleDuration = 5f;
        public float icicleProcCoefficientPerTick = 0.2f;
        public int icicleCountOnFirstKill = 2;
        public int baseIcicleMax = 6;
        public int icicleMaxPerStack = 6;
        public GameObject owner;
        private readonly List<float> icicleLifetimes = new List<float>();

        /// <summary>
        /// This body is empty in this stub, so no icicle ever expires or deals damage, whereas the
        /// game's controller ticks damage on the aura.
        /// </summary>
        private void FixedUpdate()
        {
        }

        private void OnOwnerKillOther()
        {
        }
    }
}
