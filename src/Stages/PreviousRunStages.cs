/*
 * Steers stage selection away from stage families the host has already visited. It uses Harmony
 * patches on run start, next-stage picking and Bazaar seer setup, plus a stage-start handler that
 * records visits. Each patch and the handler first calls BeginRun, which loads the saved history
 * once per process and rebuilds the family map once per run. Visits go into a per-run set, a
 * per-session set and a file-backed set, and the History Scope setting picks which set the filters
 * consult. Every hook returns early unless NetworkServer is active, so only the host records and
 * filters.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages
{
    using Config;

    internal static class PreviousRunStages
    {
        private const string Section = "Stages - Previous Run";
        private enum HistoryScope
        {
            PlaySession,
            PreviousRun
        }

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> debug;
        private static ConfigEntry<HistoryScope> scope;
        /// <summary>
        /// Families from the most recent run, loaded from the history file on first use and
        /// overwritten with CurrentVisited after each new visit, so between runs it holds the last
        /// run's families.
        /// </summary>
        private static readonly HashSet<string> LastVisited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Roots of LastVisited taken at run start; the set consulted in PreviousRun scope,
        /// unchanged for the rest of the run.
        /// </summary>
        private static readonly HashSet<string> PreviousRunVisited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Families visited in the active run; cleared by BeginRun and used to detect a first
        /// visit.
        /// </summary>
        private static readonly HashSet<string> CurrentVisited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Never cleared, so it accumulates every family visited since the process started;
        /// consulted in PlaySession scope.
        /// </summary>
        private static readonly HashSet<string> SessionVisited = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Union-find parent map keyed by base scene name; a name that maps to itself is a family
        /// root.
        /// </summary>
        private static readonly Dictionary<string, string> Families = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Run that BeginRun last set up; compared by reference so repeat calls within one run do
        /// nothing.
        /// </summary>
        private static Run activeRun;
        /// <summary>
        /// Set before the read is attempted, so a failed read is not retried.
        /// </summary>
        private static bool loaded;
        private static string historyPath;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Avoid Previous Run Stages", true, "Avoid selecting visited stages while an unvisited eligible destination exists. Alternate layouts and day/night variants count as the same stage. History follows the host.");
            scope = ConfigManager.Bind(Section, "History Scope", HistoryScope.PlaySession, "PlaySession avoids stages visited since the host launched the game, including earlier in the current run. PreviousRun avoids stages from the last hosted run and remembers them after a restart.");
            debug = ConfigManager.BindBool("Debug - Stage History", "Log Stage History", true, "Log visited stage families, exclusions and fallback choices. Requires Use Debug Options.");

            // The history file sits beside the config file, e.g. X.cfg gives X.StageHistory.txt in
            // the same folder.
            string configFile = ConfigManager.File.ConfigFilePath;
            string directory = Path.GetDirectoryName(configFile);
            string name = Path.GetFileNameWithoutExtension(configFile);
            historyPath = Path.Combine(directory, name + ".StageHistory.txt");

            Harmony harmony = new Harmony("quameTia.sybeVia.Stages.PreviousRunStages");
            harmony.Patch(ReflectionTools.Method(typeof(Run), nameof(Run.Start), null, null), prefix: new HarmonyMethod(typeof(PreviousRunStages), nameof(BeforeRunStart)));
            HarmonyMethod pick = new HarmonyMethod(typeof(PreviousRunStages), nameof(BeforePickStage));
            // Last priority plus the after list place this prefix behind other prefixes on
            // PickNextStageScene, including any registered under the named Harmony id, so it sees
            // the pool as they leave it.
            pick.priority = Priority.Last;
            pick.after = new[] { "quameTia.sybeVia.Stages.FirstStageVariants" };
            harmony.Patch(ReflectionTools.Method(typeof(Run), "PickNextStageScene", new Type[] { typeof(WeightedSelection<SceneDef>) }, null), pick);
            harmony.Patch(ReflectionTools.Method(typeof(BazaarController), "SetUpSeerStations", null, null), postfix: new HarmonyMethod(typeof(PreviousRunStages), nameof(AfterSetUpSeers)));
            Stage.onStageStartGlobal += OnStageStart;
        }

        private static void Trace(string message)
        {
            if (ConfigManager.Get(debug)) Log.Info("Stage history: " + message);
        }

        private static void BeforeRunStart(Run __instance)
        {
            if (NetworkServer.active) BeginRun(__instance);
        }

        private static void BeginRun(Run run)
        {
            // Every hook calls this, so the reference check limits the setup below to once per
            // run.
            if (ReferenceEquals(activeRun, run)) return;
            if (!loaded)
            {
                loaded = true;
                try
                {
                    // Lines are trimmed and blank lines skipped; duplicate lines collapse in the
                    // set.
                    if (File.Exists(historyPath))
                        foreach (string line in File.ReadAllLines(historyPath))
                            if (!string.IsNullOrWhiteSpace(line)) LastVisited.Add(line.Trim());
                }
                catch (Exception ex) { Log.Warning("Could not read stage history: " + ex.Message); }
            }

            activeRun = run;
            CurrentVisited.Clear();
            Families.Clear();
            // Links each scene with its looped counterpart so both share one root.
            foreach (SceneDef scene in SceneCatalog.allSceneDefs)
                if (scene && scene.loopedSceneDef) Union(scene.baseSceneName, scene.loopedSceneDef.baseSceneName);
            // These pairs of base scene names are joined into single families as well.
            Union("blackbeach", "blackbeach2");
            Union("golemplains", "golemplains2");
            Union("lakes", "lakesnight");
            Union("village", "villagenight");
            PreviousRunVisited.Clear();
            // Re-rooted after the family map is rebuilt, so saved names map to this run's roots.
            foreach (string family in LastVisited) PreviousRunVisited.Add(Root(family));
            Trace(ConfigManager.Get(scope) + " history at run start: " + string.Join(", ", VisitedForSelection));
        }

        /// <summary>
        /// Finds a name's family root, registering an unknown name as its own root and compressing
        /// the path on the way back; null or empty names map to "" and are never stored.
        /// </summary>
        private static string Root(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            string parent;
            if (!Families.TryGetValue(name, out parent)) Families[name] = parent = name;
            if (parent != name) Families[name] = parent = Root(parent);
            return parent;
        }

        private static void Union(string a, string b)
        {
            // Joins two families by pointing the ordinally larger root at the smaller, so the root
            // does not depend on call order. Example: Union("lakes", "lakesnight") sets
            // Families["lakesnight"] = "lakes", and Root("lakesnight") then returns "lakes".
            a = Root(a); b = Root(b);
            if (a.Length == 0 || b.Length == 0 || a == b) return;
            if (string.CompareOrdinal(a, b) < 0) Families[b] = a; else Families[a] = b;
        }

        private static HashSet<string> VisitedForSelection
        {
            get { return ConfigManager.Get(scope) == HistoryScope.PlaySession ? SessionVisited : PreviousRunVisited; }
        }

        private static bool WasVisited(SceneDef scene)
        {
            // Only Stage-type scenes can count as visited; a null scene returns false.
            return scene && scene.sceneType == SceneType.Stage && VisitedForSelection.Contains(Root(scene.baseSceneName));
        }

        private static void OnStageStart(Stage stage)
        {
            if (!NetworkServer.active || !Run.instance) return;
            BeginRun(Run.instance);
            // Falls back to the catalog's most recent scene when the stage has no scene
            // definition.
            RecordVisit(stage && stage.sceneDef ? stage.sceneDef : SceneCatalog.mostRecentSceneDef);
        }

        private static void RecordVisit(SceneDef scene)
        {
            if (!scene || scene.sceneType != SceneType.Stage || string.IsNullOrEmpty(scene.baseSceneName)) return;
            string family = Root(scene.baseSceneName);
            // A family already recorded in this run stops here, so the file is rewritten only when
            // a new family appears.
            if (!CurrentVisited.Add(family)) return;
            SessionVisited.Add(family);

            // The saved set is replaced, not merged, so the file holds just the active run's
            // families so far.
            LastVisited.Clear();
            LastVisited.UnionWith(CurrentVisited);
            try
            {
                List<string> sorted = new List<string>(LastVisited);
                sorted.Sort(StringComparer.Ordinal);
                // The sorted list goes to a temporary file that then replaces, or the first time
                // becomes, the history file; any IO error is logged and the in-memory sets still
                // keep the visit.
                string temp = historyPath + ".tmp";
                File.WriteAllLines(temp, sorted);
                if (File.Exists(historyPath)) File.Replace(temp, historyPath, null);
                else File.Move(temp, historyPath);
            }
            catch (Exception ex) { Log.Warning("Could not save stage history: " + ex.Message); }
            Trace("visited " + scene.baseSceneName);
        }

        /// <summary>
        /// Resolved by reflection and invoked once per Bazaar candidate in AfterSetUpSeers.
        /// </summary>
        private static readonly MethodInfo BazaarUnlocked = ReflectionTools.Method(typeof(BazaarController), "IsUnlockedBeforeLooping", null, null);

        /// <summary>
        /// Harmony prefix: returning true lets the original method run on __0, which may have been
        /// swapped for a filtered pool; returning false skips it after nextStageScene has been set
        /// here.
        /// </summary>
        private static bool BeforePickStage(Run __instance, ref WeightedSelection<SceneDef> __0)
        {
            if (!NetworkServer.active || !__instance || __0 == null)
            {
                return true;
            }

            BeginRun(__instance);
            if (!ConfigManager.Get(enabled))
            {
                return true;
            }

            // In PlaySession scope the currently loaded scene is recorded first, so the stage
            // being left is already in the set when filtering.
            if (ConfigManager.Get(scope) == HistoryScope.PlaySession && __instance == Run.instance &&
                SceneInfo.instance && SceneInfo.instance.gameObject.scene == SceneManager.GetActiveScene())
            {
                RecordVisit(SceneInfo.instance.sceneDef);
            }

            if (VisitedForSelection.Count == 0)
            {
                return true;
            }

            // For a non-normal stage order, builds its own candidate list from every stage scene
            // using the checks below, and the incoming pool is left untouched.
            if (__instance.ruleBook.stageOrder != StageOrder.Normal)
            {
                List<SceneDef> all = new List<SceneDef>();
                foreach (SceneDef scene in SceneCatalog.allStageSceneDefs)
                {
                    if (__instance.nextStageScene && __instance.nextStageScene.baseSceneName == scene.baseSceneName) continue;
                    if (!(scene.hasAnyDestinations && scene.validForRandomSelection && __instance.CanPickStage(scene))) continue;
                    if (__instance.stageClearCount == 0 && Array.IndexOf(__instance.blacklistedScenesForFirstScene, scene) >= 0) continue;
                    all.Add(scene);
                }
                List<SceneDef> novel = all.FindAll(scene => !WasVisited(scene));
                // Overrides only when filtering removes some but not all candidates. Example: with
                // 10 candidates of which 3 are unvisited, one of the 3 is picked uniformly via
                // nextStageRng; with 0 or 10 unvisited the original method runs.
                if (novel.Count != 0 && novel.Count != all.Count)
                {
                    __instance.nextStageScene = novel[__instance.nextStageRng.RangeInt(0, novel.Count)];
                    Trace("filtered random-stage-order pool from " + all.Count + " to " + novel.Count);
                    return false;
                }
                return true;
            }

            bool hasUnseenDestination = false;
            bool hasVisitedDestination = false;
            // Only entries with a scene and positive weight decide whether filtering happens.
            for (int i = 0; i < __0.Count; i++)
            {
                WeightedSelection<SceneDef>.ChoiceInfo choice = __0.GetChoice(i);
                if (!choice.value || choice.weight <= 0f) continue;
                if (WasVisited(choice.value)) hasVisitedDestination = true;
                else hasUnseenDestination = true;
            }
            if (!hasVisitedDestination) return true;
            if (!hasUnseenDestination)
            {
                Trace("all positive-weight destinations visited; keeping the original pool.");
                return true;
            }

            // Copies every entry not marked visited, with its original weight. Example: A
            // (visited, 1), B (1), C (2) becomes B and C, chosen 1/3 and 2/3 of the time.
            WeightedSelection<SceneDef> filtered = new WeightedSelection<SceneDef>(8);
            for (int i = 0; i < __0.Count; i++)
            {
                WeightedSelection<SceneDef>.ChoiceInfo choice = __0.GetChoice(i);
                if (!WasVisited(choice.value)) filtered.AddChoice(choice.value, choice.weight);
            }
            __0 = filtered;
            Trace("removed previously visited destinations from stage selection.");
            return true;
        }

        /// <summary>
        /// Harmony postfix: repoints seer stations whose target is a visited family to an unvisited
        /// scene.
        /// </summary>
        private static void AfterSetUpSeers(BazaarController __instance)
        {
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled)) return;
            BeginRun(Run.instance);
            if (VisitedForSelection.Count == 0 || __instance.seerStations == null) return;

            // Unvisited targets already shown are reserved, so replacements prefer different
            // scenes.
            HashSet<SceneDef> used = new HashSet<SceneDef>();
            foreach (SeerStationController station in __instance.seerStations)
            {
                if (!station) continue;
                SceneDef origin = SceneCatalog.GetSceneDef((SceneIndex)station.ReturnTargetSceneDefIndex());
                if (origin && !WasVisited(origin)) used.Add(origin);
            }

            foreach (SeerStationController station in __instance.seerStations)
            {
                if (!station) continue;
                SceneDef oldOrigin = SceneCatalog.GetSceneDef((SceneIndex)station.ReturnTargetSceneDefIndex());
                if (!WasVisited(oldOrigin)) continue;
                List<SceneDef> valid = new List<SceneDef>();
                // Candidates must share the old target's stage order, pass CanPickStage and the
                // Bazaar unlock check, and must not be visited, intermission or filtered out of
                // the Bazaar.
                foreach (SceneDef candidate in SceneCatalog.allSceneDefs)
                {
                    if (!candidate || candidate.filterOutOfBazaar || candidate.sceneType == SceneType.Intermission ||
                        candidate.stageOrder != oldOrigin.stageOrder || !Run.instance.CanPickStage(candidate) ||
                        WasVisited(candidate)) continue;
                    if (!(bool)BazaarUnlocked.Invoke(__instance, new object[] { candidate })) continue;
                    valid.Add(candidate);
                }
                // When nothing qualifies, the station keeps its visited target.
                if (valid.Count == 0) continue;
                List<SceneDef> novel = valid.FindAll(scene => !used.Contains(scene));
                // Prefers unused scenes but allows a duplicate when only used ones remain.
                if (novel.Count > 0) valid = novel;
                // The draw comes from the run's nextStageRng, so each replacement advances that
                // generator.
                SceneDef target = valid[Run.instance.nextStageRng.RangeInt(0, valid.Count)];
                station.SetTargetScene(target);
                used.Add(target);
                Trace("Bazaar preview changed from " + oldOrigin.baseSceneName + " to " + target.baseSceneName);
            }
        }
    }
}
