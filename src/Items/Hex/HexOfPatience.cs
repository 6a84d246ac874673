/*
 * Reworks Hex of Patience's out-of-teleporter fog damage. Mark tags each newly created team fog
 * controller and records its native values. Tick then either writes the configured values into the
 * native fields and lets the native update run, or, in holder-only mode, replaces the update
 * entirely. In that mode it tracks each holder's exposure and applies ramped damage per holder
 * stack. Defaults come from the native prefab once the game has loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Hex;

/// <summary>
/// Per-fog-controller state added by Mark; its presence is what opts a controller into Tick's
/// handling.
/// </summary>
internal sealed class HexPatienceFog : MonoBehaviour
{
    /// <summary>
    /// Seconds accumulated toward the next holder-only damage tick.
    /// </summary>
    internal float Tick;
    /// <summary>
    /// Native values, in the same order as the field list in Restore.
    /// </summary>
    internal float[] Original;
    /// <summary>
    /// Set when team mode has overwritten native fields, so Restore runs only once after
    /// deactivation.
    /// </summary>
    internal bool Modified;
    /// <summary>
    /// Seconds each affected holder has spent in the fog; drives that holder's ramp.
    /// </summary>
    internal readonly Dictionary<CharacterBody, float> Exposure = new();
}

internal static class HexOfPatience
{
    private static UncommonConfig c;
    /// <summary>
    /// Fallback until Configure reads the prefab's coefficient.
    /// </summary>
    private static float nativeRamp = 1.125f;

    internal static void Init()
    {
        c = HexMechanics.Create("Hex of Patience", "OutOfTPRadius");
        c.B("Hurt Holder Only", true, "Only damage holders outside the charging teleporter. Each holder uses their own stacks. False restores vanilla team-wide damage and stacking.");
        // Deferred until load because it reads the prefab. Until then "Damage Interval" is absent
        // and Tick leaves the native update alone.
        RoR2Application.onLoad += Configure;
        HexMechanics.Patch(typeof(OutOfTPRadiusManager), "InstantiateDamagerForTeam", typeof(HexOfPatience), null, nameof(Mark));
        // Returning false from Tick skips the native MyFixedUpdate.
        HexMechanics.Patch(typeof(FogDamageController), "MyFixedUpdate", typeof(HexOfPatience), nameof(Tick));
        HexMechanics.Text(c,
            () => "While outside the charging teleporter zone, take " + c.V("Health Damage Per Second (%)", "%", "cDeath") +
                " of maximum health as damage per second. Damage increases by " +
                c.V("Ramp Increase Per Stack (%)", "%", "cDeath") + " <style=cStack>(per stack)</style> every " +
                c.V("Ramp Interval", "s", "cDeath") + "." + (c.B("Hurt Holder Only") ? " Only affects you." : " Affects your entire team."),
            () => c.B("Hurt Holder Only") ? "Take increasing damage outside the charging teleporter zone." : "Your team takes increasing damage outside the charging teleporter zone.");
    }

    private static float Get(FogDamageController fog, string name)
        => Convert.ToSingle(AccessTools.Field(typeof(FogDamageController), name).GetValue(fog));

    private static void Configure()
    {
        GameObject prefab = AccessTools.Field(typeof(OutOfTPRadiusManager), "_fogDamageControllerPrefab").GetValue(null) as GameObject;
        FogDamageController f = (bool)prefab ? prefab.GetComponent<FogDamageController>() : null;
        if (f) nativeRamp = f.healthFractionRampCoefficientPerSecond;
        // The prefab stores a fraction, so it is multiplied by 100 for the percentage setting.
        c.N("Health Damage Per Second (%)", f ? Get(f, "healthFractionPerSecond") * 100f : 1f, "Percentage of combined maximum health dealt per second; defaults to the native prefab value.", 0f);
        c.N("Damage Interval", f ? Get(f, "tickPeriodSeconds") : 1f, "Seconds between damage ticks; defaults to vanilla.", .05f);
        c.N("Ramp Interval", f ? Get(f, "healthFractionRampIncreaseCooldown") : 10f, "Seconds outside before damage increases; defaults to vanilla.", .05f);
        // Converts the coefficient to a percentage step: 1.125 becomes 12.5.
        c.N("Ramp Increase Per Stack (%)", f ? (f.healthFractionRampCoefficientPerSecond - 1f) * 100f : 12.5f,
            "Damage increase per ramp interval per item stack; defaults to vanilla.", 0f);
    }

    private static void Mark()
    {
        IDictionary active = (IDictionary)AccessTools.Field(typeof(OutOfTPRadiusManager), "_teamIndextoFogDamageController").GetValue(null);
        foreach (object entry in active.Values)
        {
            // Controllers that are missing, destroyed or already marked are skipped, so the
            // originals are captured only once.
            if (AccessTools.Field(entry.GetType(), "fogDamageControllerInstance").GetValue(entry) is not FogDamageController f || !f || f.GetComponent<HexPatienceFog>()) continue;
            HexPatienceFog marker = f.gameObject.AddComponent<HexPatienceFog>();
            marker.Original = new[] { Get(f, "healthFractionPerSecond"), Get(f, "tickPeriodSeconds"), Get(f, "healthFractionRampIncreaseCooldown") };
        }
    }

    private static void Restore(FogDamageController fog, HexPatienceFog marker)
    {
        string[] fields = ["healthFractionPerSecond", "tickPeriodSeconds", "healthFractionRampIncreaseCooldown"];
        for (int i = 0; i < fields.Length; i++) AccessTools.Field(typeof(FogDamageController), fields[i]).SetValue(fog, marker.Original[i]);
        // Rebuilds the native stacked coefficient from the fractional part. With 1.125 and a team
        // count of 2 this gives 1.25.
        fog.healthFractionRampCoefficientPerSecond = nativeRamp + nativeRamp % 1f * (TeamCount(fog) - 1);
    }

    private static int TeamCount(FogDamageController fog)
    {
        TeamFilter filter = fog.GetComponent<TeamFilter>();
        // Without a TeamFilter the count is 0.
        return filter ? (int)AccessTools.Method(typeof(OutOfTPRadiusManager), "GetOutOfTPRadiusCountFromTeam").Invoke(null, [filter.teamIndex]) : 0;
    }

    private static bool Tick(FogDamageController __instance, float deltaTime)
    {
        HexPatienceFog marker = __instance.GetComponent<HexPatienceFog>();
        if (!marker || !c.Numbers.ContainsKey("Damage Interval")) return true;
        // While inactive the native update always runs, after restoring any overwritten fields
        // once.
        if (!c.Active) { if (marker.Modified) { Restore(__instance, marker); marker.Modified = false; } marker.Exposure.Clear(); return true; }
        // Clients keep the native update; only the server applies damage.
        if (!NetworkServer.active) return true;

        // Team-wide mode writes the settings into the native fields and lets native code deal
        // damage, discarding holder-only state.
        if (!c.B("Hurt Holder Only"))
        {
            marker.Modified = true;
            AccessTools.Field(typeof(FogDamageController), "healthFractionPerSecond").SetValue(__instance, c.F("Health Damage Per Second (%)") / 100f);
            AccessTools.Field(typeof(FogDamageController), "tickPeriodSeconds").SetValue(__instance, c.F("Damage Interval"));
            AccessTools.Field(typeof(FogDamageController), "healthFractionRampIncreaseCooldown").SetValue(__instance, c.F("Ramp Interval"));
            int teams = TeamCount(__instance);
            // Percentage per stack times team count: 12.5 with 2 stacks gives 1.25.
            __instance.healthFractionRampCoefficientPerSecond = 1f + c.F("Ramp Increase Per Stack (%)") * teams / 100f;
            marker.Exposure.Clear();
            marker.Tick = 0f;
            return true;
        }

        // An inactive fog deals nothing, and the native update is skipped as well.
        if (!(bool)AccessTools.Field(typeof(FogDamageController), "isActive").GetValue(__instance)) return false;
        marker.Tick += deltaTime;
        float period = c.F("Damage Interval");
        if (marker.Tick < period) return false;
        // Subtracting keeps the remainder, so at most one tick fires per call.
        marker.Tick -= period;

        // Only living bodies that hold the item are damaged.
        HashSet<CharacterBody> affected = new(__instance.GetAffectedBodies().Where(b => b && b.healthComponent && b.healthComponent.alive && c.Count(b) > 0));
        // Leaving the fog drops a body's exposure, so returning restarts its ramp from zero.
        foreach (CharacterBody body in marker.Exposure.Keys.Where(b => !b || !affected.Contains(b)).ToArray()) marker.Exposure.Remove(body);
        BuffDef danger = AccessTools.Field(typeof(FogDamageController), "dangerBuffDef").GetValue(__instance) as BuffDef;
        foreach (CharacterBody body in affected)
        {
            marker.Exposure.TryGetValue(body, out float exposed);
            // A boundary tick starts ramping at exposed == cooldown.
            float completed = Mathf.Floor(exposed / c.F("Ramp Interval"));
            // The ramp uses the body's own stack count, not the team's.
            float scale = 1f + c.F("Ramp Increase Per Stack (%)") * c.Count(body) / 100f;
            // With 1000 combined health, 1 %/s, a 1 s period and one completed 10 s interval at
            // 12.5 %, damage is 10 × 1.125 = 11.25.
            float damage = body.healthComponent.fullCombinedHealth * c.F("Health Damage Per Second (%)") / 100f * period * Mathf.Pow(scale, completed);
            marker.Exposure[body] = exposed + period;
            if (damage > 0f) body.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                procCoefficient = 0f,
                position = body.corePosition,
                damageType = new(RoR2.DamageType.BypassArmor | RoR2.DamageType.BypassOneShotProtection, DamageTypeExtended.BypassDelayedDamage, DamageSource.Equipment),
                damageColorIndex = DamageColorIndex.Void
            });
            // The buff lasts at least one period, so it cannot lapse between ticks.
            if (danger) body.AddTimedBuff(danger, Mathf.Max(period, Get(__instance, "dangerBuffDuration")));
        }
        return false;
    }
}
