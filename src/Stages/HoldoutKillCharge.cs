/*
 * Adds charge to holdout zones in the "voidstage" and "moon2" scenes when the player team kills a
 * monster- or void-team character. A postfix on HoldoutZoneController.Start attaches a Tracker,
 * hooks the zone's calcAccumulatedCharge callback and registers the tracker in a static set. Kills
 * are caught through the server death event if reflection finds it, else by patching one of two
 * death methods. Each kill adds the configured percent to the Pending charge of every tracker that
 * is currently charging, and the zone's callback adds that amount once and then clears it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages;

internal static class HoldoutKillCharge
{
    /// <summary>
    /// Static across runs; trackers remove themselves on destroy, and destroyed ones still present
    /// are skipped by the null check in Killed.
    /// </summary>
    static readonly HashSet<Tracker> zones = new();
    static ConfigEntry<bool> signals;
    static ConfigEntry<bool> pillars;
    static ConfigEntry<float> signalCharge;
    static ConfigEntry<float> pillarCharge;

    internal static void Init()
    {
        signals = ConfigManager.BindBool("Stages - Void Locus", "Enable Charge On Kill", true,
            "Enemy kills by the player team add charge to actively charging Deep Void Signals.");
        pillars = ConfigManager.BindBool("Stages - Commencement", "Enable Charge On Kill", true,
            "Enemy kills by the player team add charge to actively charging pillars. Does not affect the escape ship.");
        signalCharge = ConfigManager.Bind("Stages - Void Locus", "Charge Per Kill (%)", 1f,
            new ConfigDescription("Charge added to each active signal per player-team enemy kill.",
                new AcceptableValueRange<float>(0f, 100f)));
        pillarCharge = ConfigManager.Bind("Stages - Commencement", "Charge Per Kill (%)", 1f,
            new ConfigDescription("Charge added to each active pillar per player-team enemy kill.",
                new AcceptableValueRange<float>(0f, 100f)));

        new Harmony("quameTia.sybeVia.HoldoutKills").Patch(
            ReflectionTools.Method(typeof(HoldoutZoneController), "Start", null, null),
            postfix: new(typeof(HoldoutKillCharge), nameof(Attach)));

        EventInfo killEvent = typeof(GlobalEventManager).GetEvent("onCharacterDeathServer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        if (killEvent != null) killEvent.AddEventHandler(null, new Action<DamageReport>(Killed));
        else new Harmony("quameTia.sybeVia.HoldoutKills.DeathFallback").Patch(
            ReflectionTools.Method(typeof(GlobalEventManager), "HandleCharacterDeath", null, null) ?? ReflectionTools.Method(typeof(GlobalEventManager), "OnCharacterDeath", null, null),
            postfix: new(typeof(HoldoutKillCharge), nameof(AfterDeath)));
    }

    static void Attach(HoldoutZoneController __instance)
    {
        string scene = __instance.gameObject.scene.name;
        // Skipping zones that already have a Tracker keeps the callback from being hooked twice.
        if ((scene != "voidstage" && scene != "moon2") || __instance.GetComponent<Tracker>()) return;
        Tracker tracker = __instance.gameObject.AddComponent<Tracker>();
        tracker.Zone = __instance;
        tracker.Signal = scene == "voidstage";
        __instance.calcAccumulatedCharge += tracker.Apply;
        zones.Add(tracker);
    }

    static void AfterDeath(DamageReport __0) => Killed(__0);

    static void Killed(DamageReport report)
    {
        // Returns unless the attacker is on the player team and the victim is on the monster or
        // void team.
        if (!NetworkServer.active || report == null || report.attackerTeamIndex != TeamIndex.Player
            || report.victimTeamIndex != TeamIndex.Monster && report.victimTeamIndex != TeamIndex.Void)
            return;
        foreach (Tracker tracker in zones)
            if (tracker && tracker.Charging)
                tracker.Pending += ConfigManager.Get(tracker.Signal ? signalCharge : pillarCharge) / 100f;
    }

    internal sealed class Tracker : MonoBehaviour
    {
        internal HoldoutZoneController Zone;
        internal bool Signal;
        internal float Pending;

        /// <summary>
        /// Requires an enabled, active zone below full charge with its toggle on, and a state
        /// machine on it or a parent, inactive ones included, in state "Charging" from
        /// EntityStates.DeepVoidPortalBattery for signals, or "MoonBatteryActive" from any
        /// namespace for pillars.
        /// </summary>
        internal bool Charging
        {
            get
            {
                if (!Zone || !Zone.enabled || !gameObject.activeInHierarchy || Zone.charge >= 1f
                    || !ConfigManager.Get(Signal ? signals : pillars)) return false;
                foreach (EntityStateMachine machine in GetComponentsInParent<EntityStateMachine>(true))
                    if (machine.state?.GetType().Name == (Signal ? "Charging" : "MoonBatteryActive")
                        && (!Signal || machine.state.GetType().Namespace == "EntityStates.DeepVoidPortalBattery"))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Example: 3 kills at 1% leave Pending 0.03, so charge 0.5 becomes 0.53; the clamp stops
        /// at 1. Pending is cleared even when the zone is no longer charging, so those kills are
        /// dropped.
        /// </summary>
        internal void Apply(ref float charge)
        {
            if (Charging) charge = Mathf.Clamp01(charge + Pending);
            Pending = 0f;
        }

        /// <summary>
        /// Unregisters from the set and unhooks the callback, so a destroyed tracker never receives
        /// more kills.
        /// </summary>
        void OnDestroy()
        {
            zones.Remove(this);
            if (Zone) Zone.calcAccumulatedCharge -= Apply;
        }
    }
}
