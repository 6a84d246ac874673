/*
 * Makes Stained Scimitar configurable by rewriting values inside GhostBladesBehavior and by
 * patching the blade cap, the deployable limit and the blade projectiles. Most settings scale with
 * the holder's stack count through Total and are read when the game code runs, so edits apply
 * without a restart. Harmony patches are installed only if the item was enabled at Init, while
 * Active is checked on each call. The blade proc coefficient setting is registered on game load,
 * so code that reads it first checks that it exists.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Hallowed;

/// <summary>Makes Stained Scimitar lifesteal, blade damage, storage, duration and proc coefficient configurable.</summary>
internal static class StainedScimitar
{
    private static UncommonConfig c;
    /// <summary>
    /// Because throwOnError is set, GetType makes class initialization fail if either type is
    /// missing from the game assembly.
    /// </summary>
    private static readonly Type behaviorType =
        typeof(CharacterBody).Assembly.GetType("RoR2.Items.GhostBladesBehavior", true)!;
    private static readonly Type projectileType =
        typeof(CharacterBody).Assembly.GetType("RoR2.Projectile.GhostBladeProjectileController", true)!;

    internal static void Init()
    {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Stained Scimitar", "GhostBlades", true, "Hallowed");
        c.Pair("Lifesteal (%)", 5, 5, "Healing from damage dealt, scaled by the triggering hit's proc coefficient. Vanilla: 1% per stack.");
        c.Pair("Blade Damage (%)", 100, 0, "Orbiting blade base damage. Vanilla: 100%.");
        c.Pair("Maximum Blades", 6, 6, "Maximum stored blades. Vanilla: 6 +6 per stack.");
        c.N("Healing Per Blade (%)", 10, "Combined maximum health that must be healed to produce a blade. Includes overhealing. Vanilla: 10%.", .01f);
        c.N("Blade Duration", 5, "Seconds an orbiting blade lasts. Vanilla: 5.", .01f);
        c.NativeCount("RoR2.GlobalEventManager", "ProcessHitEnemy", .01f, "Lifesteal (%)", 100);
        // The blade damage total is in percent and divided by 100, so a total of 100 gives
        // multiplier 1.
        c.Field("RoR2.Items.GhostBladesBehavior", "SpawnGhostBlade", "damageMult", () => c.Total("Blade Damage (%)", c.Count(UncommonNative.Body)) / 100);
        c.Field("RoR2.Items.GhostBladesBehavior", "OnCharacterHealed", "healthToFireMult", () => c.F("Healing Per Blade (%)") / 100);
        c.Field("RoR2.Items.GhostBladesBehavior", "SpawnGhostBlade", "bladeDuration", () => c.F("Blade Duration"));
        c.Field("RoR2.Items.GhostBladesBehavior", "RefreshOldestGhostBlade", "bladeDuration", () => c.F("Blade Duration"));

        // Two limits are raised together from Maximum Blades: the behaviour's MaxGhostBlades
        // getter and the master's deployable limit for the GhostBlade slot.
        if (c.Enabled.Value)
            UncommonItemSupport.Harmony.Patch(
                ReflectionTools.Property(behaviorType, "MaxGhostBlades")!.GetGetMethod(true),
                postfix: new HarmonyMethod(typeof(StainedScimitar), nameof(Maximum)));
        if (c.Enabled.Value)
            UncommonItemSupport.Patch(typeof(CharacterMaster), "GetDeployableSameSlotLimit", typeof(StainedScimitar), null, nameof(DeployableMaximum));

        RoR2Application.onLoad += () =>
        {
            Type type = behaviorType;
            System.Reflection.FieldInfo prefab = ReflectionTools.Field(type, "ghostBladePrefab");
            GameObject blade = prefab?.GetValue(null) as GameObject;
            // Falls back to 1 when the prefab field, the prefab or its ProjectileController is
            // missing.
            float defaultCoefficient = blade && blade.GetComponent<ProjectileController>()
                ? blade.GetComponent<ProjectileController>().procCoefficient : 1;
            c.Pair("Blade Proc Coefficient", defaultCoefficient, 0,
                "Proc coefficient of the damaging orbiting blades. Default matches the native projectile prefab.");
        };
        if (c.Enabled.Value)
            UncommonItemSupport.Patch(typeof(ProjectileController), "Start", typeof(StainedScimitar), nameof(Projectile));

        c.Text(() => "Heal for " + c.V("Lifesteal (%)", "%", "cIsHealing") + " of damage dealt. Healing <style=cIsHealing>" + c.F("Healing Per Blade (%)").ToString("0.##") +
               "% of maximum health</style> creates an orbiting blade for <style=cIsUtility>" + c.F("Blade Duration").ToString("0.##") +
               " seconds</style>, dealing " + c.V("Blade Damage (%)", "%", "cIsDamage") + " base damage. Hold up to " +
               c.V("Maximum Blades", " blades", "cIsUtility") + ". Using your secondary launches stored blades.",
               () => "Gain lifesteal. Healing creates blades that launch when you use your secondary.");
    }

    private static void Projectile(ProjectileController __instance)
    {
        // Only ghost blade projectiles are touched, and only after the load handler has registered
        // the setting.
        if (!__instance.GetComponent(projectileType) || !c.Numbers.ContainsKey("Blade Proc Coefficient")) return;
        // The stack count comes from the owner's body; when there is no owner, Count receives
        // null.
        int count = c.Count(__instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null);
        // A count of zero leaves the prefab's coefficient in place.
        if (count > 0) __instance.procCoefficient = c.Total("Blade Proc Coefficient", count);
    }

    private static void DeployableMaximum(CharacterMaster __instance, DeployableSlot slot, ref int __result)
    {
        if (!(c.Active && slot.ToString() == "GhostBlade") || !__instance.inventory) return;
        int count = __instance.inventory.GetItemCountEffective(c.Item);
        // The total is rounded half to even and clamped at zero: 6.5 gives 6, and a negative total
        // gives 0.
        if (count > 0) __result = Mathf.Max(0, Mathf.RoundToInt(c.Total("Maximum Blades", count)));
    }

    private static void Maximum(object __instance, ref int __result)
    {
        // Reads the count from the CharacterBody on the behaviour's own object; an instance that
        // is not a Component passes null.
        int count = c.Count((__instance as Component)?.GetComponent<CharacterBody>());
        if (count > 0) __result = Mathf.Max(0, Mathf.RoundToInt(c.Total("Maximum Blades", count)));
    }
}
