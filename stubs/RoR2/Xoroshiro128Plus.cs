// Stand-in for the game's RoR2.Xoroshiro128Plus: a real seeded xoroshiro128+ generator.
namespace RoR2
{
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            ulong x = seed;
            state0 = SplitMix64(ref x);
            state1 = SplitMix64(ref x);
        }

        private static ulong SplitMix64(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        private static ulong RotateLeft(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0;
                ulong s1 = state1;
                ulong result = s0 + s1;
                s1 ^= s0;
                state0 = RotateLeft(s0, 55) ^ s1 ^ (s1 << 14);
                state1 = RotateLeft(s1, 36);
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1 << 24));

        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;

        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }
}
