/*
 * On the server, merges the selection weight of two paired stage-3 scenes (ironalluvium with
 * ironalluvium2, habitat with habitatfall) and splits it evenly between them. This runs both when
 * SceneCollection.AddToWeightedSelection fills a selection and when Run.PickNextStageScene
 * receives one. For scenes in an enabled pair, GetLoopedStageOrDefault is made to return the scene
 * unchanged, and IsUnlockedBeforeLooping is made to report true. Each patch does nothing while
 * FirstStageVariantRebalance.ExternalOwnsVariants is set.
 */
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Log = RaldaLio.Log;
using ReflectionTools = RaldaLio.ReflectionTools;
namespace Tweaks.Stages {
    internal static class ThirdStageVariants {
        /// <summary>
        /// Both toggles are read through ConfigManager.Get inside the patch handlers, not captured
        /// at patch time.
        /// </summary>
        private static ConfigEntry<bool> iron, colony;
        /// <summary>
        /// Binds the toggles before patching, because every handler reads them.
        /// </summary>
        internal static void Init() {
            iron = ConfigManager.BindBool("Stages - Stage 3 - Variant Availability", "Mix Iron Alluvium And Iron Auroras", true, "Give each Iron variant half of the family's selection chance before and after looping. Ignored while Ferrin's LoopVariantConfig is loaded.");
            colony = ConfigManager.BindBool("Stages - Stage 3 - Variant Availability", "Mix Treeborn Colony And Golden Dieback", true, "Give each Colony variant half of the family's selection chance before and after looping. Ignored while Ferrin's LoopVariantConfig is loaded.");
            Harmony harmony = new Harmony("quameTia.sybeVia.Stages.ThirdStageVariants");
            // The overload is picked by its exact parameter types; the postfix receives the filled
            // selection as __0 and the filter as __1.
            harmony.Patch(AccessTools.Method(typeof(SceneCollection), "AddToWeightedSelection", new Type[] { typeof(WeightedSelection<SceneDef>), typeof(Func<SceneDef, bool>) }), postfix: new HarmonyMethod(typeof(ThirdStageVariants), nameof(AfterBuildCollection)));
            // A prefix taking the argument by ref can swap in a rebalanced selection before the
            // pick happens.
            harmony.Patch(AccessTools.Method(typeof(Run), "PickNextStageScene", new Type[] { typeof(WeightedSelection<SceneDef>) }), prefix: new HarmonyMethod(typeof(ThirdStageVariants), nameof(BeforePickStage)));
            harmony.Patch(AccessTools.Method(typeof(SceneExitController), "GetLoopedStageOrDefault"), prefix: new HarmonyMethod(typeof(ThirdStageVariants), nameof(BeforeLoopReplacement)));
            harmony.Patch(AccessTools.Method(typeof(BazaarController), "IsUnlockedBeforeLooping"), postfix: new HarmonyMethod(typeof(ThirdStageVariants), nameof(AfterBazaarUnlockCheck)));
        }
        /// <summary>
        /// True only when no external owner is set, the scene is non-null, its baseSceneName
        /// belongs to a pair, and that pair's toggle is on. For example, "habitatfall" with the
        /// colony toggle on gives true.
        /// </summary>
        private static bool Mixed(SceneDef scene) {
            if (FirstStageVariantRebalance.ExternalOwnsVariants || !scene) return false;
            switch (scene.baseSceneName) {
                case "ironalluvium": case "ironalluvium2": return ConfigManager.Get(iron);
                case "habitat": case "habitatfall": return ConfigManager.Get(colony);
                default: return false;
            }
        }
        /// <summary>
        /// Server only. The argument is replaced by the rebalanced copy, and a null result leaves
        /// the caller's selection as it was.
        /// </summary>
        private static void BeforePickStage(Run __instance, ref WeightedSelection<SceneDef> __0) {
            if (!NetworkServer.active || (object)__0 == null) return;
            WeightedSelection<SceneDef> rebalanced = Rebalance(__instance, __0);
            if ((object)rebalanced != null) __0 = rebalanced;
        }
        /// <summary>
        /// The __0 parameter is not by ref, so the caller's own selection object is cleared and
        /// refilled in place. The collection's filter is passed on so that a pair is split only
        /// when the filter accepts both scenes.
        /// </summary>
        private static void AfterBuildCollection(WeightedSelection<SceneDef> __0, Func<SceneDef, bool> __1) {
            if (!NetworkServer.active || !Run.instance || (object)__0 == null) return;
            WeightedSelection<SceneDef> rebalanced = Rebalance(Run.instance, __0, __1);
            if ((object)rebalanced == null) return;
            __0.Clear();
            for (int i = 0; i < rebalanced.Count; i++) { WeightedSelection<SceneDef>.ChoiceInfo ch = rebalanced.GetChoice(i); __0.AddChoice(ch.value, ch.weight); }
        }
        /// <summary>
        /// A null return means "leave unchanged". That happens when an external owner is set, there
        /// is no run, any non-null choice has a stageOrder other than 3, there is no non-null
        /// choice at all, or neither pair changed.
        /// </summary>
        private static WeightedSelection<SceneDef> Rebalance(Run run, WeightedSelection<SceneDef> choices, Func<SceneDef, bool> canAdd = null) {
            if (FirstStageVariantRebalance.ExternalOwnsVariants || !run) return null;
            List<KeyValuePair<SceneDef, float>> entries = new List<KeyValuePair<SceneDef, float>>();
            bool normal = false; bool changed;
            for (int i = 0; i < choices.Count; i++) {
                WeightedSelection<SceneDef>.ChoiceInfo choice = choices.GetChoice(i);
                // Null values skip the stage check but are still copied along with their weight.
                if (choice.value) { if (choice.value.stageOrder != 3) return null; normal = true; }
                entries.Add(new KeyValuePair<SceneDef, float>(choice.value, choice.weight));
            }
            if (!normal) return null;
            changed = false;
            if (ConfigManager.Get(iron)) changed |= SplitFamily(run, entries, "ironalluvium", "ironalluvium2", canAdd);
            if (ConfigManager.Get(colony)) changed |= SplitFamily(run, entries, "habitat", "habitatfall", canAdd);
            if (!changed) return null;
            WeightedSelection<SceneDef> replacement = new WeightedSelection<SceneDef>(8);
            foreach (KeyValuePair<SceneDef, float> entry in entries) replacement.AddChoice(entry.Key, entry.Value);
            return replacement;
        }
        /// <summary>
        /// Sums every entry matching either scene, duplicates included, then replaces them with one
        /// entry per scene at half the total, appended at the end. For example, weights 1 and 0.4
        /// give 0.7 each. A lone variant with weight 1 gives 0.5 to it and 0.5 to its partner.
        /// </summary>
        private static bool SplitFamily(Run run, List<KeyValuePair<SceneDef, float>> entries, string dayName, string nightName, Func<SceneDef, bool> canAdd) {
            SceneDef day = SceneCatalog.FindSceneDef(dayName), night = SceneCatalog.FindSceneDef(nightName); float weight = 0f; bool found = false;
            // Both scenes must exist in the catalog, be pickable by the run and pass the filter;
            // otherwise the entries are left untouched.
            if (!day || !night || !run.CanPickStage(day) || !run.CanPickStage(night) || (canAdd != null && (!canAdd(day) || !canAdd(night)))) return false;
            foreach (KeyValuePair<SceneDef, float> entry in entries) if (entry.Key == day || entry.Key == night) { weight += entry.Value; found = true; }
            if (!found || weight <= 0f) return false;
            // Removal comes after summing, so duplicate entries collapse into a single pair.
            entries.RemoveAll(entry => entry.Key == day || entry.Key == night);
            entries.Add(new KeyValuePair<SceneDef, float>(day, weight * .5f));
            entries.Add(new KeyValuePair<SceneDef, float>(night, weight * .5f));
            return true;
        }
        /// <summary>
        /// Returning false skips the original method, so a scene in an enabled pair is kept instead
        /// of being swapped for its looped counterpart.
        /// </summary>
        private static bool BeforeLoopReplacement(SceneDef __0, ref SceneDef __result) {
            if (!Mixed(__0)) return true;
            __result = __0; return false;
        }
        /// <summary>
        /// Forces the result to true only for scenes in an enabled pair; other scenes keep the
        /// original answer.
        /// </summary>
        private static void AfterBazaarUnlockCheck(SceneDef __0, ref bool __result) { if (Mixed(__0)) __result = true; }
    }
}
