/*
 * Overrides what Remote Operation drones cost, and moves the Missile Drone's slot in the drone
 * picker. Init binds one config entry per drone name and installs three Harmony patches.
 * AfterPickerAwake reorders the picker's private drone pool. AfterGetDroneCost replaces the
 * picker's displayed cost. BeforeSpawn, on the server, charges players that same price before the
 * vanilla spawn. Both price paths share one chain: Identify maps a DroneDef to a config key,
 * BaseCost chooses the configured or vanilla base, and Price scales it by difficulty.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Config;
using RaldaLio;

namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteDroneCosts
    {
        private const string Section = "Remote Operation - Drone Costs";
        /// <summary>
        /// May be null if the field is not found; AfterPickerAwake then does nothing.
        /// </summary>
        private static readonly FieldInfo dronePool =
            ReflectionTools.Field(typeof(RemoteOperationDronePickerPanel), "dronePool");
        /// <summary>
        /// Holds one key per def-name and body-name pair, so each pair is logged only once per
        /// process.
        /// </summary>
        private static readonly HashSet<string> loggedPriceDefinitions =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the display names Identify returns, so Add's names and Identify's results must
        /// match exactly apart from letter case.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> basePrices =
            new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays null until Init runs, and every patch treats null as disabled.
        /// </summary>
        private static ConfigEntry<bool> enabled;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section,
                "Override Drone Costs", true,
                "Base Remote Operation selection prices for Remote Operation drones " +
                "before difficulty scaling. Does not change ordinary drone purchases. Disable to use vanilla prices.",
                false);

            Add("Junk Drone", 50);
            Add("Emergency Drone", 100);
            Add("Incinerator Drone", 100);
            Add("Cleanup Drone", 100);
            Add("Missile Drone", 200);
            Add("Jailer Drone", 200);
            Add("Barrier Drone", 200);
            Add("Bombardment Drone", 300);
            Add("Freeze Drone", 300);
            Add("TC-280 Prototype", 500);

            Harmony harmony = new Harmony("quameTia.sybeVia.RemoteDroneCosts");

            harmony.Patch(
                ReflectionTools.Method(typeof(RemoteOperationDronePickerPanel), "Awake"),
                postfix: new HarmonyMethod(typeof(RemoteDroneCosts), nameof(AfterPickerAwake)));

            harmony.Patch(
                ReflectionTools.Method(typeof(RemoteOperationDronePickerPanel), "GetDroneCost"),
                postfix: new HarmonyMethod(typeof(RemoteDroneCosts), nameof(AfterGetDroneCost)));

            // Priority.First puts this prefix ahead of other prefixes on the same method, so those
            // later prefixes already see the adjusted moneyToUse.
            harmony.Patch(
                ReflectionTools.Method(typeof(CharacterMaster), "SpawnRemoteOperationDrone"),
                prefix: new HarmonyMethod(typeof(RemoteDroneCosts), nameof(BeforeSpawn))
                {
                    priority = Priority.First
                });
        }

        /// <summary>
        /// Moves the Missile Drone to just after whichever of Incinerator or Cleanup comes later.
        /// The other two indices are found after the removal, so the insert point is correct.
        /// Example: [Missile, A, Incinerator, Cleanup, B] drops Missile to give [A, Incinerator,
        /// Cleanup, B], where incinerator=1 and cleanup=2. So insert=3, giving [A, Incinerator,
        /// Cleanup, Missile, B]. If any of the three drones is missing, the pool is left untouched.
        /// </summary>
        private static void AfterPickerAwake(RemoteOperationDronePickerPanel __instance)
        {
            if (!__instance || dronePool == null)
                return;

            if (!(dronePool.GetValue(__instance) is DroneIndex[] pool) || pool.Length == 0)
                return;

            List<DroneIndex> ordered = new List<DroneIndex>(pool);
            int missile = ordered.FindIndex(i => Identify(DroneCatalog.GetDroneDef(i)) == "Missile Drone");
            if (missile < 0)
            {
                Log.Warning("Remote drone ordering: Missile Drone not found in vanilla drone pool.");
                return;
            }

            DroneIndex movedMissile = ordered[missile];
            ordered.RemoveAt(missile);

            int incinerator = ordered.FindIndex(i => Identify(DroneCatalog.GetDroneDef(i)) == "Incinerator Drone");
            int cleanup = ordered.FindIndex(i => Identify(DroneCatalog.GetDroneDef(i)) == "Cleanup Drone");
            if (incinerator < 0 || cleanup < 0)
            {
                Log.Warning(
                    "Remote drone ordering: Incinerator=" + incinerator +
                    ", Cleanup=" + cleanup + "; no changes made.");
                return;
            }

            int insert = Math.Max(incinerator, cleanup) + 1;
            ordered.Insert(insert, movedMissile);
            // Stores a new array back into the private field rather than editing the pool in
            // place.
            dronePool.SetValue(__instance, ordered.ToArray());

            Log.Info(
                "Remote drone ordering: updated picker dronePool before button creation: " +
                string.Join(", ", ordered.ConvertAll(i => Identify(DroneCatalog.GetDroneDef(i)) ?? "<unknown>")));
        }

        /// <summary>
        /// Each entry is limited to 0 through 1000000, and calling Add again with the same name
        /// replaces the earlier dictionary entry.
        /// </summary>
        private static void Add(string name, int basePrice)
        {
            basePrices[name] = ConfigManager.Bind(Section, name + " Base Cost", basePrice,
                new ConfigDescription(
                    "Base Remote Operation selection cost for " + name +
                    ". Applied before difficulty scaling.",
                    new AcceptableValueRange<int>(0, 1000000)),
                false);
        }

        /// <summary>
        /// Matches lowercase substrings of the remote-op body name joined with the def name. The
        /// first match wins, so a name containing both "junk" and "missile" maps to Junk Drone.
        /// Returns null for a def with no remote-op body or with no match.
        /// </summary>
        private static string Identify(DroneDef def)
        {
            if (!def || !def.remoteOpBody)
                return null;

            string combined = (def.remoteOpBody.name + " " + (def.name ?? string.Empty)).ToLowerInvariant();
            if (combined.Contains("junk")) return "Junk Drone";
            if (combined.Contains("emergency")) return "Emergency Drone";
            if (combined.Contains("incinerat") || combined.Contains("flamedrone")) return "Incinerator Drone";
            if (combined.Contains("cleanup")) return "Cleanup Drone";
            if (combined.Contains("missile")) return "Missile Drone";
            if (combined.Contains("jailer")) return "Jailer Drone";
            if (combined.Contains("recharge") || combined.Contains("barrier")) return "Barrier Drone";
            if (combined.Contains("bombard")) return "Bombardment Drone";
            if (combined.Contains("freeze") || combined.Contains("copycat")) return "Freeze Drone";
            if (combined.Contains("megadrone") || combined.Contains("tc280") || combined.Contains("tc-280")) return "TC-280 Prototype";
            return null;
        }

        /// <summary>
        /// Uses the vanilla remoteOpCost when the override is off or the drone is unidentified;
        /// otherwise uses the configured value with negatives raised to 0.
        /// </summary>
        private static int BaseCost(DroneDef def)
        {
            if (!def)
                return 0;
            if (enabled == null || !ConfigManager.Get(enabled))
                return def.remoteOpCost;
            string id = Identify(def);
            return id != null && basePrices.TryGetValue(id, out ConfigEntry<int> entry)
                ? Mathf.Max(0, ConfigManager.Get(entry))
                : def.remoteOpCost;
        }

        private static uint Price(DroneDef def)
        {
            if (!def || !Run.instance)
                return 0u;
            // Clamps the base to 0 through int.MaxValue before scaling.
            long scalableBase = Math.Max(0L, BaseCost(def));
            int boundedBase = (int)Math.Min(scalableBase, int.MaxValue);
            // Uses the stage's entry coefficient when a stage exists, and otherwise the run's
            // current coefficient.
            float difficulty = Stage.instance ?
                Stage.instance.entryDifficultyCoefficient :
                Run.instance.difficultyCoefficient;
            return (uint)Math.Max(0, Run.instance.GetDifficultyScaledCost(boundedBase, difficulty));
        }

        /// <summary>
        /// Runs after the picker computes a cost. When enabled, the result is replaced even for
        /// unidentified drones, which get their vanilla base passed through the same scaling.
        /// config is -1 only to mark an unmatched drone in the log line.
        /// </summary>
        private static void AfterGetDroneCost(DroneDef __0, ref int __result)
        {
            if (enabled == null || !ConfigManager.Get(enabled) || __0 == null || !Run.instance)
                return;

            string id = Identify(__0);
            int config = id != null && basePrices.TryGetValue(id, out ConfigEntry<int> entry)
                ? ConfigManager.Get(entry)
                : -1;
            // Price is unsigned, so it is capped at int.MaxValue to fit the int result.
            __result = (int)Math.Min((long)Price(__0), int.MaxValue);

            string key = (__0.name ?? "<unnamed>") + "|" + (__0.remoteOpBody ? __0.remoteOpBody.name : "<no body>");
            if (loggedPriceDefinitions.Add(key))
                Log.Info("Remote drone price mapping: def='" + __0.name + "', body='" +
                    (__0.remoteOpBody ? __0.remoteOpBody.name : "<null>") +
                    "', identified='" + (id ?? "<unmatched>") + "', vanillaBase=" + __0.remoteOpCost +
                    ", configBase=" + config + ", scaledCost=" + __result);
        }

        /// <summary>
        /// Returning false skips the vanilla spawn, and true lets it run with the updated
        /// moneyToUse. Only player masters on the server are repriced, and debug spawns pass
        /// through unchanged. A spawn is refused when the body string is empty, when it does not
        /// resolve to a drone whose own remote-op body is that same body, or when the player has
        /// less money than the price.
        /// </summary>
        private static bool BeforeSpawn(CharacterMaster __instance, string droneBodyToSpawn, ref uint moneyToUse)
        {
            if (!NetworkServer.active || enabled == null || !ConfigManager.Get(enabled) || __instance == null || !__instance.playerCharacterMasterController)
                return true;
            if (DebugStuff.RemoteOperationDrone.DebugSpawnInProgress)
                return true;
            if (string.IsNullOrEmpty(droneBodyToSpawn) || !Run.instance)
                return false;

            BodyIndex body = BodyCatalog.FindBodyIndex(droneBodyToSpawn);
            DroneIndex drone = DroneCatalog.GetDroneIndexFromBodyIndex(body);
            if (drone == DroneIndex.None || DroneCatalog.GetRemoteOpBodyIndexFromDroneIndex(drone) != body)
                return false;
            DroneDef def = DroneCatalog.GetDroneDef(drone);
            if (!def)
                return false;

            uint price = Price(def);
            if (__instance.money < price)
                return false;
            moneyToUse = price;
            return true;
        }
    }
}
