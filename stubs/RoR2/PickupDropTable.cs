// Stand-in for the game's RoR2.PickupDropTable: the base drop table; subclasses say what they hold.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public abstract class PickupDropTable : ScriptableObject
    {
        public bool canDropBeReplaced = true;

        public virtual int GetPickupCount() => 0;

        public virtual UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) => UniquePickup.none;

        public virtual void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng)
        {
            for (int i = 0; i < desiredCount; i++)
            {
                UniquePickup pickup = GeneratePickupPreReplacement(rng);
                if (pickup.isValid && !dest.Contains(pickup)) dest.Add(pickup);
            }
        }

        /// <summary>
        /// This stub hands back the pre-replacement pick unchanged and never reads
        /// canDropBeReplaced, while the game's GeneratePickup may replace that pick.
        /// </summary>
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => GeneratePickupPreReplacement(rng);

        public void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng, bool allowLoop = true) => GenerateDistinctPickupsPreReplacement(dest, desiredCount, rng);

        public PickupIndex GenerateDrop(Xoroshiro128Plus rng) => GeneratePickup(rng).pickupIndex;

        public PickupIndex[] GenerateUniqueDrops(int maxDrops, Xoroshiro128Plus rng)
        {
            List<UniquePickup> pickups = new List<UniquePickup>();
            GenerateDistinctPickups(pickups, maxDrops, rng);
            return pickups.ConvertAll(pickup => pickup.pickupIndex).ToArray();
        }
    }
}
