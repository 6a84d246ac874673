/*
 * Reshapes the pressure-plate gate puzzle on the "goolake" scene from config: how many plates
 * appear, how many presses open the gate, and whether a released plate pops back up. A prefix on
 * SceneObjectToggleGroup.Awake sets the plate group's enabled count before Awake runs.
 * ConfigureScene then finds the Counter objects that the plates' OnSwitchDown events call "Add" on
 * and rewrites their threshold. On the server it runs once after population; on pure clients a
 * quarter-second poll calls it until it succeeds. A prefix on PressurePlateController.SetSwitch
 * blocks releases. Scene handles in Completed and MissingCounterReported limit setup and the
 * warning to once per loaded scene, and are dropped on unload.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.EntityLogic;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages.Stage2
{
    internal static class AbandonedAqueduct
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> stayPressed;
        private static ConfigEntry<int> buttonCount;
        private static ConfigEntry<int> requiredCount;
        /// <summary>
        /// Scenes that have already logged the missing-counter warning, so the repeated client
        /// polling does not log it again.
        /// </summary>
        private static readonly HashSet<int> MissingCounterReported = new HashSet<int>();
        /// <summary>
        /// Scenes already configured; ConfigureScene returns at once for these.
        /// </summary>
        private static readonly HashSet<int> Completed = new HashSet<int>();
        /// <summary>
        /// The private switchDown field, read by BeforeSetSwitch; a null lookup there is treated as
        /// "not down".
        /// </summary>
        private static readonly FieldInfo SwitchDown = ReflectionTools.Field(typeof(PressurePlateController), "switchDown");
        /// <summary>
        /// Unscaled time before which UpdateClientCounters skips its scan.
        /// </summary>
        private static float nextClientCheck;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Stages - Stage 2 - Abandoned Aqueduct - Buttons", "Enabled", true, "Enable the configured Ancient Gate button puzzle.");
            // Through the OrphanedEntries property, removes a leftover "Apply Chance (%)" entry
            // from the section's file and saves only if an entry was actually removed; if the
            // property is not found, nothing happens.
            if (ReflectionTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(ConfigManager.SettingsFile("Stages - Stage 2 - Abandoned Aqueduct - Buttons"), null) is System.Collections.Generic.IDictionary<ConfigDefinition, string> orphaned && orphaned.Remove(new ConfigDefinition("Stages - Stage 2 - Abandoned Aqueduct - Buttons", "Apply Chance (%)"))) ConfigManager.SettingsFile("Stages - Stage 2 - Abandoned Aqueduct - Buttons").Save();
            buttonCount = ConfigManager.Bind("Stages - Stage 2 - Abandoned Aqueduct - Buttons", "Button Count", 4, new ConfigDescription("Number of buttons to spawn. Zero opens the gate without pressing any buttons.", new AcceptableValueRange<int>(0, 8)));
            // May exceed Button Count; ConfigureScene clamps it to the plates actually spawned.
            requiredCount = ConfigManager.Bind("Stages - Stage 2 - Abandoned Aqueduct - Buttons", "Buttons Required", 3, new ConfigDescription("Buttons needed to open the gate, up to the number spawned.", new AcceptableValueRange<int>(0, 8)));
            stayPressed = ConfigManager.BindBool("Stages - Stage 2 - Abandoned Aqueduct - Buttons", "Buttons Stay Pressed", true, "Pressed buttons stay down. Disable to require them to be held.");
            var harmony = new Harmony("quameTia.sybeVia.Stages.Aqueduct");
            harmony.Patch(ReflectionTools.Method(typeof(SceneObjectToggleGroup), "Awake"), prefix: new HarmonyMethod(typeof(AbandonedAqueduct), nameof(BeforeToggleAwake)));
            harmony.Patch(ReflectionTools.Method(typeof(PressurePlateController), "SetSwitch"), prefix: new HarmonyMethod(typeof(AbandonedAqueduct), nameof(BeforeSetSwitch)));
            SceneDirector.onPostPopulateSceneServer += AfterPopulate;
            RoR2Application.onFixedUpdate += UpdateClientCounters;
            // Dropping the handle lets a later load of the scene be configured again.
            SceneManager.sceneUnloaded += scene => { Completed.Remove(scene.handle); MissingCounterReported.Remove(scene.handle); };
        }

        /// <summary>
        /// True only during a run, in "goolake", with the feature enabled.
        /// </summary>
        private static bool Apply(Scene scene) { return Run.instance && scene.name == "goolake" && ConfigManager.Get(enabled); }
        /// <summary>
        /// Searches inactive children too, since plates not yet toggled on must still count.
        /// </summary>
        private static bool IsPlateObject(GameObject obj) { return obj && obj.GetComponentInChildren<PressurePlateController>(true); }

        /// <summary>
        /// Only groups whose every object holds a pressure plate count as the button group; empty
        /// or mixed groups are left alone. Setting min and max to the same value forces exactly
        /// that many on. The count is clamped to the group size: with Button Count 8 and 4 plates,
        /// 4 are enabled; with 0, none are.
        /// </summary>
        private static void BeforeToggleAwake(SceneObjectToggleGroup __instance)
        {
            if (!Apply(__instance.gameObject.scene) || __instance.toggleGroups == null) return;
            for (int i = 0; i < __instance.toggleGroups.Length; i++)
            {
                var toggles = __instance.toggleGroups[i];
                if (toggles.objects == null || toggles.objects.Length == 0) continue;
                bool allPlates = true;
                foreach (var obj in toggles.objects) if (!IsPlateObject(obj)) { allPlates = false; break; }
                if (!allPlates) continue;
                int spawn = Mathf.Clamp(ConfigManager.Get(buttonCount), 0, toggles.objects.Length);
                toggles.minEnabled = toggles.maxEnabled = spawn;
                __instance.toggleGroups[i] = toggles;
            }
        }

        /// <summary>
        /// Reads only persistent (inspector-wired) listeners on OnSwitchDown, and keeps a target
        /// only when it is a live Counter and the method is "Add". The set merges a counter shared
        /// by several plates.
        /// </summary>
        private static void AddCounters(PressurePlateController plate, HashSet<Counter> counters)
        {
            if (plate.OnSwitchDown == null) return;
            for (int i = 0; i < plate.OnSwitchDown.GetPersistentEventCount(); i++)
                if (plate.OnSwitchDown.GetPersistentTarget(i) is Counter counter && counter && plate.OnSwitchDown.GetPersistentMethodName(i) == "Add") counters.Add(counter);
        }
        /// <summary>
        /// Server path: runs right after population and does not wait for plates to activate.
        /// </summary>
        private static void AfterPopulate(SceneDirector director) { ConfigureScene(director.gameObject.scene, false); }
        private static void UpdateClientCounters()
        {
            // Skips hosts, non-clients and time outside a run, and runs at most every 0.25 s of
            // unscaled time.
            if (NetworkServer.active || !NetworkClient.active || !Run.instance || Time.unscaledTime < nextClientCheck) return;
            nextClientCheck = Time.unscaledTime + 0.25f;
            foreach (var controller in UnityEngine.Object.FindObjectsOfType<PressurePlateController>(true))
                if (controller.gameObject.scene.name == "goolake") { ConfigureScene(controller.gameObject.scene, true); break; }
        }

        /// <summary>
        /// Counts only plates active in the hierarchy as spawned. If no counter is found, it warns
        /// once and returns without marking the scene Completed, so later calls retry.
        /// </summary>
        private static void ConfigureScene(Scene scene, bool waitForActivation)
        {
            if (!Apply(scene) || Completed.Contains(scene.handle)) return;
            var counters = new HashSet<Counter>();
            var plates = new List<PressurePlateController>();
            foreach (var plate in UnityEngine.Object.FindObjectsOfType<PressurePlateController>(true)) if (plate.gameObject.scene == scene) { AddCounters(plate, counters); plates.Add(plate); }
            if (counters.Count == 0) { if (MissingCounterReported.Add(scene.handle)) Log.Warning("Aqueduct buttons: could not find the pressure plates' gate counter; leaving the gate logic alone."); return; }
            int spawned = 0;
            foreach (var plate in plates) if (plate.gameObject.activeInHierarchy) spawned++;
            // Clients wait until the toggle group has enabled the expected number: with Button
            // Count 4 and 6 plates, nothing happens until 4 are active.
            if (waitForActivation && spawned != Mathf.Clamp(ConfigManager.Get(buttonCount), 0, plates.Count)) return;
            Completed.Add(scene.handle);
            // Clamped to the spawned count: Buttons Required 3 with 2 spawned gives 2.
            int required = Mathf.Clamp(ConfigManager.Get(requiredCount), 0, spawned);
            // With no presses required, each counter also gets Add(0) so the gate can open without
            // any press.
            foreach (var counter in counters) { counter.threshold = required; if (required == 0) counter.Add(0); }
            Log.Info("Aqueduct buttons: " + spawned + " spawned, " + required + " required, stay pressed=" + ConfigManager.Get(stayPressed));
        }

        /// <summary>
        /// Harmony skips SetSwitch when this returns false. Presses (__0 true) always go through. A
        /// release is blocked only when the feature and Stay Pressed are on, the plate is currently
        /// down, and it is in goolake during a run.
        /// </summary>
        private static bool BeforeSetSwitch(PressurePlateController __instance, bool __0)
        {
            if (__0 || !ConfigManager.Get(enabled) || !ConfigManager.Get(stayPressed) || !(SwitchDown?.GetValue(__instance) is bool down && down)) return true;
            return !Apply(__instance.gameObject.scene);
        }
    }
}
