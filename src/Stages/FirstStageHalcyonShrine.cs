/*
 * Takes control of Halcyonite shrines on stage 1 maps: natural ones are removed from the
 * director's card selection, and one may be added after population based on a configured chance.
 * FilterNaturalShrines runs first. It rolls the chance once per SceneDirector and stores the
 * result in PendingSpawns, together with the generator and the first available shrine card.
 * AfterPopulate later takes and removes that entry, checks the DLC2 expansion, and places the
 * shrine with the stored generator. It rolls afresh only if no entry was stored. Leftover entries
 * are cleared when a run is destroyed.
 */
using System;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Stages
{
    internal static class FirstStageHalcyonShrine
    {
        private static StageFeatureSpawnHelper.Settings settings;
        /// <summary>
        /// Card is the first available shrine card seen in the selection, Spawn is the roll result,
        /// and Rng carries on from the roll into placement.
        /// </summary>
        private sealed class Pending { internal SpawnCard Card; internal Xoroshiro128Plus Rng; internal bool Spawn; }
        private static readonly Dictionary<SceneDirector, Pending> PendingSpawns = new Dictionary<SceneDirector, Pending>();

        internal static void Init()
        {
            settings = StageFeatureSpawnHelper.BindRandom("Stages - Stage 1 - General - Halcyon Shrine", "Stage 1 Maps",
                "Halcyon Shrine");
            SceneDirector.onGenerateInteractableCardSelection += FilterNaturalShrines;
            SceneDirector.onPostPopulateSceneServer += AfterPopulate;
            // Clearing at run end removes any entries whose AfterPopulate never took them.
            Run.onRunDestroyGlobal += run => PendingSpawns.Clear();
        }

        private static void FilterNaturalShrines(SceneDirector director, DirectorCardCategorySelection selection)
        {
            if (!NetworkServer.active || !Run.instance || !director || !StageFeatureSpawnHelper.IsStageOneMap(director.gameObject.scene) ||
                !ConfigManager.Get(settings.Enabled) || !selection) return;
            // The roll happens here, once per director, so its result is fixed before population
            // even though the spawn comes later.
            if (!PendingSpawns.TryGetValue(director, out Pending pending)) { pending = RollForStage(); PendingSpawns[director] = pending; }
            for (int category = 0; category < selection.categories.Length; category++)
            {
                DirectorCardCategorySelection.Category current = selection.categories[category];
                List<DirectorCard> kept = new List<DirectorCard>();
                foreach (DirectorCard card in current.cards ?? Array.Empty<DirectorCard>())
                {
                    SpawnCard spawnCard = card == null ? null : card.GetSpawnCard();
                    bool halcyonShrine = spawnCard && spawnCard.prefab && spawnCard.prefab.GetComponent<HalcyoniteShrineInteractable>();
                    // Every shrine card is removed whatever the roll, so natural shrines never
                    // appear on these maps while the feature is on. The roll decides only the
                    // added shrine.
                    if (!halcyonShrine) { kept.Add(card); continue; }
                    // Only the first shrine card that passes its own availability check is kept
                    // for the later spawn.
                    if (!pending.Card && card.IsAvailable()) pending.Card = spawnCard;
                }
                current.cards = kept.ToArray();
                // Writing the category back keeps the new card array even if Category is a value
                // type copied into current.
                selection.categories[category] = current;
            }
        }

        private static Pending RollForStage()
        {
            Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
            return new Pending { Rng = rng, Spawn = StageFeatureSpawnHelper.Roll(ConfigManager.Get(settings.Chance), rng) };
        }

        private static void AfterPopulate(SceneDirector director)
        {
            if (!director) return;
            // The entry is removed before any check, so an early return below still leaves no
            // stale entry for this director.
            PendingSpawns.TryGetValue(director, out Pending pending);
            PendingSpawns.Remove(director);
            if (!NetworkServer.active || !Run.instance || !StageFeatureSpawnHelper.IsStageOneMap(director.gameObject.scene) ||
                !ConfigManager.Get(settings.Enabled) || !StageFeatureSpawnHelper.ExpansionEnabled("RoR2/DLC2/Common/DLC2.asset")) return;
            try
            {
                // With no stored entry, for example when the selection event did not run for this
                // director, the chance is rolled here instead.
                pending = pending ?? RollForStage();
                if (!pending.Spawn) return;
                // Falls back to loading the shrine spawn card by address when the selection
                // supplied none.
                SpawnCard card = pending.Card ? pending.Card : StageFeatureSpawnHelper.LoadSpawnCard("iscShrineHalcyonite");
                if (!StageFeatureSpawnHelper.PrefabAllowed(card.prefab)) return;
                // Any shrine already present in this scene cancels the spawn.
                foreach (HalcyoniteShrineInteractable existing in UnityEngine.Object.FindObjectsOfType<HalcyoniteShrineInteractable>())
                    if (existing.gameObject.scene == director.gameObject.scene) return;
                if (!DirectorCore.instance) throw new System.InvalidOperationException("DirectorCore is unavailable.");
                // Placement continues on the roll's generator, with up to 20 random tries. A
                // success is registered with the placement editor and its position is logged.
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    DirectorPlacementRule rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
                    GameObject spawned = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, rule, pending.Rng));
                    if (!spawned) continue;
                    Tweaks.DebugStuff.InteractablePlacementEditor.Register(spawned, settings.Name, settings.Enabled.Definition.Section, alreadySpawned: true);
                    RaldaLio.Log.Info("Stage feature spawned Halcyon Shrine on " + director.gameObject.scene.name + " at " + spawned.transform.position);
                    return;
                }
                RaldaLio.Log.Warning("Stage 1 Halcyon Shrine: chance roll succeeded, but no valid director placement was found after 20 attempts.");
            }
            catch (Exception error) { RaldaLio.Log.Warning("Stage 1 Halcyon Shrine failed: " + error); }
        }
    }
}
