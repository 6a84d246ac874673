/*
 * On the server, the first time each holdout zone updates while enabled and not fully charged, it
 * teleports living player-team bodies whose catalog names are in a comma list to ground points
 * around the zone's centre. Init binds the settings and attaches a postfix to whichever zone
 * update method exists. A weak table keyed by zone marks zones already handled, so each zone moves
 * turrets at most once without keeping destroyed zones alive. Placement spreads turrets evenly by
 * angle from a random start. It then tries up to 12 rotated candidates per turret, each dropped to
 * the ground by raycast and checked for clearance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others
{
    internal static class TurretHoldoutTeleport
    {
        private const string Section = "Other - Holdout Turrets";
        private static BepInEx.Configuration.ConfigEntry<bool> enabled;
        private static BepInEx.Configuration.ConfigEntry<string> bodies;
        private static BepInEx.Configuration.ConfigEntry<float> minimumDistance;
        private static BepInEx.Configuration.ConfigEntry<float> maximumDistance;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Enabled", true, "Teleport your Gunner Turrets into a holdout zone when it starts, including Captain beacon zones. Vanilla: false.");
            bodies = Config.ConfigManager.Bind(Section, "Turret Bodies", "Turret1Body", "Comma-separated body names that are teleported. Turret1Body is the Gunner Turret; add EngiTurretBody to include Engineer turrets.");
            minimumDistance = Config.ConfigManager.Bind(Section, "Minimum Distance From Centre", 4f, new BepInEx.Configuration.ConfigDescription("Closest a turret is placed to the zone's centre, in metres.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            maximumDistance = Config.ConfigManager.Bind(Section, "Maximum Distance From Centre", 10f, new BepInEx.Configuration.ConfigDescription("Furthest a turret is placed from the zone's centre, in metres. Never more than 60% of the zone's radius.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
            if (!enabled.Value) return;
            // The names are tried in order and the first method found is patched.
            var update = ReflectionTools.Method(typeof(HoldoutZoneController), "DoUpdate")
                         ?? ReflectionTools.Method(typeof(HoldoutZoneController), "FixedUpdate")
                         ?? ReflectionTools.Method(typeof(HoldoutZoneController), "Update");
            if (update == null)
            {
                RaldaLio.Log.Warning("Holdout turrets: holdout zone update not found; turrets will not teleport.");
                return;
            }
            new HarmonyLib.Harmony("quameTia.sybeVia.Others.TurretHoldoutTeleport").Patch(update,
                postfix: new HarmonyLib.HarmonyMethod(typeof(TurretHoldoutTeleport), nameof(AfterZoneUpdate)));
        }

        /// <summary>
        /// Entries disappear when their zone is garbage-collected; Started is an empty marker
        /// because the table needs a reference-type value.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HoldoutZoneController, Started> started = new System.Runtime.CompilerServices.ConditionalWeakTable<HoldoutZoneController, Started>();
        private static readonly PropertyInfo fullyCharged = ReflectionTools.Property(typeof(HoldoutZoneController), "isFullyCharged");
        /// <summary>
        /// Uses the isFullyCharged property when it exists and is a bool, otherwise treats a charge
        /// of 1 or more as full.
        /// </summary>
        private static bool FullyCharged(HoldoutZoneController zone)
            => fullyCharged != null && fullyCharged.PropertyType == typeof(bool)
                ? (bool)fullyCharged.GetValue(zone, null)
                : zone.charge >= 1f;

        private static void AfterZoneUpdate(HoldoutZoneController __instance)
        {
            // Teleporting is done only on the server, and a zone that is already fully charged
            // never triggers a move.
            if (!NetworkServer.active || !Config.ConfigManager.Get(enabled) || !__instance || !__instance.enabled || FullyCharged(__instance)) return;
            // The zone is marked before turrets are searched for, so a zone with no matching
            // turrets is not retried, and turrets placed later are not moved.
            if (started.TryGetValue(__instance, out _)) return;
            started.Add(__instance, new Started());
            MoveTurrets(__instance);
        }

        private sealed class Started { }

        private static HashSet<string> TurretNames()
        {
            // Matching ignores case, entries are trimmed and blank ones skipped, so " turret1body,
            // ,EngiTurretBody" yields two names and a null setting yields none.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in (Config.ConfigManager.Get(bodies) ?? "").Split(','))
                if (item.Trim().Length > 0) names.Add(item.Trim());
            return names;
        }

        private static void MoveTurrets(HoldoutZoneController zone)
        {
            var names = TurretNames(); var list = new List<CharacterBody>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player && body.healthComponent && body.healthComponent.alive
                    && names.Contains(BodyCatalog.GetBodyName(body.bodyIndex) ?? "")) list.Add(body);
            if (list.Count == 0) return;
            var centre = zone.transform.position;
            // The larger of the base and current radius is used, so a zone that has not yet grown
            // still gets a sensible cap.
            var outerRadius = Mathf.Max(zone.baseRadius, zone.currentRadius);
            var maximum = Mathf.Max(0f, Config.ConfigManager.Get(maximumDistance));
            // With a radius of 12 the cap is 7.2, so a configured maximum of 10 becomes 7.2; a
            // zero radius leaves the configured value.
            if (outerRadius > 0f) maximum = Mathf.Min(maximum, outerRadius * 0.6f);
            // Clamping the minimum to the maximum keeps the Lerp range ordered, for example 4 to
            // 7.2.
            var minimum = Mathf.Min(Mathf.Max(0f, Config.ConfigManager.Get(minimumDistance)), maximum);
            // Seeding from the stage RNG advances it; with no run the seed is 0.
            var random = new Xoroshiro128Plus((ulong)(Run.instance ? Run.instance.stageRng.nextUlong : 0));
            var baseAngle = random.RangeFloat(0f, Mathf.PI * 2f);
            for (int i = 0; i < list.Count; i++)
            {
                // Turrets get evenly spaced slots, so three turrets sit 120 degrees apart.
                var angle = baseAngle + i * Mathf.PI * 2f / list.Count;
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Each retry rotates a little further, scaled down by the turret count so
                    // retries stay near the turret's own slot.
                    var candidateAngle = angle + attempt * 2.399963f / list.Count;
                    var distance = Mathf.Lerp(minimum, maximum, random.nextNormalizedFloat);
                    var candidate = centre + new Vector3(Mathf.Cos(candidateAngle), 0f, Mathf.Sin(candidateAngle)) * distance;
                    // The ray starts 8 m above the candidate and reaches 20 m, finding world
                    // ground from 8 m above to 12 m below the zone's height.
                    if (!Physics.Raycast(candidate + Vector3.up * 8f, Vector3.down, out var hit, 20f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    candidate = hit.point + Vector3.up * 0.15f;
                    // Rejects spots where a capsule of radius 0.5 m from 0.5 to 2 m above the
                    // ground overlaps world geometry; if all 12 attempts fail the turret stays
                    // where it was.
                    if (Physics.CheckCapsule(candidate + Vector3.up * 0.5f, candidate + Vector3.up * 2f, 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    TeleportHelper.TeleportBody(list[i], candidate, false);
                    break;
                }
            }
        }
    }
}
