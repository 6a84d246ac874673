/*
 * Returns dropped item and equipment pickups, airborne droplets, choice modules and lunar coins to
 * safe ground when they enter or leave an out-of-bounds MapZone, working only on the server. A
 * prefix on MapZone.TryZoneStart reacts to trigger contacts. A fixed-update Tick also polls every
 * tracked pickup type every 0.2 seconds and tests zone geometry directly. Both paths feed Recover,
 * which uses per-pickup State held in a dictionary keyed by GameObject: the exit-type zones the
 * pickup has been inside, and a one-second retry limit. OnEnable and OnDisable postfixes add and
 * drop entries, and EnsureRun clears everything when the Run instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Others
{
    internal static class PickupRecovery
    {
        private static ConfigEntry<bool> enabled, items, equipment, lunarCoins, debug;
        private static ConfigEntry<float> heightOffset;
        private static readonly Dictionary<GameObject, State> States = new Dictionary<GameObject, State>();
        /// <summary>
        /// Limits failure warnings to one per zone per run.
        /// </summary>
        private static readonly HashSet<MapZone> FailedZones = new HashSet<MapZone>();
        private static Run currentRun;
        /// <summary>
        /// Time.fixedTime at which Tick next polls.
        /// </summary>
        private static float nextCheck;
        /// <summary>
        /// ExitZones holds the TriggerExit zones the pickup was seen inside; leaving one of them
        /// counts as falling out. NextRecovery throttles attempts.
        /// </summary>
        private sealed class State { internal float NextRecovery; internal readonly HashSet<MapZone> ExitZones = new HashSet<MapZone>(); }

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Others - Pickup Recovery", "Enabled", true, "Return dropped pickups which fall out of bounds to the same safe locations used for players.");
            items = ConfigManager.BindBool("Others - Pickup Recovery", "Recover Items", true, "Recover items, airborne item droplets and item choice modules.");
            equipment = ConfigManager.BindBool("Others - Pickup Recovery", "Recover Equipment", true, "Recover equipment, airborne equipment droplets and equipment choice modules.");
            lunarCoins = ConfigManager.BindBool("Others - Pickup Recovery", "Recover Lunar Coins", true, "Recover lunar coin pickups and airborne lunar coins.");
            heightOffset = ConfigManager.Bind("Others - Pickup Recovery", "Height Offset", 0.5f, new ConfigDescription("Place recovered pickups this far above the player's safe return point to avoid embedding them in the ground.", new AcceptableValueRange<float>(0, 5)));
            debug = ConfigManager.BindBool("Debug - Pickup Recovery", "Log Pickup Recovery", true, "Log recovered pickups.");

            Harmony harmony = new Harmony("quameTia.sybeVia.Others.PickupRecovery");
            // One postfix pair serves all three controller types because it takes only a
            // Component.
            foreach (Type type in new[] { typeof(GenericPickupController), typeof(PickupDropletController), typeof(PickupPickerController) })
            {
                harmony.Patch(ReflectionTools.Method(type, "OnEnable"), postfix: new HarmonyMethod(typeof(PickupRecovery), nameof(AfterPickupEnabled)));
                harmony.Patch(ReflectionTools.Method(type, "OnDisable"), postfix: new HarmonyMethod(typeof(PickupRecovery), nameof(AfterPickupDisabled)));
            }
            // This prefix runs before the zone's own handling of the collider and does not prevent
            // it.
            harmony.Patch(ReflectionTools.Method(typeof(MapZone), "TryZoneStart", new[] { typeof(Collider) }),
                prefix: new HarmonyMethod(typeof(PickupRecovery), nameof(BeforeZoneStart)));
            // Subscribed even when disabled; Tick checks the setting on every call.
            RoR2Application.onFixedUpdate += Tick;
        }

        /// <summary>
        /// Any change of Run.instance, including to null between runs, wipes all tracking.
        /// </summary>
        private static void EnsureRun()
        {
            if (ReferenceEquals(currentRun, Run.instance)) return;
            currentRun = Run.instance;
            States.Clear();
            FailedZones.Clear();
            nextCheck = 0f;
        }

        /// <summary>
        /// Exit zones are captured on first sight, so a pickup that spawns inside a TriggerExit
        /// zone can later be detected leaving it.
        /// </summary>
        private static State Track(GameObject pickup)
        {
            if (!States.TryGetValue(pickup, out State state))
            {
                States.Add(pickup, state = new State());
                RememberExitZones(state, pickup.transform.position);
            }
            return state;
        }

        private static void RememberExitZones(State state, Vector3 position)
        {
            foreach (MapZone zone in InstanceTracker.GetInstancesList<MapZone>())
                if (Relevant(zone) && zone.triggerType == MapZone.TriggerType.TriggerExit && zone.IsPointInsideMapZone(position))
                    state.ExitZones.Add(zone);
        }

        private static bool Relevant(MapZone zone) => zone && zone.isActiveAndEnabled && zone.zoneType == MapZone.ZoneType.OutOfBounds;
        private static void AfterPickupEnabled(Component __instance)
        {
            // Tracking is not gated on Enabled, so state already exists if the setting is turned
            // on mid-run.
            if (!NetworkServer.active || !Run.instance) return;
            EnsureRun();
            Track(__instance.gameObject);
        }

        /// <summary>
        /// Not gated on the server; removing an untracked object does nothing.
        /// </summary>
        private static void AfterPickupDisabled(Component __instance) => States.Remove(__instance.gameObject);

        /// <summary>
        /// Lunar coins are checked first, then item index, then equipment index. Any other pickup
        /// that has a tier counts as an item, and a missing definition is refused.
        /// </summary>
        private static bool Allowed(PickupIndex index)
        {
            PickupDef definition = PickupCatalog.GetPickupDef(index);
            if (definition == null) return false;
            if (definition.coinValue != 0U) return ConfigManager.Get<bool>(lunarCoins);
            if (definition.itemIndex != ItemIndex.None) return ConfigManager.Get<bool>(items);
            if (definition.equipmentIndex != EquipmentIndex.None) return ConfigManager.Get<bool>(equipment);
            return definition.itemTier != ItemTier.NoTier && ConfigManager.Get<bool>(items);
        }

        /// <summary>
        /// A choice module qualifies when any one of its options is allowed.
        /// </summary>
        private static bool Allowed(PickupPickerController picker)
        {
            if (!picker || picker.options == null) return false;
            foreach (PickupPickerController.Option option in picker.options)
                if (Allowed(option.pickupIndex)) return true;
            return false;
        }

        /// <summary>
        /// The module, the droplet and the generic pickup are checked in that order, and only the
        /// first match is recovered.
        /// </summary>
        private static void BeforeZoneStart(MapZone __instance, Collider __0)
        {
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get<bool>(enabled) || !Relevant(__instance) || !__0) return;
            EnsureRun();
            PickupPickerController picker = __0.GetComponentInParent<PickupPickerController>();
            if (Allowed(picker))
            {
                Recover(picker.gameObject, Track(picker.gameObject), __instance);
                return;
            }
            PickupDropletController droplet = __0.GetComponentInParent<PickupDropletController>();
            if (droplet && Allowed(droplet.pickupIndex)) { Recover(droplet.gameObject, Track(droplet.gameObject), __instance); return; }
            GenericPickupController generic = __0.GetComponentInParent<GenericPickupController>();
            if (generic && Allowed(generic.pickupIndex)) Recover(generic.gameObject, Track(generic.gameObject), __instance);
        }

        private static void Tick()
        {
            // Runs before the server check so run changes clear state even when polling is
            // skipped.
            EnsureRun();
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get<bool>(enabled) || Time.fixedTime < nextCheck)
                return;
            nextCheck = Time.fixedTime + 0.2f;
            foreach (PickupDropletController droplet in InstanceTracker.GetInstancesList<PickupDropletController>())
                if (droplet && Allowed(droplet.pickupIndex)) Check(droplet.gameObject);
            foreach (GenericPickupController generic in InstanceTracker.GetInstancesList<GenericPickupController>())
                if (generic && Allowed(generic.pickupIndex)) Check(generic.gameObject);
            foreach (PickupPickerController picker in InstanceTracker.GetInstancesList<PickupPickerController>())
                if (Allowed(picker)) Check(picker.gameObject);
        }

        /// <summary>
        /// A TriggerEnter zone containing the pickup, or a remembered TriggerExit zone no longer
        /// containing it, triggers recovery at once. When the pickup lies inside no TriggerExit
        /// zone, the nearest one by collider closest point is used instead. Example: squared
        /// distances of 4 and 9 pick the first zone. A zone without a collider gets infinite
        /// distance but can still be chosen if it is the only candidate.
        /// </summary>
        private static void Check(GameObject pickup)
        {
            State state = Track(pickup);
            if (Time.fixedTime < state.NextRecovery) return;
            Vector3 position = pickup.transform.position;
            MapZone outsideZone = null;
            float distanceSquared = float.PositiveInfinity;
            bool inside = false;
            foreach (MapZone zone in InstanceTracker.GetInstancesList<MapZone>())
            {
                if (!Relevant(zone)) continue;
                bool containsPoint = zone.IsPointInsideMapZone(position);
                if (zone.triggerType == MapZone.TriggerType.TriggerExit)
                {
                    if (containsPoint) { inside = true; state.ExitZones.Add(zone); }
                    else
                    {
                        Collider collider = zone.GetComponent<Collider>();
                        float candidateDistance = collider ? (collider.ClosestPoint(position) - position).sqrMagnitude : float.PositiveInfinity;
                        if (!outsideZone || candidateDistance < distanceSquared) { outsideZone = zone; distanceSquared = candidateDistance; }
                    }
                }
                bool exited = zone.triggerType == MapZone.TriggerType.TriggerEnter ? containsPoint : !containsPoint && state.ExitZones.Contains(zone);
                if (exited) { Recover(pickup, state, zone); return; }
            }
            if (!inside && outsideZone) Recover(pickup, state, outsideZone);
        }

        /// <summary>
        /// NextRecovery is set before the attempt, so a failing zone is retried at most once per
        /// second for each pickup.
        /// </summary>
        private static void Recover(GameObject pickup, State state, MapZone zone)
        {
            if (Time.fixedTime < state.NextRecovery) return;
            state.NextRecovery = Time.fixedTime + 1f;
            Vector3 point;
            try
            {
                // If the reflected field is missing, the flag is null and the safe-position search
                // is used instead.
                object flag = ReflectionTools.Field(typeof(MapZone), "useExactExplicitPositionAndRotation")?.GetValue(zone);
                if (flag is bool && (bool)flag && zone.explicitDestination) point = zone.explicitDestination.position;
                else
                {
                    Vector3 anchor = zone.explicitDestination ? zone.explicitDestination.position : pickup.transform.position;
                    // Searches for a human-hull safe spot around the zone's explicit destination
                    // when one is set, otherwise around the pickup itself.
                    point = Run.instance.FindSafeTeleportPositionSimplified(HullClassification.Human, anchor, 0f, zone.destinationIdealRadius);
                }
                point += Vector3.up * ConfigManager.Get<float>(heightOffset);
                bool destinationInsideZone = zone.IsPointInsideMapZone(point);
                // The destination must not still count as out of bounds for this zone type.
                // Throwing sends the attempt to the catch, which logs once per zone.
                if (zone.triggerType == MapZone.TriggerType.TriggerEnter ? destinationInsideZone : !destinationInsideZone)
                    throw new InvalidOperationException("The game's safe-position search did not find a point outside this fall zone.");
                // Clears velocities so the pickup does not keep its falling momentum after the
                // teleport.
                foreach (Rigidbody body in pickup.GetComponentsInChildren<Rigidbody>())
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                TeleportHelper.TeleportGameObject(pickup, point);
                // Exit zones are rebuilt from the new point so zones the pickup left before are
                // not treated as exits again.
                state.ExitZones.Clear();
                RememberExitZones(state, point);
                if (ConfigManager.Get<bool>(debug)) Log.Info("Pickup recovery: returned " + pickup.name + " to " + point);
            }
            catch (Exception error)
            {
                if (FailedZones.Add(zone)) Log.Warning("Pickup recovery could not return a pickup from " + zone.name + ": " + error.Message);
            }
        }
    }
}
