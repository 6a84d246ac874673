// Stand-in for the game's RoR2.FogDamageController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class FogDamageController : NetworkBehaviour
    {
        [SerializeField]
        private float tickPeriodSeconds = 1f;
        [SerializeField]
        private float healthFractionPerSecond = 0.025f;
        public float healthFractionRampCoefficientPerSecond;
        [SerializeField]
        private float healthFractionRampIncreaseCooldown;
        [SerializeField]
        private BuffDef dangerBuffDef;
        [SerializeField]
        private float dangerBuffDuration = 0.6f;
        private bool isActive = true;
        public TeamFilter teamFilter;

        public IEnumerable<CharacterBody> GetAffectedBodies()
        {
            yield break;
        }

        private void FixedUpdate()
        {
            MyFixedUpdate(Time.fixedDeltaTime);
        }

        /// <summary>
        /// MyFixedUpdate is empty and GetAffectedBodies yields nothing in this stub, so fog never
        /// harms anyone; in the game the controller damages bodies caught in the fog at each tick.
        /// </summary>
        private void MyFixedUpdate(float deltaTime)
        {
        }
    }
}
