/*
 * Forces a trial drop once a set number of eligible kills pass without one. Init binds the
 * settings, patches the mission's nested combat-state death handler with a prefix, and patches
 * GenerateDrop with a postfix. The prefix counts kills per controller, and the postfix resets that
 * count whenever a drop is generated.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Config;
namespace Tweaks.Stages;

internal static class BulwarksAmbryKeys
{
    static ConfigEntry<bool> enabled;
    static ConfigEntry<int> kills;
    /// <summary>
    /// Keyed weakly, so each count lives only as long as its controller.
    /// </summary>
    static readonly ConditionalWeakTable<ArtifactTrialMissionController, Counter> counters = new();
    internal static void Init()
    {
        enabled = ConfigManager.BindBool("Stages - Bulwarks Ambry","Guaranteed Key Enabled",true,"Guarantee an Artifact Key after enough enemy kills without a key drop. Earlier random drops still work.");
        kills = ConfigManager.Bind("Stages - Bulwarks Ambry","Kills Without A Key",25,new ConfigDescription("Maximum eligible enemy kills between key drops. Vanilla: random drops only.",new AcceptableValueRange<int>(1,10000)));
        var state = typeof(ArtifactTrialMissionController).GetNestedType("CombatState",BindingFlags.NonPublic);
        var harmony = new Harmony("melreVex.AmbryKeys");
        harmony.Patch(AccessTools.Method(state,"OnCharacterDeathGlobal"), prefix: new HarmonyMethod(typeof(BulwarksAmbryKeys),nameof(Before)));
        harmony.Patch(AccessTools.Method(typeof(ArtifactTrialMissionController),"GenerateDrop"), postfix: new HarmonyMethod(typeof(BulwarksAmbryKeys),nameof(Dropped)));
    }
    static bool Before(object __instance, DamageReport damageReport)
    {
        if (!ConfigManager.Get(enabled)) return true;
        // Deaths without a body or master, or on the player or neutral team, are not counted.
        if (!damageReport.victimBody || !damageReport.victimMaster || damageReport.victimTeamIndex == TeamIndex.Player || damageReport.victimTeamIndex == TeamIndex.Neutral) return false;
        var controller = (ArtifactTrialMissionController)AccessTools.Property(__instance.GetType(),"missionController").GetValue(__instance);
        if (!controller) return true;
        var counter = counters.GetOrCreateValue(controller);
        // Increments before comparing, so with the default of 25, kills 1 to 24 run the original
        // handler and its random drop, and the 25th forces one.
        if (++counter.Kills < ConfigManager.Get(kills)) return true;
        // Invoking the patched GenerateDrop also runs Dropped, so this forced drop resets the
        // count to zero.
        var pickup = (UniquePickup)AccessTools.Method(typeof(ArtifactTrialMissionController),"GenerateDrop").Invoke(controller,null);
        PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = damageReport.victimBody.corePosition }, damageReport.victimBody.corePosition, Vector3.up * 20f);
        // Skipping the original keeps the forcing kill from also rolling a random drop.
        return false;
    }
    static void Dropped(ArtifactTrialMissionController __instance) => counters.GetOrCreateValue(__instance).Kills = 0;
    sealed class Counter { internal int Kills; }
}
