/*
 * Adds at most one Concept Reliquary to stage 1 maps on the server, after the scene director has
 * populated the scene. AfterPopulate checks the setting, the DLC4 expansion and the map, then
 * rolls the configured chance. It skips maps that already hold a matching chest and otherwise
 * tries random director placements. Completed records scene handles so each scene is handled once,
 * and a handle is removed when its scene unloads.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages
{
    internal static class FirstStageConceptReliquary
    {
        private static StageFeatureSpawnHelper.Settings settings;
        /// <summary>
        /// Handles are removed on unload, so the set does not grow from stage to stage.
        /// </summary>
        private static readonly HashSet<int> Completed = new HashSet<int>();

        internal static void Init()
        {
            settings = StageFeatureSpawnHelper.BindRandom("Stages - Stage 1 - General - Concept Reliquary", "Stage 1 Maps", "Concept Reliquary");
            SceneDirector.onPostPopulateSceneServer += AfterPopulate;
            SceneManager.sceneUnloaded += scene => Completed.Remove(scene.handle);
        }

        private static void AfterPopulate(SceneDirector director)
        {
            if (!NetworkServer.active || !Run.instance || !director || !ConfigManager.Get(settings.Enabled) ||
                !SpawnRequirements.ExpansionEnabled("DLC4") || !StageFeatureSpawnHelper.IsStageOneMap(director.gameObject.scene)) return;
            // The scene is marked before the roll, so a failed roll or failed placement is not
            // retried if the event fires again for the same scene.
            if (!Completed.Add(director.gameObject.scene.handle)) return;
            try
            {
                // One generator, seeded from a single stage RNG draw, drives both the chance roll
                // and the placement attempts.
                Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
                if (!StageFeatureSpawnHelper.Roll(ConfigManager.Get(settings.Chance), rng)) return;
                SpawnCard card = StageInteractableAssets.Card("HollowChest");
                if (!StageFeatureSpawnHelper.PrefabAllowed(card.prefab)) return;
                ChestBehavior chest = card.prefab.GetComponent<ChestBehavior>();
                // An existing chest counts as a match if its name starts with the prefab name, as
                // Unity clones do, or if it shares the prefab's drop table. Any match in this
                // scene cancels the spawn.
                foreach (ChestBehavior existing in Object.FindObjectsOfType<ChestBehavior>())
                    if (existing.gameObject.scene == director.gameObject.scene && (existing.name.StartsWith(card.prefab.name, System.StringComparison.OrdinalIgnoreCase) ||
                        (chest && chest.dropTable && existing.dropTable == chest.dropTable))) return;
                if (!DirectorCore.instance) throw new System.InvalidOperationException("DirectorCore is unavailable.");
                // A random placement can fail on a given try, so up to 32 tries are made. The
                // spawned object is registered with the placement editor as already present.
                for (int attempt = 0; attempt < 32; attempt++)
                {
                    DirectorPlacementRule rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
                    GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, rng));
                    if (!spawned) continue;
                    Tweaks.DebugStuff.InteractablePlacementEditor.Register(spawned, settings.Name, settings.Enabled.Definition.Section, alreadySpawned: true);
                    return;
                }
                RaldaLio.Log.Warning("Stage 1 Concept Reliquary: no valid director placement found after 32 attempts.");
            }
            catch (System.Exception error) { RaldaLio.Log.Warning("Stage 1 Concept Reliquary guarantee failed: " + error); }
        }
    }
}
