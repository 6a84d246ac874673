/*
 * Adds a newt altar to the scene. Only when the RallypointDelta module is enabled, it also binds a
 * toggle and registers a spawn callback that places timed security chests. On spawn,
 * RallypointDelta.ChestCount decides how many of the three fixed poses get a chest, and that many
 * poses are drawn at random without repeats.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Config;
using Tweaks.Stages;
using Tweaks.Stages.Stage3;

/// <summary>
/// Adds a newt altar to Forlorn Wreckage and, when Rallypoint Delta is enabled,
/// timed security chests using its timer, loot and extra chest chances.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.Winslow {
    internal static class ForlornWreckage {
        internal const string SceneName = "forgottenwreckage_ws";
        const    string Section = "Mod Compatibility - Stages - Forlorn Wreckage";
        /// <summary>
        /// Candidate chest poses; their count is what ChestCount receives.
        /// </summary>
        static readonly Pose[] ChestLocations = {
            new Pose(new(189.470f, 264.670f, -338.810f), Quaternion.Euler(0f, 340.050f, 0f)),
            new Pose(new(-58.420f, 175.280f, -252.090f), Quaternion.Euler(0f, 211.680f, 0f)),
            new Pose(new(288.930f, 254.890f, 146.860f), Quaternion.Euler(0f, 52.300f, 0f)),
        };

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S4 (Newt (3))",
                new Vector3(385.08670f, 314.84410f, 195.01410f),
                new Vector3(346.36470f, 264.73340f, 356.67900f));
            // With the module off, neither the toggle nor the scene registrations below are made.
            if (!ConfigManager.ModuleEnabled(typeof(RallypointDelta))) return;
            var enabled = ConfigManager.BindBool(Section, "Timed Security Chests", true,
                "Add timed chests using the same timer, loot and extra chest chances as Rallypoint Delta.");
            RallypointDelta.RegisterScene(SceneName);
            // The toggle is read inside the callback, so its current value applies each time the
            // scene's features spawn.
            StageFeatureSpawnHelper.RegisterScene(SceneName, "Timed Security Chests",
                rng => { if (ConfigManager.Get(enabled)) SpawnChests(rng); });
        }

        static void SpawnChests(Xoroshiro128Plus rng) {
            Scene scene = SceneManager.GetSceneByName(SceneName);
            GameObject prefab = StageFeatureSpawnHelper.LoadPrefab(
                RallypointDelta.TimedChestAddress);
            int count = RallypointDelta.ChestCount(ChestLocations.Length, rng);
            // Draws come from a copy, so removals leave the static array intact, and removing each
            // pick means no pose gets two chests. Example: a count of 2 yields two different poses
            // out of the three.
            var randomized = new List<Pose>(ChestLocations);
            for (int i = 0; i < count; i++) {
                int index = rng.RangeInt(0, randomized.Count);
                Pose location = randomized[index];
                randomized.RemoveAt(index);
                ModdedStageFeatures.SpawnInScene(scene, prefab,
                    location.position, location.rotation);
            }
            RaldaLio.Log.Info("Forlorn Wreckage: spawned " + count + " timed security chest(s).");
        }
    }
}
