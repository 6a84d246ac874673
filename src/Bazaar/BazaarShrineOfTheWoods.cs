/*
 * Spawns up to two Shrines of the Woods in the Bazaar on the server, each costing a flat one lunar
 * coin. Init binds both slots, moves a saved second-slot pose from an older value to the current
 * one, and registers AfterStageStart. After a new stage starts, spawning is deferred one frame;
 * both slots roll, and when loadout variants are enabled the two shrines get different variants.
 * Each shrine is built from the ShrineHealing interactable and has its price fixed so it neither
 * scales with difficulty nor rises after purchases.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar {
    internal static class BazaarShrineOfTheWoods {
        private const string SecondSlot = "Bazaar - 05 Extra Interactables - Shrine of the Woods 2";
        /// <summary>
        /// The former default for the second slot's pose, kept only to recognise and replace
        /// unedited saved values.
        /// </summary>
        private const string PreviousSecondPose = "-105.5, -26.9977055, -50.19, 0, 205.537445, 0";
        private const string SecondPose = "-105.09, -26.66, -50.35, 0, 205.537445, 0";
        private static BazaarSpawnHelper.Settings settings, second;
        private static Stage lastStage;
        internal static void Init() {
            settings = BazaarSpawnHelper.Bind("Bazaar - 05 Extra Interactables - Shrine of the Woods", "Shrine of the Woods", null,
                60f, -108.72f, -26.08f, -45.99f, 0.43f, 0f, 0.9f, true, true, 0f,
                "-109.5, -26.9977055, -47.69, 0, 210, 0");
            second = BazaarSpawnHelper.BindFormerUnlockOnly("Shrine of the Woods 2", null,
                -105.09f, -26.66f, -50.35f, -0.431101f, 0f, -0.902304f, SecondPose);
            // Replaces the stored pose only when it still equals the old default exactly after
            // trimming, so a user's own placement is kept.
            if (second.ExactPose.Value.Trim() == PreviousSecondPose) second.ExactPose.Value = SecondPose;
            // The placement editor's saved pose is updated the same way, but only once the game
            // has finished loading.
            RoR2Application.onLoad += () => Tweaks.DebugStuff.InteractablePlacementEditor.UpdateSavedPose("bazaar", SecondSlot, PreviousSecondPose, SecondPose);
            BazaarSpawnHelper.Register(typeof(BazaarShrineOfTheWoods), "Woods", "AfterStageStart");
        }
        private static void AfterStageStart(Stage __instance) {
            // Skips clients, scenes other than the Bazaar, and repeat calls for a stage already
            // handled.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || lastStage == __instance) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, Spawn));
        }
        private static void Spawn() {
            // Both slots are rolled before either spawns, so each roll happens even when the other
            // succeeds.
            bool first = BazaarSpawnHelper.Roll(settings), cloned = BazaarSpawnHelper.Roll(second);
            if (!first && !cloned) return;
            // -1 means no variant, and Spawn then leaves the shrine's text untouched.
            int variant = Interactables.ShrineOfTheWoods.LoadoutVariantsEnabled
                ? RoR2.Run.instance.stageRng.RangeInt(0, Interactables.ShrineOfTheWoods.VariantCount) : -1;
            if (first) Spawn(settings, variant);
            if (!cloned) return;
            // RangeInt excludes its upper bound, so the offset is 1 to VariantCount-1 and the
            // second variant never equals the first. With 3 variants, first 2 and offset 2,
            // (2+2)%3 gives 1.
            int secondVariant = variant < 0 ? -1 : (variant + RoR2.Run.instance.stageRng.RangeInt(
                1, Interactables.ShrineOfTheWoods.VariantCount)) % Interactables.ShrineOfTheWoods.VariantCount;
            Spawn(second, secondVariant);
        }
        private static void Spawn(BazaarSpawnHelper.Settings settings, int variant) {
            try {
                // The prefab lookup sits inside the try, so a missing asset is logged as a warning
                // instead of escaping into the coroutine.
                GameObject prefab = Tweaks.Stages.StageInteractableAssets.Interactable("ShrineHealing", typeof(ShrineHealingBehavior).FullName);
                BazaarSpawnHelper.Spawn(settings, prefab, settings.Name, settings.Position, settings.Forward, instance => {
                    ShrineHealingBehavior shrine = instance.GetComponentInChildren<ShrineHealingBehavior>(true);
                    PurchaseInteraction purchase = shrine ? shrine.GetComponent<PurchaseInteraction>() : null;
                    if (!purchase) throw new InvalidOperationException("The Woods shrine has no purchase interaction.");
                    // Turning off difficulty scaling and setting the per-purchase multiplier to 1
                    // keeps the price at exactly one lunar coin for every use.
                    purchase.automaticallyScaleCostWithDifficulty = false;
                    purchase.NetworkcostType = CostTypeIndex.LunarCoin;
                    purchase.Networkcost = 1;
                    shrine.costMultiplierPerPurchase = 1f;
                    if (variant >= 0) Interactables.ShrineOfTheWoods.SetVariantTokens(purchase, variant);
                });
            } catch (Exception e) { RaldaLio.Log.Warning("Bazaar Woods shrine could not spawn: " + e.Message); }
        }
    }
}
