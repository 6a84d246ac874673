/*
 * Logs, on the server, how the next stage is chosen. One frame after a run starts, it dumps every
 * catalogued stage and every scene collection referenced as a starting, normal or looped
 * destination pool, in raw and in eligible form. During the run, hooks on Run.PickNextStageScene
 * log the weighted choices just before the pick and the chosen scene after it. A postfix on
 * SceneCollection.AddToWeightedSelection logs each pool as it is built. Every listing goes through
 * DumpSelection, which merges duplicate scenes, sorts them, and prints each scene's and each stage
 * family's share of the pool.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;
using ReflectionTools = RaldaLio.ReflectionTools;

namespace Tweaks.DebugStuff {
    internal static class StageSelectionWeights {
        private const string Prefix = "[Stage Weights] ";
        /// <summary>
        /// Set while the run-start dump runs, because DumpCollection calls AddToWeightedSelection
        /// itself. Without the flag, AfterBuildCollection would log each of those pools a second
        /// time. The flag is cleared in a finally block.
        /// </summary>
        private static bool dumpingPools;
        private static ConfigEntry<bool> enabled;

        internal static void Init() {
            enabled = ConfigManager.BindBool("Debug - Stage Selection", "Log Stage Selection Weights",
                true, "Log every catalogued stage and all referenced normal/looped stage pools at run start, then log constructed pools, effective weighted choices and selected destinations throughout the run.", true);
            Run.onRunStartGlobal += OnRunStart;
            Harmony harmony = new Harmony("quameTia.sybeVia.Debug.StageSelectionWeights");
            // The prefix is ordered last and after the two named patch owners, so the selection it
            // logs already includes their changes. The postfix is also ordered last.
            harmony.Patch(
                ReflectionTools.Method(typeof(Run), "PickNextStageScene", new[] { typeof(WeightedSelection<SceneDef>) }),
                new HarmonyMethod(typeof(StageSelectionWeights), nameof(BeforePickStage)) {
                    priority = Priority.Last,
                    after = new[] { "quameTia.sybeVia.Stages.FirstStageVariants",
                                    "quameTia.sybeVia.Stages.PreviousRunStages" }
                },
                new HarmonyMethod(typeof(StageSelectionWeights), nameof(AfterPickStage)) { priority = Priority.Last });
            // The same ordering is used here, so a logged pool includes the named owner's
            // additions to the collection.
            harmony.Patch(
                ReflectionTools.Method(typeof(SceneCollection), "AddToWeightedSelection",
                    new[] { typeof(WeightedSelection<SceneDef>), typeof(Func<SceneDef, bool>) }),
                postfix: new HarmonyMethod(typeof(StageSelectionWeights), nameof(AfterBuildCollection)) {
                    priority = Priority.Last,
                    after = new[] { "quameTia.sybeVia.Stages.FirstStageVariants" }
                });
        }

        /// <summary>
        /// Requires NetworkServer.active, so only the server's stage selection is logged.
        /// </summary>
        private static bool Active { get => NetworkServer.active && ConfigManager.Get(enabled); }

        /// <summary>
        /// Formats with the invariant culture and up to six decimals, dropping trailing zeros:
        /// 12.5f gives "12.5" and 1f gives "1".
        /// </summary>
        private static string Number(float value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The dump is deferred by one frame through a coroutine started on the run object itself.
        /// </summary>
        private static void OnRunStart(Run run) {
            if (Active && run) run.StartCoroutine(LogPoolsNextFrame(run));
        }

        /// <summary>
        /// Groups referrers per collection, so a pool shared by many scenes is dumped once, with
        /// every source listed. Null collections are ignored.
        /// </summary>
        private static void AddCollection(Dictionary<SceneCollection, List<string>> collections, SceneCollection collection, string source) {
            if (!collection) return;
            if (!collections.TryGetValue(collection, out List<string> sources))
                collections.Add(collection, sources = new List<string>());
            sources.Add(source);
        }

        /// <summary>
        /// Legacy arrays carry no weights, so each non-null entry counts as weight 1 and repeated
        /// entries add up.
        /// </summary>
        private static void DumpLegacy(string label, SceneDef[] scenes, Run run) {
            if (scenes == null || scenes.Length == 0) return;
            WeightedSelection<SceneDef> selection = new WeightedSelection<SceneDef>();
            foreach (SceneDef scene in scenes) if (scene) selection.AddChoice(scene, 1f);
            DumpSelection(label, selection, run);
        }

        /// <summary>
        /// Gives two views of the pool. RAW copies the entry weights directly. ELIGIBLE is built by
        /// the game's own AddToWeightedSelection with run.CanPickStage as the predicate.
        /// </summary>
        private static void DumpCollection(Run run, string label, SceneCollection collection) {
            WeightedSelection<SceneDef> raw = new WeightedSelection<SceneDef>();
            foreach (SceneCollection.SceneEntry entry in collection.sceneEntries)
                if (entry.sceneDef) raw.AddChoice(entry.sceneDef, entry.weight);
            DumpSelection(label + " RAW (" + collection.name + "; before DLC filtering)", raw, run);

            WeightedSelection<SceneDef> eligible = new WeightedSelection<SceneDef>();
            collection.AddToWeightedSelection(eligible, run.CanPickStage);
            DumpSelection(label + " ELIGIBLE (DLC filtering and fallback scenes applied)", eligible, run);
        }

        /// <summary>
        /// __0 binds to the first argument by position. Any exception while reading is caught and
        /// logged as a warning, so it never propagates into the stage pick.
        /// </summary>
        private static void BeforePickStage(Run __instance, WeightedSelection<SceneDef> __0) {
            if (!Active || !__instance || __0 == null) return;
            try {
                RaldaLio.Log.Info("[Stage Weights] Effective selection: stageClearCount=" + __instance.stageClearCount +
                    ", stageOrder=" + __instance.ruleBook.stageOrder + ". Current scene=" +
                    (SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "none") +
                    ". Captured after this mod's variant mixing and previous-run exclusion.");
                if (__instance.ruleBook.stageOrder != StageOrder.Normal)
                    RaldaLio.Log.Info("[Stage Weights] Stage order is not Normal: vanilla may ignore these weighted choices. Their percentages are not the active selection probabilities in that mode.");
                DumpSelection("EFFECTIVE WEIGHTED CHOICES", __0, __instance);
            } catch (Exception error) { RaldaLio.Log.Warning("[Stage Weights] Effective selection could not be read: " + error.Message); }
        }

        /// <summary>
        /// Reads nextStageScene after the pick method has returned, and logs "none" when it is
        /// null.
        /// </summary>
        private static void AfterPickStage(Run __instance) {
            if (!Active || !__instance) return;
            SceneDef scene = __instance.nextStageScene;
            RaldaLio.Log.Info("[Stage Weights] SELECTED DESTINATION: " + (scene ? scene.cachedName + " | " + DisplayName(scene) + " | stageOrder=" + scene.stageOrder : "none") + " | stageClearCount=" + __instance.stageClearCount);
        }

        /// <summary>
        /// Skipped during the run-start dump and when there is no current run. A null predicate
        /// (__1) is noted in the label.
        /// </summary>
        private static void AfterBuildCollection(SceneCollection __instance, WeightedSelection<SceneDef> __0, Func<SceneDef, bool> __1) {
            if (!Active || dumpingPools || !Run.instance || __0 == null) return;
            try {
                DumpSelection("CONSTRUCTED POOL " + __instance.name + (__1 == null ? " (no eligibility predicate)" : " (eligibility predicate and fallback applied)") +
                    "; destination may include earlier additions; before previous-run exclusion", __0, Run.instance);
            } catch (Exception error) { RaldaLio.Log.Warning("[Stage Weights] Constructed pool could not be read: " + error.Message); }
        }

        /// <summary>
        /// Merges entries per scene with a linear search, summing their weights. Entries with a
        /// null value are skipped but still counted in "entries". For example, A:1, B:1, A:2 gives
        /// rows A=3 and B=1 with a total of 4. That is 3 entries and 2 distinct scenes, and the
        /// shares are 75% and 25%.
        /// </summary>
        private static void DumpSelection(string label, WeightedSelection<SceneDef> selection, Run run) {
            List<Row> rows = new List<Row>();
            float totalRaw = 0f;
            for (int i = 0; i < selection.Count; i++) {
                WeightedSelection<SceneDef>.ChoiceInfo choice = selection.GetChoice(i);
                if (!choice.value) continue;
                Row row = rows.Find(candidate => candidate.Scene == choice.value);
                if (row == null) { row = new Row { Scene = choice.value }; rows.Add(row); }
                row.Weight += choice.weight;
                totalRaw += choice.weight;
            }
            // Rows are sorted by cachedName with an ordinal comparison, so the output order does
            // not depend on culture.
            rows.Sort((a, b) => string.Compare(a.Scene.cachedName, b.Scene.cachedName, StringComparison.Ordinal));
            RaldaLio.Log.Info(Prefix + label + ": entries=" + selection.Count + ", distinct scenes=" + rows.Count + ", total weight=" + Number(totalRaw));
            foreach (Row row in rows) {
                SceneDef scene = row.Scene;
                // A zero total prints 0% instead of dividing by zero.
                float probability = totalRaw > 0f ? row.Weight / totalRaw * 100f : 0f;
                string dlc = scene.requiredExpansion ? scene.requiredExpansion.name : "Base game";
                RaldaLio.Log.Info(Prefix + scene.cachedName + " | " + DisplayName(scene) + " | weight=" + Number(row.Weight) +
                    " | stageOrder=" + scene.stageOrder + " | share of this pool=" + Number(probability) + "% | expansion=" + dlc +
                    " | CanPickStage=" + run.CanPickStage(scene));
            }
            // The SortedDictionary with an ordinal comparer prints families in name order. Each
            // family's weight is the sum of its member rows.
            var families = new SortedDictionary<string, float>(StringComparer.Ordinal);
            foreach (Row row in rows) {
                string family = Family(row.Scene);
                if (!families.ContainsKey(family)) families[family] = 0f;
                families[family] += row.Weight;
            }
            foreach (var family in families)
                RaldaLio.Log.Info(Prefix + "FAMILY " + family.Key + " | combined weight=" + Number(family.Value) +
                    " | share of this pool=" + Number(totalRaw > 0f ? family.Value / totalRaw * 100f : 0f) + "%");
        }

        /// <summary>
        /// Uses the localised name unless the token is empty, the lookup is empty, or it returns
        /// the token unchanged; in those cases it falls back to cachedName.
        /// </summary>
        private static string DisplayName(SceneDef scene) {
            string token = string.IsNullOrEmpty(scene.nameToken) ? null : Language.GetString(scene.nameToken);
            return string.IsNullOrEmpty(token) || token == scene.nameToken ? scene.cachedName : token;
        }

        /// <summary>
        /// Four scene pairs get fixed labels. Any other scene's family is the set connected to it
        /// through loopedSceneDef links in either direction. Passes over the catalog repeat until
        /// no member is added, because a link found late in the catalog can join scenes passed
        /// earlier. A family with more than one member is labelled with its ordinally smallest
        /// cachedName plus " (loop variants)"; otherwise the scene's display name is used.
        /// </summary>
        private static string Family(SceneDef scene) {
            switch (scene.baseSceneName) {
                case "blackbeach": case "blackbeach2": return "Distant Roost (both layouts)";
                case "golemplains": case "golemplains2": return "Titanic Plains (both layouts)";
                case "lakes": case "lakesnight": return "Verdant / Viscous Falls";
                case "village": case "villagenight": return "Shattered Abodes / Disturbed Impact";
            }
            HashSet<SceneDef> related = new HashSet<SceneDef> { scene };
            bool changed;
            do {
                changed = false;
                foreach (SceneDef candidate in SceneCatalog.allSceneDefs) {
                    if (!candidate || !candidate.loopedSceneDef) continue;
                    if (related.Contains(candidate) || related.Contains(candidate.loopedSceneDef)) {
                        // HashSet.Add returns true only for a new member, so another pass runs
                        // only while the set is still growing.
                        changed |= related.Add(candidate);
                        changed |= related.Add(candidate.loopedSceneDef);
                    }
                }
            } while (changed);
            string name = scene.cachedName;
            foreach (SceneDef candidate in related) if (string.CompareOrdinal(candidate.cachedName, name) < 0) name = candidate.cachedName;
            return related.Count > 1 ? name + " (loop variants)" : DisplayName(scene);
        }

        private sealed class Row { internal SceneDef Scene; internal float Weight; }

        /// <summary>
        /// Waits one frame, then stops if logging was turned off or this run is no longer the
        /// current one.
        /// </summary>
        private static IEnumerator LogPoolsNextFrame(Run run) {
            yield return null;
            if (!Active || !run || Run.instance != run) yield break;
            dumpingPools = true;
            try {
                RaldaLio.Log.Info("[Stage Weights] BEGIN ALL-STAGE POOL DUMP. RAW weights come directly from scene entries; ELIGIBLE pools include DLC fallback and collection patches, before previous-run exclusion.");
                var collections = new Dictionary<SceneCollection, List<string>>();
                AddCollection(collections, run.startingSceneGroup, "Run starting pool");
                foreach (SceneDef scene in SceneCatalog.allSceneDefs) {
                    if (!scene) continue;
                    AddCollection(collections, scene.destinationsGroup, scene.cachedName + " normal destinations");
                    AddCollection(collections, scene.loopedDestinationsGroup, scene.cachedName + " looped destinations");
                    // Catalog lines are written only for stage-type scenes, scenes with a positive
                    // stage order, or scenes with any destinations.
                    if (scene.sceneType == SceneType.Stage || scene.stageOrder > 0 || scene.hasAnyDestinations)
                        RaldaLio.Log.Info("[Stage Weights] CATALOG " + scene.cachedName + " | " + DisplayName(scene) +
                            " | stageOrder=" + scene.stageOrder + " | type=" + scene.sceneType + " | CanPickStage=" + run.CanPickStage(scene) +
                            " | normalPool=" + (scene.destinationsGroup ? scene.destinationsGroup.name : "none") +
                            " | loopedPool=" + (scene.loopedDestinationsGroup ? scene.loopedDestinationsGroup.name : "none") +
                            " | loopVariant=" + (scene.loopedSceneDef ? scene.loopedSceneDef.cachedName : "none"));
                    if (scene.destinations != null && scene.destinations.Length > 0)
                        DumpLegacy("LEGACY destinations from " + scene.cachedName + " (additional weight 1 per entry)", scene.destinations, run);
                }
                // Collections are dumped in name order, each inside its own try, so one failing
                // pool is logged as a warning and the rest are still dumped.
                List<SceneCollection> ordered = new List<SceneCollection>(collections.Keys);
                ordered.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.Ordinal));
                foreach (SceneCollection collection in ordered) {
                    try { DumpCollection(run, collection.name + " | referenced by: " + string.Join(", ", collections[collection]), collection); }
                    catch (Exception error) { RaldaLio.Log.Warning("[Stage Weights] Could not inspect " + collection.name + ": " + error.Message); }
                }
                // The legacy starting array is read by reflection only when there is no starting
                // group. If the field or value is missing, the result is null and DumpLegacy
                // returns without logging.
                if (!run.startingSceneGroup)
                    DumpLegacy("LEGACY run startingScenes (before DLC filtering)", ReflectionTools.Field(typeof(Run), "startingScenes")?.GetValue(run) as SceneDef[], run);
                RaldaLio.Log.Info("[Stage Weights] END ALL-STAGE POOL DUMP. A stage may belong to several pools; its percentage is specific to that pool. Forced portal destinations have no universal selection weight.");
            } finally { dumpingPools = false; }
        }
    }
}
