/*
 * When enabled, counts living player-controlled Remote Operation drones inside the Teleporter's
 * charging radius as players for its holdout zone. The DoUpdate prefix stores the zone being
 * updated in updatingZone, but only if it is the Teleporter's zone; the postfix and finalizer
 * clear it again. While it is set, the count postfixes add drones to both the living-player total
 * and the in-radius count. Drones outside the radius are added to neither count. For example, 2
 * living players, 1 inside and 1 drone inside give 3 and 2.
 */
using System;
using HarmonyLib;
using RoR2;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteDroneTeleporterCharge
    {
        private const string Section = "Remote Operation - General";
        private static BepInEx.Configuration.ConfigEntry<bool> enabled;
        private static HoldoutZoneController updatingZone;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Drones Can Charge Teleporter", false,
                "Allow player-controlled Remote Operation drones inside the Teleporter holdout zone to contribute to its charge. Drones outside the zone do not slow charging. Vanilla: False.");

            var harmony = new Harmony("quameTia.sybeVia.RemoteDroneTeleporterCharge");
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(HoldoutZoneController), "DoUpdate"),
                prefix: new HarmonyMethod(typeof(RemoteDroneTeleporterCharge), nameof(BeforeUpdate)),
                postfix: new HarmonyMethod(typeof(RemoteDroneTeleporterCharge), nameof(AfterUpdate)),
                finalizer: new HarmonyMethod(typeof(RemoteDroneTeleporterCharge), nameof(FinalizeUpdate)));
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(HoldoutZoneController), nameof(HoldoutZoneController.CountLivingPlayers)),
                postfix: new HarmonyMethod(typeof(RemoteDroneTeleporterCharge), nameof(AfterCountLivingPlayers)));
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(HoldoutZoneController), nameof(HoldoutZoneController.CountPlayersInRadius)),
                postfix: new HarmonyMethod(typeof(RemoteDroneTeleporterCharge), nameof(AfterCountPlayersInRadius)));
        }

        /// <summary>
        /// Other holdout zones, or a missing teleporter, always yield false, so only the
        /// Teleporter's zone is changed.
        /// </summary>
        private static bool ActiveZone(HoldoutZoneController zone) =>
            enabled != null && Config.ConfigManager.Get(enabled) && zone && TeleporterInteraction.instance is TeleporterInteraction teleporter &&
            teleporter && teleporter.holdoutZoneController == zone;

        private static void BeforeUpdate(HoldoutZoneController __instance) =>
            updatingZone = ActiveZone(__instance) ? __instance : null;

        private static void AfterUpdate() => updatingZone = null;

        /// <summary>
        /// Runs even when DoUpdate throws, so a failed update cannot leave a stale zone behind; the
        /// exception is returned unchanged and still propagates.
        /// </summary>
        private static Exception FinalizeUpdate(Exception __exception)
        {
            updatingZone = null;
            return __exception;
        }

        private static int CountDronesInside(TeamIndex team)
        {
            HoldoutZoneController zone = updatingZone;
            // Checked again because the setting can change; teams other than Player add nothing.
            if (!ActiveZone(zone) || team != TeamIndex.Player) return 0;

            int count = 0;
            foreach (TeamComponent member in TeamComponent.GetTeamMembers(team))
            {
                CharacterBody body = member ? member.body : null;
                // A drone counts only if it is remote-operated, owned by a player master, alive,
                // and within the zone's charging radius.
                if (body && body.isRemoteOp && body.master && body.master.playerCharacterMasterController &&
                    body.healthComponent && body.healthComponent.alive && zone.IsBodyInChargingRadius(body))
                    count++;
            }
            return count;
        }

        private static void AfterCountLivingPlayers(TeamIndex teamIndex, ref int __result)
        {
            // Outside an active DoUpdate, updatingZone is null, so this adds zero.
            __result += CountDronesInside(teamIndex);
        }

        private static void AfterCountPlayersInRadius(HoldoutZoneController holdoutZoneController, TeamIndex teamIndex, ref int __result)
        {
            // Calls for a zone other than the one being updated are left unchanged.
            if (holdoutZoneController == updatingZone) __result += CountDronesInside(teamIndex);
        }
    }
}
