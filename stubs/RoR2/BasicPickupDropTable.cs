// Stand-in for the game's RoR2.BasicPickupDropTable: plain values, no game rules.
using System.Collections.Generic;

namespace RoR2
{
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = 0.8f;
        public float tier2Weight = 0.2f;
        public float tier3Weight = 0.01f;
        public float bossWeight;
        public float lunarItemWeight;
        public float voidTier1Weight;
        public float voidTier2Weight;
        public float voidTier3Weight;
        public float voidBossWeight;
        private readonly WeightedSelection<UniquePickup> selector = new WeightedSelection<UniquePickup>();

        /// <summary>
        /// Empty here; the game refills the selector from the run's drop lists by these tier
        /// weights.
        /// </summary>
        public void RegenerateDropTable(Run run)
        {
        }

        public override int GetPickupCount() => selector.Count;

        public override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) => selector.Count == 0 ? UniquePickup.none : selector.Evaluate(rng.nextNormalizedFloat);

        public void Add(List<PickupIndex> sourceDropList, float chance)
        {
            if (chance <= 0f) return;
            foreach (PickupIndex pickupIndex in sourceDropList) selector.AddChoice(new UniquePickup(pickupIndex), chance);
        }
    }
}
