/*
 * Sets up the Corpse Lily blight cloud. Init registers the settings and ties the native blight
 * cooldown field to one of them. When the item is enabled at startup, it also hooks two methods of
 * the game's blight zone controller, which is found by reflection. Before each blight pass,
 * BeforeBlight rewrites the controller's stored damage-over-time info from the settings.
 * BeforeRadius recomputes when the cloud reaches full size. Init must run first, because both
 * hooks and DamageText read the shared config c.
 */
using System;
using System.Reflection;
using RoR2;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Hallowed;

internal static class CorpseLily
{
    /// <summary>
    /// Looked up by name with throwOnError set, so if the type is missing the class fails to
    /// initialise instead of patching nothing.
    /// </summary>
    private static readonly Type controllerType = typeof(CharacterBody).Assembly.GetType("RoR2.BlightZoneController", true);
    private static readonly FieldInfo dotField = ReflectionTools.Field(controllerType, "_blightDotInfo");
    private static readonly MethodInfo teamCount = ReflectionTools.Method(controllerType, "GetTeamBlightZoneStackCount");
    /// <summary>
    /// Assigned only in Init; every hook below dereferences it.
    /// </summary>
    private static UncommonConfig c;

    internal static void Init()
    {
        UncommonItemSupport.Ensure();
        c = new("Corpse Lily", "BlightZone", true, "Hallowed");
        // Pair makes a base entry plus a "... Per Stack" entry, which DamageText reads back by
        // that suffixed name.
        c.Pair("Damage Per Second (%)", 180f, 90f, "Maximum combined blight damage per second, shared among holders as in vanilla. Vanilla: 180% +60% per team stack.");
        c.B("Show Damage Per Tick", true, "Describe blight damage per tick and its interval instead of damage per second. Does not change global Blight tick timing.");
        c.Pair("Size Growth (%)", 1f, 1f, "Cloud-size growth for each 1% holdout charge; capped by the holdout radius. Default: 1% +1% per team stack. Changes growth speed, not maximum size.");
        c.N("Application Interval", 5f, "Seconds between blight applications. Vanilla: 5.", .01f);
        c.Pair("Blight Duration", 3f, 0f, "Seconds each blight application lasts. Vanilla: 3.", .01f);
        // The callback is read when the field is needed, so changing Application Interval takes
        // effect without re-patching.
        c.Field("RoR2.BlightZoneController", "UpdateBlightTimer", "blightCooldownTime", () => c.F("Application Interval"));
        // Hooks are installed only if the item is enabled at startup; at runtime each hook also
        // returns early unless c.Active.
        if (c.Enabled.Value)
        {
            UncommonItemSupport.Patch(controllerType, "BlightEnemiesInRadius", typeof(CorpseLily), "BeforeBlight");
            UncommonItemSupport.Patch(controllerType, "GetAdjustedRadius", typeof(CorpseLily), "BeforeRadius");
        }
        c.Text(
            () => "Release an expanding cloud during the <style=cIsUtility>Teleporter event and holdout zones</style>, inflicting <style=cIsDamage>Blight</style> for up to " +
                  DamageText() + ". The cloud grows by " + c.V("Size Growth (%)", "%", "cIsUtility") + " per 1% event charge, up to the holdout's radius.",
            () => "Release an expanding cloud of Blight during holdout events.");
    }

    private static string DamageText()
    {
        if (!c.B("Show Damage Per Tick")) return c.V("Damage Per Second (%)", "%", "cIsDamage") + " base damage per second";
        // Falls back to a 1 s interval when no Blight def is found. Per-tick damage is per-second
        // damage times the interval: 180 %/s at 0.5 s gives 90 % per tick.
        float interval = DotController.GetDotDef(DotController.DotIndex.Blight)?.interval ?? 1f;
        float baseTick = c.F("Damage Per Second (%)") * interval;
        float stackTick = c.F("Damage Per Second (%) Per Stack") * interval;
        // The stack clause is dropped when the per-stack tick works out to exactly zero.
        return "<style=cIsDamage>" + baseTick.ToString("0.##") + "%</style>" + (stackTick == 0 ? "" :
            " <style=cStack>(+" + stackTick.ToString("0.##") + "% per stack)</style>") +
            " base damage every <style=cIsUtility>" + interval.ToString("0.##") + " seconds</style>";
    }

    /// <summary>
    /// Clamped to at least 1, so the team - 1 term in the vanilla formula is never negative.
    /// </summary>
    private static int Count(object controller) => Math.Max(1, (int)teamCount.Invoke(controller, null));

    private static void BeforeBlight(object __instance)
    {
        if (!c.Active) return;
        int team = Count(__instance);
        InflictDotInfo info = (InflictDotInfo)dotField.GetValue(__instance);
        // The multiplier is the configured total divided by the vanilla total 180 + 60 × (team −
        // 1), which rescales the native damage. At team count 2 vanilla is 240, so a configured
        // total of 270 gives 1.125.
        info.damageMultiplier = c.Total("Damage Per Second (%)", team) / (180 + 60 * (team - 1));
        info.duration = c.Total("Blight Duration", team);
        // The edited struct must be stored back; otherwise the controller keeps its old info.
        dotField.SetValue(__instance, info);
    }

    private static void BeforeRadius(object __instance)
    {
        if (!c.Active) return;
        // Growth is per 1 % of charge, so full size is reached at normalized time 1 / growth. A
        // growth of 2 reaches it at 0.5, which is half charge, but never sooner than the
        // controller's minimumGrowthDuration. Zero or negative growth gives infinity, so the cloud
        // never reaches full size.
        float growth = c.Total("Size Growth (%)", Count(__instance));
        float minimum = (float)ReflectionTools.Field(controllerType, "minimumGrowthDuration").GetValue(__instance);
        ReflectionTools.Field(controllerType, "expectedTimeOfMaxSizeNormalized")
            .SetValue(__instance, growth <= 0f ? float.PositiveInfinity : Mathf.Max(minimum, 1f / growth));
    }
}
