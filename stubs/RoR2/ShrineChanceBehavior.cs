// Stand-in for the game's RoR2.ShrineChanceBehavior: plain values; a use counts and raises the purchase event.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineChanceBehavior : NetworkBehaviour
    {
        public static event Action<bool, Interactor> onShrineChancePurchaseGlobal;

        public int maxPurchaseCount;
        public float costMultiplierPerPurchase;
        public float failureChance;
        public PickupDropTable dropTable;
        public Transform dropletOrigin;
        public GameObject effectPrefabShrineRewardNormal;
        public int successfulPurchaseCount;

        private void Start()
        {
        }

        /// <summary>
        /// Unlike the game, a success drops no item and does not raise the cost.
        /// </summary>
        public void AddShrineStack(Interactor activator)
        {
            bool failed = Util.CheckRoll(failureChance * 100f);
            if (!failed) successfulPurchaseCount++;
            onShrineChancePurchaseGlobal?.Invoke(failed, activator);
        }
    }
}
