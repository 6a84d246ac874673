/*
 * Keeps both the day and night variants of two first-stage scene families, "lakes"/"lakesnight"
 * and "village"/"villagenight", available before and after looping, each with half of the pair's
 * combined weight. Harmony patches rework candidate pools in two places: a postfix rebuilds the
 * selection filled by SceneCollection.AddToWeightedSelection in place, and a prefix swaps the pool
 * passed to Run.PickNextStageScene. Both patches do nothing on clients. Two more patches keep a
 * mixed scene from being replaced by its looped variant and report the bazaar as unlocked for it.
 * Rebalance returns null whenever it changes nothing, and callers then keep the original pool.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using Config;
using UnityEngine.Networking;

namespace Tweaks.Stages;

internal static class FirstStageVariants
{
    /// <summary>
    /// Per-family toggles read through ConfigManager.Get on every check, so changes apply to the
    /// next selection.
    /// </summary>
    static ConfigEntry<bool> falls;
    static ConfigEntry<bool> abodes;

    internal static void Init()
    {
        falls = ConfigManager.BindBool("Stages - Stage 1 - Variant Availability", "Mix Verdant And Viscous Falls", true,
            "Allow both Falls variants before and after looping. Split their existing combined selection weight equally. Ignored while Dorvel's LoopVariantConfig is loaded.");
        abodes = ConfigManager.BindBool("Stages - Stage 1 - Variant Availability", "Mix Shattered Abodes And Disturbed Impact", true,
            "Allow both village variants before and after looping. Split their existing combined selection weight equally. Ignored while Dorvel's LoopVariantConfig is loaded.");

        Harmony harmony = new("quameTia.sybeVia.Stages.FirstStageVariants");
        harmony.Patch(
            AccessTools.Method(typeof(SceneCollection), nameof(SceneCollection.AddToWeightedSelection), [typeof(WeightedSelection<SceneDef>), typeof(Func<SceneDef, bool>)]),
            postfix: new(typeof(FirstStageVariants), nameof(AfterBuildCollection)));
        harmony.Patch(
            AccessTools.Method(typeof(Run), nameof(Run.PickNextStageScene), [typeof(WeightedSelection<SceneDef>)]),
            prefix: new(typeof(FirstStageVariants), nameof(BeforePickStage)));
        harmony.Patch(
            AccessTools.Method(typeof(SceneExitController), nameof(SceneExitController.GetLoopedStageOrDefault)),
            prefix: new(typeof(FirstStageVariants), nameof(BeforeLoopReplacement)));
        harmony.Patch(
            AccessTools.Method(typeof(BazaarController), nameof(BazaarController.IsUnlockedBeforeLooping)),
            postfix: new(typeof(FirstStageVariants), nameof(AfterBazaarUnlockCheck)));
    }

    /// <summary>
    /// True only for the four family base names whose toggle is on; a null or destroyed scene, or
    /// an active FirstStageVariantRebalance.ExternalOwnsVariants, gives false.
    /// </summary>
    static bool Mixed(SceneDef scene)
    {
        if (FirstStageVariantRebalance.ExternalOwnsVariants || !scene) return false;
        return scene.baseSceneName switch
        {
            "lakes" or "lakesnight" => ConfigManager.Get(falls),
            "village" or "villagenight" => ConfigManager.Get(abodes),
            _ => false
        };
    }

    /// <summary>
    /// Reassigning the ref argument makes the original method pick from the rebalanced copy.
    /// </summary>
    static void BeforePickStage(Run __instance, ref WeightedSelection<SceneDef> __0)
    {
        if (!NetworkServer.active || __0 == null) return;
        WeightedSelection<SceneDef> stage1 = Rebalance(__instance, __0, null);
        if (stage1 != null) __0 = stage1;
    }

    /// <summary>
    /// The caller keeps its own selection object, so the result is copied back into it; __1 is the
    /// collection's filter, passed on so a split never adds a scene it would reject.
    /// </summary>
    static void AfterBuildCollection(WeightedSelection<SceneDef> __0, Func<SceneDef, bool> __1)
    {
        if (!NetworkServer.active || !Run.instance || __0 == null) return;
        WeightedSelection<SceneDef> stage1 = Rebalance(Run.instance, __0, __1);
        if (stage1 == null) return;

        // Unaffected entries keep their order, and each split pair ends up at the end.
        __0.Clear();
        for (int i = 0; i < stage1.Count; i++)
        {
            WeightedSelection<SceneDef>.ChoiceInfo choice = stage1.GetChoice(i);
            __0.AddChoice(choice.value, choice.weight);
        }
    }

    /// <summary>
    /// Works on a copy of the choices. Any non-null choice whose stageOrder is not 1 aborts, so
    /// only pure first-stage pools are touched; null values are copied through unchanged, and a
    /// pool with no non-null value also returns null.
    /// </summary>
    static WeightedSelection<SceneDef> Rebalance(Run run, WeightedSelection<SceneDef> choices, Func<SceneDef, bool> canAdd)
    {
        if (FirstStageVariantRebalance.ExternalOwnsVariants || !run) return null;

        List<KeyValuePair<SceneDef, float>> entries = [];
        bool foundFirstStage = false;
        for (int i = 0; i < choices.Count; i++)
        {
            WeightedSelection<SceneDef>.ChoiceInfo choice = choices.GetChoice(i);
            if (choice.value)
            {
                if (choice.value.stageOrder != 1) return null;
                foundFirstStage = true;
            }
            entries.Add(new(choice.value, choice.weight));
        }
        if (!foundFirstStage) return null;

        bool changed = false;
        if (ConfigManager.Get(falls))
            changed |= SplitFamily(run, entries, "lakes", "lakesnight", canAdd);
        if (ConfigManager.Get(abodes))
            changed |= SplitFamily(run, entries, "village", "villagenight", canAdd);
        if (!changed) return null;

        WeightedSelection<SceneDef> result = new(8);
        foreach (var entry in entries)
            result.AddChoice(entry.Key, entry.Value);
        return result;
    }

    /// <summary>
    /// Both scene defs must exist, be pickable by the run and pass canAdd. Otherwise the pool is
    /// left alone. For example, "lakes" at weight 2 with "lakesnight" absent sums to 2, then
    /// becomes "lakes" 1 and "lakesnight" 1.
    /// </summary>
    static bool SplitFamily(Run run, List<KeyValuePair<SceneDef, float>> entries, string dayName, string nightName, Func<SceneDef, bool> canAdd)
    {
        SceneDef day = SceneCatalog.FindSceneDef(dayName);
        SceneDef night = SceneCatalog.FindSceneDef(nightName);
        if (!day || !night || !run.CanPickStage(day) || !run.CanPickStage(night)) return false;
        if (canAdd != null && (!canAdd(day) || !canAdd(night))) return false;

        float total = 0f;
        bool hasExisting = false;
        foreach (var entry in entries)
        {
            if (entry.Key != day && entry.Key != night) continue;
            total += entry.Value;
            hasExisting = true;
        }
        // A family with no entry in the pool is never added, and a zero total would only give zero
        // weights.
        if (!hasExisting || total <= 0f) return false;

        // Duplicate entries for either scene were summed above and collapse here to one entry
        // each.
        entries.RemoveAll(entry => entry.Key == day || entry.Key == night);
        entries.Add(new(day, total * 0.5f));
        entries.Add(new(night, total * 0.5f));
        return true;
    }

    /// <summary>
    /// Returning false skips the original, so the scene passed in is returned unchanged.
    /// </summary>
    static bool BeforeLoopReplacement(SceneDef __0, ref SceneDef __result)
    {
        if (!Mixed(__0)) return true;
        __result = __0;
        return false;
    }

    static void AfterBazaarUnlockCheck(SceneDef __0, ref bool __result)
    {
        if (Mixed(__0)) __result = true;
    }
}
