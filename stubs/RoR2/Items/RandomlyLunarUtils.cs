// Stand-in for the game's RoR2.Items.RandomlyLunarUtils: no replacement without game rules.
using System.Collections.Generic;

namespace RoR2.Items
{
    public static class RandomlyLunarUtils
    {
        public static UniquePickup CheckForLunarReplacement(UniquePickup pickup, Xoroshiro128Plus rng) => pickup;

        public static void CheckForLunarReplacementUniqueArray<T>(T pickups, Xoroshiro128Plus rng) where T : IList<UniquePickup>
        {
        }
    }
}
