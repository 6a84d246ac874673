/*
 * Lets the player change how long temporary item stacks last, using a startup toggle and a
 * duration setting, with 80 seconds as the baseline. When enabled, Harmony patches two game
 * methods. A prefix on a nested inventory storage method shifts the incoming decay duration by the
 * configured difference from 80. A postfix on the container's per-item rate calculation replaces
 * the rate with one over the configured duration. Both patches recheck the toggle each call.
 */
using System;
using System.Reflection;
using RoR2;
using RaldaLio;

namespace Tweaks.Others
{
    internal static class TemporaryItems
    {
        private static BepInEx.Configuration.ConfigEntry<bool> enabled;
        private static BepInEx.Configuration.ConfigEntry<float> duration;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindStartupBool("Other - Temporary Items", "Enabled", true, "Enable temporary item duration changes. Restart to apply.");
            duration = Config.ConfigManager.Bind("Other - Temporary Items", "Duration Of Temporary Items", 90f, new BepInEx.Configuration.ConfigDescription(
                "Seconds of lifetime per temporary item stack. Existing slots retain their cached duration; start a new run after changing this value. Vanilla: 80 seconds.",
                new BepInEx.Configuration.AcceptableValueRange<float>(0.01f, 1000000f)));
            if (!enabled.Value) return;
            var patcher = new HarmonyLib.Harmony("quameTia.sybeVia.TemporaryItems");
            // The storage type is non-public, so it is looked up by name; if it is not found, only
            // the rate patch is applied.
            var storage = typeof(Inventory).GetNestedType("TempItemsStorage", BindingFlags.NonPublic);
            if (storage != null)
                patcher.Patch(
                    ReflectionTools.Method(storage, "SetDecayDurationServer"),
                    prefix: new HarmonyLib.HarmonyMethod(typeof(TemporaryItems), nameof(BeforeStorageDuration)));
            patcher.Patch(
                ReflectionTools.Method(typeof(TempItemContainer), "CalcDecayRateForItem"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(TemporaryItems), nameof(AfterDuration)));
        }

        /// <summary>
        /// Shifts rather than replaces: with a 90 second setting, an incoming 80 becomes 90 and an
        /// incoming 40 becomes 50, and the clamp keeps the result at least 0.01.
        /// </summary>
        private static void BeforeStorageDuration(ref float newDecayDuration)
        {
            if (Config.ConfigManager.Get(enabled))
                newDecayDuration = Math.Max(0.01f, newDecayDuration + EffectiveDuration - 80f);
        }

        /// <summary>
        /// Falls back to 80 when Init has not run or the toggle is off, so the shift in
        /// BeforeStorageDuration is zero.
        /// </summary>
        internal static float EffectiveDuration
            => enabled != null && Config.ConfigManager.Get(enabled) ? Config.ConfigManager.Get(duration) : 80f;

        /// <summary>
        /// A duration of 90 gives a rate of about 0.0111 per second; the configured range keeps the
        /// divisor at least 0.01.
        /// </summary>
        private static void AfterDuration(ref float __result)
        {
            if (Config.ConfigManager.Get(enabled)) __result = 1f / Config.ConfigManager.Get(duration);
        }
    }
}
