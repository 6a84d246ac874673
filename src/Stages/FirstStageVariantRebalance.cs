/*
 * Raises the minimum stage-completion count of chosen director cards on lakesnight and
 * villagenight, keeping those cards out of early pools, and changes first-stage villagenight
 * interactable credits. BeginStagePool and EndStagePool wrap card rebuilding and interactable
 * selection in a depth counter. While that counter is above zero, BeforeCardAvailable swaps in the
 * stored minimum and AfterCardAvailable restores the card's own value. IsAvailable calls outside
 * these wrappers see unchanged cards. No card or credit is changed while Active is false,
 * including whenever the plugin keyed in ExternalOwnsVariants is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using BepInEx.Bootstrap;

namespace Tweaks.Stages
{
    // Shrine summons call DirectorCard.IsAvailable without entering the stage pool scope below,
    // so their normal configurable card requirements remain intact.
    internal static class FirstStageVariantRebalance
    {
        private static ConfigEntry<bool> enabled;
        /// <summary>
        /// Rules keyed by the exact DirectorCard objects from the loaded assets.
        /// </summary>
        private static readonly Dictionary<DirectorCard, int> stageRequirements = new Dictionary<DirectorCard, int>();
        /// <summary>
        /// Fallback rules keyed by scene name and spawn card. They match DirectorCard objects that
        /// are not the asset instances but carry the same spawn card on the same scene.
        /// </summary>
        private static readonly Dictionary<(string Scene, SpawnCard Card), int> copiedCardRequirements =
            new Dictionary<(string Scene, SpawnCard Card), int>();
        /// <summary>
        /// Marks each ClassicStageInfo whose credits were already changed, without keeping it alive
        /// once nothing else references it.
        /// </summary>
        private static readonly ConditionalWeakTable<ClassicStageInfo, CreditMarker> creditChanges =
            new ConditionalWeakTable<ClassicStageInfo, CreditMarker>();
        /// <summary>
        /// Nesting depth of the wrapped pool-building calls on this thread; zero means IsAvailable
        /// was called from anywhere else.
        /// </summary>
        [ThreadStatic] private static int stagePoolDepth;
        /// <summary>
        /// Set on the first attempt, so the assets load at most once even if that attempt fails.
        /// </summary>
        private static bool rulesAttempted;

        private sealed class AvailabilityScope { internal int OriginalMinimum; }
        private sealed class CreditMarker { }

        internal static bool ExternalOwnsVariants => Chainloader.PluginInfos.ContainsKey("Wolfo.LoopVariantConfig");
        private static bool Active => !ExternalOwnsVariants && ConfigManager.Get(enabled) && NetworkServer.active && Run.instance && IsTargetScene();
        private static bool IsTargetScene()
        {
            SceneDef current = SceneInfo.instance ? SceneInfo.instance.sceneDef : null;
            return current && (current.baseSceneName == "lakesnight" || current.baseSceneName == "villagenight");
        }

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Stages - Stage 1 - Variant Availability", "Rebalance Loop Variants For Stage One",
                true, "Match the supplied LoopVariantConfig DLL's spawn-card stage-completion requirements on Viscous Falls " +
                "and Disturbed Impact. These are minimum stage counts, not a blanket loop-only ban. Shrine summons are unaffected. " +
                "First-stage Disturbed Impact gets 280 player-scaled interactable credits minus 10 flat. Automatically yields to Wolfo's LoopVariantConfig when loaded.");
            Harmony harmony = new Harmony("quameTia.sybeVia.Stages.FirstStageVariantRebalance");
            harmony.Patch(AccessTools.Method(typeof(ClassicStageInfo), nameof(ClassicStageInfo.RebuildCards)),
                prefix: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(BeginStagePool)),
                finalizer: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(EndStagePool)));
            harmony.Patch(AccessTools.Method(typeof(SceneDirector), "GenerateInteractableCardSelection"),
                prefix: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(BeginStagePool)),
                finalizer: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(EndStagePool)));
            harmony.Patch(AccessTools.Method(typeof(DirectorCard), nameof(DirectorCard.IsAvailable)),
                prefix: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(BeforeCardAvailable)),
                finalizer: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(AfterCardAvailable)));
            harmony.Patch(AccessTools.Method(typeof(SceneDirector), "Start"),
                prefix: new HarmonyMethod(typeof(FirstStageVariantRebalance), nameof(BeforeDirectorStart)));
        }

        /// <summary>
        /// Saves the depth the caller entered with and increments only when Active, so no scope
        /// opens while inactive.
        /// </summary>
        private static void BeginStagePool(out int __state)
        {
            __state = stagePoolDepth;
            if (!Active) return;
            LoadStageRequirements();
            stagePoolDepth++;
        }

        /// <summary>
        /// Restoring the saved depth instead of decrementing keeps the counter correct when the
        /// original throws, since a finalizer always runs. Returning the exception unchanged lets
        /// Harmony rethrow it.
        /// </summary>
        private static Exception EndStagePool(int __state, Exception __exception)
        {
            stagePoolDepth = __state;
            return __exception;
        }

        /// <summary>
        /// Builds all rules in a local dictionary first. AddRule throws if an expected card is
        /// missing, and the catch then empties both tables, so the rules apply all together or not
        /// at all. Example: AddRule(rules, monsters, 1, 3, 4) makes the fourth card of the second
        /// monster category need 4 completed stages.
        /// </summary>
        private static void LoadStageRequirements()
        {
            if (rulesAttempted) return;
            rulesAttempted = true;
            try
            {
                var rules = new Dictionary<DirectorCard, int>();
                // WaitForCompletion blocks until each selection has loaded.
                DirectorCardCategorySelection monsters = Addressables.LoadAssetAsync<DirectorCardCategorySelection>("RoR2/DLC2/lakesnight/dccsLakesnightMonsters.asset").WaitForCompletion();
                AddRule(rules, monsters, 0, 2, 2); AddRule(rules, monsters, 0, 4, 2); AddRule(rules, monsters, 0, 5, 2);
                AddRule(rules, monsters, 1, 2, 2); AddRule(rules, monsters, 1, 3, 4);
                DirectorCardCategorySelection interactables = Addressables.LoadAssetAsync<DirectorCardCategorySelection>("RoR2/DLC2/lakesnight/dccsLakesnightInteractables_DLC1.asset").WaitForCompletion();
                AddRule(rules, interactables, 0, 0, 1);
                DirectorCardCategorySelection villageMonsters = Addressables.LoadAssetAsync<DirectorCardCategorySelection>("RoR2/DLC2/villagenight/dccsVillageNightMonsters_Additional.asset").WaitForCompletion();
                AddRule(rules, villageMonsters, 0, 1, 1);
                foreach (KeyValuePair<DirectorCard, int> rule in rules) stageRequirements.Add(rule.Key, rule.Value);
                foreach (KeyValuePair<DirectorCard, int> rule in rules)
                {
                    // Only the one village card is keyed under villagenight in the fallback table;
                    // every other rule comes from lakesnight assets.
                    bool villageCard = villageMonsters.categories[0].cards[1] == rule.Key;
                    copiedCardRequirements[(villageCard ? "villagenight" : "lakesnight", rule.Key.GetSpawnCard())] = rule.Value;
                }
            }
            catch (Exception error)
            {
                stageRequirements.Clear(); copiedCardRequirements.Clear();
                RaldaLio.Log.Warning("First-stage variant spawn requirements could not load: " + error);
            }
        }

        private static void AddRule(Dictionary<DirectorCard, int> rules, DirectorCardCategorySelection selection, int category, int card, int minimum)
        {
            // Out-of-range indices and a null card raise the same error, which
            // LoadStageRequirements catches.
            if (!selection || category >= selection.categories.Length || card >= selection.categories[category].cards.Length || selection.categories[category].cards[card] == null)
                throw new InvalidOperationException("LoopVariantConfig-compatible spawn-card layout was not found.");
            rules[selection.categories[category].cards[card]] = minimum;
        }

        private static void BeforeCardAvailable(DirectorCard __instance, out AvailabilityScope __state)
        {
            __state = null;
            // Outside a pool scope, or for a card with no rule, the card is left alone and __state
            // stays null. The scene lookup relies on Active having already confirmed that
            // SceneInfo and its sceneDef exist.
            if (stagePoolDepth == 0 || !Active ||
                (!stageRequirements.TryGetValue(__instance, out int minimumCompletions) &&
                 !copiedCardRequirements.TryGetValue((SceneInfo.instance.sceneDef.baseSceneName, __instance.GetSpawnCard()), out minimumCompletions))) return;
            __state = new AvailabilityScope { OriginalMinimum = __instance.minimumStageCompletions };
            // The raised minimum lasts for this one IsAvailable call only; AfterCardAvailable puts
            // the original value back even if the call throws.
            __instance.minimumStageCompletions = minimumCompletions;
        }

        private static Exception AfterCardAvailable(DirectorCard __instance, AvailabilityScope __state, Exception __exception)
        {
            if (__state != null) __instance.minimumStageCompletions = __state.OriginalMinimum;
            return __exception;
        }

        private static void BeforeDirectorStart()
        {
            // Applies only to villagenight while no stage has been cleared.
            if (!Active || Run.instance.stageClearCount != 0 || SceneInfo.instance.sceneDef.baseSceneName != "villagenight") return;
            ClassicStageInfo stage = ClassicStageInfo.instance;
            // The marker stops the -10 entry from being appended twice to the same stage info if
            // Start runs again.
            if (!stage || creditChanges.TryGetValue(stage, out _)) return;
            // The base credits become 280, and a -10 bonus entry tied to the run's own object is
            // appended after any existing entries.
            stage.sceneDirectorInteractibleCredits = 280;
            ClassicStageInfo.BonusInteractibleCreditObject[] existing = stage.bonusInteractibleCreditObjects ?? Array.Empty<ClassicStageInfo.BonusInteractibleCreditObject>();
            stage.bonusInteractibleCreditObjects = existing.Concat(new[]{new ClassicStageInfo.BonusInteractibleCreditObject{points=-10, objectThatGrantsPointsIfEnabled=Run.instance.gameObject}}).ToArray();
            creditChanges.Add(stage, new CreditMarker());
        }
    }
}
