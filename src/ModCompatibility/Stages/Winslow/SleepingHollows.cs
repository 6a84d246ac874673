/*
 * Registers a newt altar for Sleeping Hollows and, through four Harmony patches, lets it and
 * Stagnant Pipeworks share the next-stage selection. A postfix on
 * SceneCollection.AddToWeightedSelection rewrites the collected selection in place. A prefix on
 * Run.PickNextStageScene replaces the selection just before the pick. Both call SplitVariants,
 * which sums the weight of both family scenes and gives each half. The other two patches make
 * GetLoopedStageOrDefault return a family scene as itself and make the Bazaar report either
 * variant as unlocked before looping, all gated by the Allow Before Looping option.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;

/// <summary>
/// Adds newt altars to Sleeping Hollows and Stagnant Pipeworks, and optionally lets
/// both swamp variants appear before and after looping, each receiving half of the
/// family's stage selection weight.
/// </summary>
namespace Tweaks.ModCompatibility.Stages.Winslow {
    internal static class SleepingHollows {
        internal const string SceneName = "swampybognight_winslow";
        const    string Section   = "Mod Compatibility - Stages - Sleeping Hollows";
        /// <summary>
        /// Read at each patched call, so every patch checks the option's current value.
        /// </summary>
        static   ConfigEntry<bool> mixVariants;

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S1 (Newt (1))",
                new Vector3(9.6961710f, -68.564280f, -132.5758f),
                new Vector3(352.35400f, 156.59570f, 358.02380f));
            mixVariants = ConfigManager.BindBool(Section, "Allow Before Looping", true,
                "Let Sleeping Hollows and Stagnant Pipeworks appear before and after looping. "
                + "Each receives half of the family's stage selection weight.");

            // All four patches share this Harmony instance.
            var harmony = new Harmony("quameTia.sybeVia.Stages.SleepingHollows");
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(SceneCollection), "AddToWeightedSelection",
                    new[] { typeof(WeightedSelection<SceneDef>), typeof(Func<SceneDef, bool>) }),
                postfix: new HarmonyMethod(typeof(SleepingHollows), "AfterStageCollection"));
            // Priority.First runs this prefix ahead of other prefixes on PickNextStageScene.
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(Run), "PickNextStageScene",
                    new[] { typeof(WeightedSelection<SceneDef>) }),
                prefix: new HarmonyMethod(typeof(SleepingHollows),
                    "BeforeStageSelection") { priority = Priority.First });
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(SceneExitController), "GetLoopedStageOrDefault"),
                prefix: new HarmonyMethod(typeof(SleepingHollows),
                    "PreserveSelectedVariant"));
            harmony.Patch(
                RaldaLio.ReflectionTools.Method(typeof(BazaarController), "IsUnlockedBeforeLooping"),
                postfix: new HarmonyMethod(typeof(SleepingHollows),
                    "AllowBazaarVariant"));
        }

        /// <summary>
        /// Matches by baseSceneName against both variants; a null scene is never in the family.
        /// </summary>
        static bool IsFamily(SceneDef scene) =>
            scene && (scene.baseSceneName == SceneName
                || scene.baseSceneName == StagnantPipeworks.SceneName);

        /// <summary>
        /// Rewrites the collected selection with the split family weights.
        /// </summary>
        static void AfterStageCollection(
            WeightedSelection<SceneDef> __0, Func<SceneDef, bool> __1) {
            // __0 and __1 are Harmony's names for the first two arguments. The caller's selection
            // is cleared and refilled because a postfix cannot replace the argument object itself.
            WeightedSelection<SceneDef> split = SplitVariants(__0, __1);
            if (split == null) return;
            __0.Clear();
            for (int index = 0; index < split.Count; index++) {
                WeightedSelection<SceneDef>.ChoiceInfo choice = split.GetChoice(index);
                __0.AddChoice(choice.value, choice.weight);
            }
        }

        /// <summary>
        /// Replaces the selection before the next stage is picked from it.
        /// </summary>
        static void BeforeStageSelection(ref WeightedSelection<SceneDef> __0) {
            // Splitting an already split selection gives the same result, since 0.5 + 0.5 sums
            // back to the family weight before halving again.
            WeightedSelection<SceneDef> split = SplitVariants(__0, null);
            if (split != null) __0 = split;
        }

        static WeightedSelection<SceneDef> SplitVariants(
            WeightedSelection<SceneDef> choices, Func<SceneDef, bool> canAdd) {
            // Null means the selection stays unchanged. Only the server, with a live run and the
            // option on, rewrites anything.
            if (!ConfigManager.Get(mixVariants)
                || !NetworkServer.active || !Run.instance
                || choices == null) return null;

            float familyWeight = 0f;
            var preserved = new List<WeightedSelection<SceneDef>.ChoiceInfo>();
            for (int index = 0; index < choices.Count; index++) {
                WeightedSelection<SceneDef>.ChoiceInfo choice = choices.GetChoice(index);
                // Any scene with a stageOrder other than 4 aborts the split, so only selections
                // made entirely of stage order 4 scenes are rewritten.
                if (choice.value && choice.value.stageOrder != 4) return null;
                if (IsFamily(choice.value)) familyWeight += choice.weight;
                else preserved.Add(choice);
            }
            // With no family scene in the selection there is nothing to split.
            if (familyWeight <= 0f) return null;

            SceneDef stagnantPipeworks =
                SceneCatalog.FindSceneDef(StagnantPipeworks.SceneName);
            SceneDef sleepingHollows =
                SceneCatalog.FindSceneDef(SceneName);
            // Both scenes must exist in the catalog and be pickable in this run. For the
            // collection postfix they must also pass the caller's filter; otherwise the selection
            // is left as it was.
            if (!stagnantPipeworks || !sleepingHollows
                || !Run.instance.CanPickStage(stagnantPipeworks)
                || !Run.instance.CanPickStage(sleepingHollows)) return null;
            if (canAdd != null && (!canAdd(stagnantPipeworks) || !canAdd(sleepingHollows)))
                return null;

            var result = new WeightedSelection<SceneDef>(8);
            foreach (WeightedSelection<SceneDef>.ChoiceInfo choice in preserved)
                result.AddChoice(choice.value, choice.weight);
            // Example: two other scenes weighted 1 each plus Sleeping Hollows at 1 give family
            // weight 1. The result holds the other two at 1 each and each variant at 0.5.
            result.AddChoice(stagnantPipeworks, familyWeight * 0.5f);
            result.AddChoice(sleepingHollows, familyWeight * 0.5f);
            return result;
        }

        /// <summary>
        /// Returning false skips the game's lookup and hands back the given family scene unchanged.
        /// </summary>
        static bool PreserveSelectedVariant(SceneDef __0, ref SceneDef __result) {
            if (!ConfigManager.Get(mixVariants) || !IsFamily(__0)) return true;
            __result = __0;
            return false;
        }

        static void AllowBazaarVariant(SceneDef __0, ref bool __result) {
            // Only ever raises the result to true; other scenes keep the game's answer.
            if (ConfigManager.Get(mixVariants) && IsFamily(__0)) __result = true;
        }
    }

    /// <summary>
    /// Stagnant Pipeworks (swampybog_winslow): adds a newt altar.
    /// </summary>
    internal static class StagnantPipeworks {
        /// <summary>
        /// Also read by IsFamily and SplitVariants in SleepingHollows.
        /// </summary>
        internal const string SceneName = "swampybog_winslow";
        const    string Section   = "Mod Compatibility - Stages - Stagnant Pipeworks";

        internal static void Init() {
            ModdedStageFeatures.RegisterNewt(
                Section, SceneName, "S3 (Newt (3))",
                new Vector3(307.24620f, 53.875720f, -21.535790f),
                new Vector3(351.11180f, 73.570960f, 355.44630f));
        }
    }
}
