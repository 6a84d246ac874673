// Stand-in for Unity's UnityEngine.Time: the game clocks are the frame's time, which the host's frames
// advance by deltaTime; realtimeSinceStartup reads a Stopwatch started with the process.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float unscaledTime => time;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float fixedTime => time;
        // Plain values; the game's part sets them as it runs frames.
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; set; }
    }
}
