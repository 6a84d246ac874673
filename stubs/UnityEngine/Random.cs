// Stand-in for Unity's UnityEngine.Random: a seeded System.Random.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Fixed seed 12345, so every run yields the same sequence, unlike Unity, which seeds
        /// itself differently each run.
        /// </summary>
        private static readonly System.Random rng = new System.Random(12345);

        public static float value { get { lock (rng) return (float)rng.NextDouble(); } }
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) { lock (rng) return maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive; }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }

        public static Quaternion rotation => new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
    }
}
