/*
 * Replaces the Focused Convergence math on the holdout-zone and kill-zone controllers. Configure
 * binds the settings, then puts prefixes on each nested FocusConvergenceController's ApplyRadius
 * and ApplyRate. Each prefix reads the controller's current stack count by reflection. When the
 * config is inactive, the prefixes let the original run; otherwise they apply the configured
 * divisor or speed-up and skip it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Lunar {
internal static class FocusedConvergence {
    private static LunarConfig c;
    internal static void Init() => LunarConfigSupport.Register("FocusConvergence", Configure);
    private static void Configure(LunarConfig config) {
        c = config;
        c.Pair("Charge Speed Increase (%)", 30f, 30f, "Additional holdout-zone charge speed.", 1f);
        c.Pair("Radius Divisor", 2f, 2f, "Divide the zone radius by this amount. Vanilla: 2 +2 per stack.", 1f);
        c.Number("Maximum Effective Stacks", 3f, "Maximum item stacks used per team.", 1f);
        c.Number("Startup Delay", 3f, "Seconds before the effect activates.", 1f);
        // The shrink shown is 100 − 100 / divisor, so a divisor of 2 reads as 50% smaller. The
        // per-stack part is left out when its divisor is 0.
        c.Describe(() => "Teleporters charge " + c.Values.V("Charge Speed Increase (%)", "%", "cIsUtility") + " faster, but the size of the Teleporter zone is <style=cIsHealth>" + (100f - 100f / Mathf.Max(.001f, c.Values.F("Radius Divisor"))).ToString("0.##") + "%</style>" + (c.Values.F("Radius Divisor Per Stack")==0f?"":" <style=cStack>(-" + (100f - 100f / Mathf.Max(.001f, c.Values.F("Radius Divisor Per Stack"))).ToString("0.##") + "% per stack)</style>") + " smaller.");
        foreach (string type in new[]{"RoR2.HoldoutZoneController", "RoR2.KillZoneController"}) {
            string nested = type + "+FocusConvergenceController";
            // The cap and startup-delay bindings are registered before the type lookup and the
            // enabled check. They are therefore set up even when a nested controller is missing or
            // the tweak is off.
            c.FieldValue(nested, "cap", "Maximum Effective Stacks", 1f, "DoUpdate");
            c.FieldValue(nested, "startupDelay", "Startup Delay", 1f, "DoUpdate");
            Type controller = typeof(CharacterBody).Assembly.GetType(nested);
            if (controller == null) continue;
            if (!c.Values.Enabled.Value) continue;
            MethodInfo radius = RaldaLio.ReflectionTools.Method(controller, "ApplyRadius");
            MethodInfo rate = RaldaLio.ReflectionTools.Method(controller, "ApplyRate");
            if (radius != null) UncommonItemSupport.Harmony.Patch(radius, prefix: new HarmonyMethod(typeof(FocusedConvergence), nameof(Radius)));
            if (rate != null) UncommonItemSupport.Harmony.Patch(rate, prefix: new HarmonyMethod(typeof(FocusedConvergence), nameof(Rate)));
        }
    }
    private static int Count(object o) => (int)RaldaLio.ReflectionTools.Field(o.GetType(), "currentFocusConvergenceCount").GetValue(o);
    private static bool Radius(object __instance, ref float radius) {
        if (!c.Values.Active) return true;
        int count = Count(__instance);
        // Zero stacks leave the radius untouched but still skip the original. Max(.001) stops a
        // zero or negative divisor from dividing by zero or flipping the sign; a total of 2 turns
        // a radius of 30 into 15.
        if (count > 0) radius /= Mathf.Max(.001f, c.Values.Total("Radius Divisor", count));
        return false;
    }
    private static bool Rate(object __instance, ref float rate) {
        if (!c.Values.Active) return true;
        int count = Count(__instance);
        // The percent becomes a multiplier: a total of 30 scales the rate by 1.3. With zero stacks
        // the rate is kept, and the original is still skipped.
        if (count > 0) rate *= 1f + c.Values.Total("Charge Speed Increase (%)", count) / 100f;
        return false;
    }
}
}
