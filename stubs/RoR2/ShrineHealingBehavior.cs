// Stand-in for the game's RoR2.ShrineHealingBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineHealingBehavior : NetworkBehaviour
    {
        public int maxPurchaseCount;
        public float costMultiplierPerPurchase;
        public float baseRadius;
        public float radiusBonusPerPurchase;
        public HealingWard healingWard;
        public int purchaseCount;

        private void Start()
        {
        }

        /// <summary>
        /// Only counts purchases; the game's version also widens the healing ward.
        /// </summary>
        public void AddShrineStack(Interactor activator) => purchaseCount++;
    }
}
