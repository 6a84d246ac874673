/*
 * Writes one log line describing a Chance Shrine's five base reward weights at a given purchase
 * and phase. Init binds the config toggle that Record reads each time it is called.
 */
using System.Globalization;

namespace Tweaks.DebugStuff {
    internal static class ChanceShrineChances {
        static BepInEx.Configuration.ConfigEntry<bool> enabled;

        internal static void Init() =>
            enabled = Config.ConfigManager.BindBool("Debug - Shrine of Chance", "Log Shrine Chances", true, "Log each Chance Shrine's reward chances before and after each purchase.", true);

        internal static void Record(UnityEngine.GameObject shrine, int purchase, string phase, float[] weights) {
            // Logging happens only on the server, only while the toggle is on and only for a
            // shrine object that still exists, since Unity treats a destroyed GameObject as false.
            if (!UnityEngine.Networking.NetworkServer.active || !shrine || !Config.ConfigManager.Get<bool>(enabled)) return;
            var position = shrine.transform.position;
            // The weights array needs at least five entries in the order Nothing, Equipment,
            // Common, Uncommon, Legendary; invariant culture keeps the decimal point fixed, and
            // 0.### turns 12.34567 into 12.346.
            RaldaLio.Log.Info(string.Format(CultureInfo.InvariantCulture,
                "[Chance Shrine] scene={0} shrine={1} position=({2:0.##}, {3:0.##}, {4:0.##}) purchase={5} {6} | Base chances: Nothing={7:0.###}%, Equipment={8:0.###}%, Common={9:0.###}%, Uncommon={10:0.###}%, Legendary={11:0.###}% (before Chance Doll or item replacements)",
                shrine.scene.name, shrine.GetInstanceID(), position.x, position.y, position.z, purchase, phase,
                weights[0], weights[1], weights[2], weights[3], weights[4]));
        }
    }
}
