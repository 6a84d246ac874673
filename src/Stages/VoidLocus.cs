/*
 * Reworks the Void Locus stage on the server. When the mission starts, it picks how many signal
 * batteries to spawn, between the required and maximum settings, and records the holdouts spawned
 * during that Start call. It then replaces the native completion so the Deep Void Portal opens
 * once the required number have charged. A Mission component on the mission controller holds the
 * shared per-stage state, and a Signal component on each holdout reapplies radius, charge time and
 * player scaling on every update. Patches on the charging state start and stop per-signal enemy
 * credit scaling, and after completion enemy spawns are blocked except for signals still charging.
 * Exits that carry a ReturnPortal marker are sent to a normal stage of tier stageClearCount % 5 +
 * 1.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages
{
    using Config;

    /// <summary>
    /// Holds all patch targets and settings; every patch checks Ready or Apply first, so nothing
    /// changes outside the void stage or when the feature is off.
    /// </summary>
    internal static class VoidLocus
    {
        static ConfigEntry<bool> enabled, fullSpeed, stopEnemies, keepSignals, rewards, scaleSignalCredits;
        static ConfigEntry<int> required, maximum;
        static ConfigEntry<float> radius, duration, signalCreditIncrease, extraSignalScaling;
        /// <summary>
        /// The Mission whose controller Start call is running on this thread. AfterSpawn uses it to
        /// claim batteries spawned during that call; it stays null at all other times.
        /// </summary>
        [ThreadStatic] static Mission spawning;
        /// <summary>
        /// Identifies the run that cachedNormalDestination belongs to, so a destination remembered
        /// in an earlier run is never reused.
        /// </summary>
        static Run cachedRun;
        static SceneDef cachedNormalDestination;

        /// <summary>
        /// Binds every setting, then installs the patches; the patches read the bound entries, so
        /// binding must come first.
        /// </summary>
        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Stages - Void Locus", "Enabled", true, "Enable Void Locus changes.");
            radius = ConfigManager.Bind("Stages - Void Locus", "Signal Radius", 30f, new ConfigDescription("Radius of the signal holdout in metres.", new AcceptableValueRange<float>(1f, 1000f)));
            duration = ConfigManager.Bind("Stages - Void Locus", "Signal Charge Time", 60f, new ConfigDescription("Seconds required to fully charge a signal at full speed.", new AcceptableValueRange<float>(.1f, 3600f)));
            fullSpeed = ConfigManager.BindBool("Stages - Void Locus", "Full Speed With One Player", true, "Charge at full speed with at least one player inside the signal holdout. Vanilla: False.");
            required = Number("Stages - Void Locus", "Signals Required", 4, "Signals needed to open the Deep Void Portal. Also sets the minimum number spawned. Vanilla: 4.");
            // A maximum below the required count is not rejected here; the pick at mission start
            // raises it to the required count.
            maximum = Number("Stages - Void Locus", "Maximum Signals", 8, "Maximum number of signals to spawn. Cannot be lower than the number required. Vanilla: 4.");
            keepSignals = ConfigManager.BindBool("Stages - Void Locus", "Signals Remain Available", true, "Allow unfinished signals to be activated after the Deep Void Portal opens.");
            stopEnemies = ConfigManager.BindBool("Stages - Void Locus", "Stop Enemies After Signals", true, "Stop enemies spawning once the required signals are completed. Vanilla: True.");
            rewards = ConfigManager.BindBool("Stages - Void Locus", "Signal Rewards", true, "Each completed signal drops one Void Potential per player. Vanilla: False.");
            scaleSignalCredits = ConfigManager.BindBool("Stages - Void Locus", "Scale Signal Enemy Credits", true, "Increase enemy spawning credits for each subsequent Deep Void Signal. Only affects that signal's encounter. Vanilla: False.");
            signalCreditIncrease = ConfigManager.Bind("Stages - Void Locus", "Enemy Credit Increase Per Signal (%)", 25f, new ConfigDescription("Additional percentage of the first signal's credit budget per subsequent signal. Vanilla: 0.", new AcceptableValueRange<float>(0f, 1000f)));
            extraSignalScaling = ConfigManager.Bind("Stages - Void Locus", "Extra Signal Credit Increase Multiplier", 2f, new ConfigDescription("Multiply the per-signal increase for each signal beyond the required count. 2 doubles the increase; 1 keeps the normal increase.", new AcceptableValueRange<float>(1f, 100f)));
            VoidLocusRewards.Bind("Stages - Void Locus");
            VoidLocusShop.Bind();
            Harmony harmony = new Harmony("quameTia.sybeVia.Stages.VoidLocus");
            // The finalizer runs whether or not Start throws, so spawning is always restored to
            // its value from before the call.
            harmony.Patch(ReflectionTools.Method(typeof(VoidStageMissionController), "Start"), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeMissionStart)), postfix: new HarmonyMethod(typeof(VoidLocus), nameof(AfterMissionStart)), finalizer: new HarmonyMethod(typeof(VoidLocus), nameof(EndMissionStart)));
            harmony.Patch(ReflectionTools.Method(typeof(DirectorCore), nameof(DirectorCore.TrySpawnObject)), postfix: new HarmonyMethod(typeof(VoidLocus), nameof(AfterSpawn)));
            harmony.Patch(ReflectionTools.Method(typeof(EntityStates.DeepVoidPortalBattery.Charging), nameof(EntityStates.DeepVoidPortalBattery.Charging.OnEnter)), postfix: new HarmonyMethod(typeof(VoidLocus), nameof(AfterCharging)));
            harmony.Patch(ReflectionTools.Method(typeof(EntityStates.DeepVoidPortalBattery.Charging), nameof(EntityStates.DeepVoidPortalBattery.Charging.OnExit)), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeChargingEnds)));
            harmony.Patch(ReflectionTools.Method(typeof(EntityStates.DeepVoidPortalBattery.Charged), nameof(EntityStates.DeepVoidPortalBattery.Charged.OnEnter)), postfix: new HarmonyMethod(typeof(VoidLocus), nameof(AfterCharged)));
            // The prefix returns false when this mod owns the mission, which skips the native
            // battery-activated handling entirely.
            harmony.Patch(ReflectionTools.Method(typeof(VoidStageMissionController), "OnBatteryActivated"), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeNativeCompletion)));
            harmony.Patch(ReflectionTools.Method(typeof(HoldoutZoneController), "DoUpdate"), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeHoldoutUpdate)));
            harmony.Patch(ReflectionTools.Method(typeof(CombatDirector), "AttemptSpawnOnTarget"), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeEnemySpawn)));
            harmony.Patch(ReflectionTools.Method(typeof(Run), nameof(Run.PickNextStageScene)), postfix: new HarmonyMethod(typeof(VoidLocus), nameof(RememberNormalDestination)));
            harmony.Patch(ReflectionTools.Method(typeof(SceneExitController), nameof(SceneExitController.Begin)), prefix: new HarmonyMethod(typeof(VoidLocus), nameof(BeforeReturn)));
        }

        /// <summary>
        /// True only when the setting is on, a run exists and the DLC1 expansion is enabled for it.
        /// </summary>
        internal static bool Ready => ConfigManager.Get(enabled) && Run.instance && SpawnRequirements.ExpansionEnabled("DLC1");
        static bool Apply(GameObject obj) => Ready && obj && obj.scene.name == "voidstage";
        /// <summary>
        /// All integer settings are limited to 0..16.
        /// </summary>
        static ConfigEntry<int> Number(string section, string key, int value, string text) => ConfigManager.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<int>(0, 16)));
        /// <summary>
        /// Reads a non-public field by name, using the object's runtime type, and casts it to T; a
        /// wrong type throws InvalidCastException.
        /// </summary>
        static T Read<T>(object obj, string field) => (T)ReflectionTools.Field(obj.GetType(), field).GetValue(obj);

        /// <summary>
        /// __state keeps the previous spawning value so EndMissionStart can restore it even if this
        /// call replaces it.
        /// </summary>
        static void BeforeMissionStart(VoidStageMissionController __instance, out Mission __state)
        {
            __state = spawning;
            if (!NetworkServer.active || !Apply(__instance.gameObject)) return;
            Mission mission = __instance.gameObject.AddComponent<Mission>();
            mission.Owner = __instance;
            mission.Card = Read<InteractableSpawnCard>(__instance, "batterySpawnCard");
            mission.Needed = ConfigManager.Get(required);
            // RangeInt excludes its upper bound, so with required 4 and maximum 8 this is
            // RangeInt(4, 9), giving 4 to 8; with maximum 2 it becomes RangeInt(4, 5), always 4.
            int generated = Run.instance.stageRng.RangeInt(mission.Needed, Math.Max(mission.Needed, ConfigManager.Get(maximum)) + 1);
            // Overwriting batteryCount before the native Start runs makes Start spawn the chosen
            // number instead of its own.
            ReflectionTools.Field(typeof(VoidStageMissionController), "batteryCount").SetValue(__instance, generated);
            spawning = mission;
        }

        /// <summary>
        /// Runs after every director spawn; only objects built from the mission's battery card
        /// during Start are kept, and a zone is never listed twice.
        /// </summary>
        static void AfterSpawn(DirectorSpawnRequest __0, GameObject __result)
        {
            if (!spawning || !__result || __0.spawnCard != spawning.Card) return;
            HoldoutZoneController zone = __result.GetComponent<HoldoutZoneController>();
            if (zone && !spawning.Signals.Contains(zone)) spawning.Signals.Add(zone);
        }

        /// <summary>
        /// Placement can fail, so the target is capped by what actually spawned: required 4 with 3
        /// placed gives Needed 3. The networked spawned count is set to that target rather than the
        /// total spawned.
        /// </summary>
        static void AfterMissionStart(VoidStageMissionController __instance)
        {
            Mission mission = __instance.GetComponent<Mission>();
            if (!NetworkServer.active || !mission) return;
            mission.ActualSpawned = __instance.numBatteriesSpawned;
            mission.Needed = Math.Min(mission.Needed, mission.ActualSpawned);
            __instance.Network_numBatteriesSpawned = mission.Needed;
            // With nothing needed, the portal opens at once instead of waiting for a charge that
            // can never come.
            if (mission.Needed == 0) CompleteMission(mission);
        }

        /// <summary>
        /// Returning the exception unchanged keeps Start's failure visible while still restoring
        /// spawning.
        /// </summary>
        static Exception EndMissionStart(Exception __exception, Mission __state)
        {
            spawning = __state;
            return __exception;
        }

        /// <summary>
        /// Runs on every peer, so the holdout settings match everywhere; the encounter bookkeeping
        /// and credit scaling below are server only.
        /// </summary>
        static void AfterCharging(EntityStates.EntityState __instance, HoldoutZoneController ___holdoutZoneController)
        {
            HoldoutZoneController zone = ___holdoutZoneController;
            if (!zone || !Apply(zone.gameObject)) return;
            Signal marker = zone.GetComponent<Signal>();
            if (!marker) { marker = zone.gameObject.AddComponent<Signal>(); marker.Zone = zone; }
            marker.Configure();
            if (!NetworkServer.active) return;
            VoidStageMissionController controller = VoidStageMissionController.instance;
            Mission mission = controller ? controller.GetComponent<Mission>() : null;
            if (!mission) return;
            // The index is assigned the first time a zone starts charging, so the first signal
            // charged gets 0 and restarting a signal keeps its index.
            if (!mission.EncounterOrder.TryGetValue(zone, out int encounterIndex))
            {
                encounterIndex = mission.EncounterOrder.Count;
                mission.EncounterOrder.Add(zone, encounterIndex);
            }
            // Copied into a local so the lambda captures this value rather than the static config
            // field of the same name.
            int required = mission.Needed;
            // The lambda is passed rather than a fixed value, so each evaluation rechecks the
            // stage and the settings, falling back to 1 when scaling is off.
            foreach (CombatDirector director in zone.GetComponentsInChildren<CombatDirector>(true))
                HoldoutDirectorScaling.Begin(director, () => Apply(zone.gameObject) && ConfigManager.Get(scaleSignalCredits)
                    ? HoldoutDirectorScaling.Multiplier(encounterIndex, required, ConfigManager.Get(signalCreditIncrease), ConfigManager.Get(extraSignalScaling))
                    : 1f);
        }

        /// <summary>
        /// Ends the scaling started in AfterCharging for the same directors, before the charging
        /// state tears down.
        /// </summary>
        static void BeforeChargingEnds(EntityStates.EntityState __instance)
        {
            if (!NetworkServer.active) return;
            foreach (CombatDirector director in __instance.gameObject.GetComponentsInChildren<CombatDirector>(true))
                HoldoutDirectorScaling.End(director);
        }

        /// <summary>
        /// Reapplies the settings before every holdout update, so a changed setting takes effect on
        /// signals that are already charging.
        /// </summary>
        static void BeforeHoldoutUpdate(HoldoutZoneController __instance)
        {
            Signal marker = __instance.GetComponent<Signal>();
            if (marker) marker.Configure();
        }

        /// <summary>
        /// Lets the native handler run unless the stage is handled here and a Mission exists.
        /// </summary>
        static bool BeforeNativeCompletion(VoidStageMissionController __instance) => !Apply(__instance.gameObject) || !__instance.GetComponent<Mission>();

        static void AfterCharged(EntityStates.EntityState __instance)
        {
            if (!NetworkServer.active || !__instance.outer) return;
            HoldoutZoneController zone = __instance.outer.GetComponent<HoldoutZoneController>();
            VoidStageMissionController controller = VoidStageMissionController.instance;
            Mission mission = controller ? controller.GetComponent<Mission>() : null;
            // Finished.Add returns false for a zone that was already counted, so rewards and the
            // activated count happen once per signal.
            if (!mission || !zone || !Apply(zone.gameObject) || !mission.Finished.Add(zone)) return;
            controller.Network_numBatteriesActivated = mission.Finished.Count;
            if (ConfigManager.Get(rewards))
            {
                // A failed reward is only logged, so it cannot prevent the portal check below.
                try { VoidLocusRewards.Drop(zone.transform.position); }
                catch (Exception exception) { Log.Warning("Void Locus signal reward failed: " + exception.Message); }
            }
            if (!mission.Complete && mission.Finished.Count >= mission.Needed) CompleteMission(mission);
        }

        /// <summary>
        /// Safe to call repeatedly because of the Complete flag. Missing portal assets throw, while
        /// a failed spawn only logs and leaves Complete false so FixedUpdate can retry.
        /// </summary>
        static void CompleteMission(Mission mission)
        {
            if (mission.Complete) return;
            Transform root = Read<Transform>(mission.Owner, "portalRoot");
            InteractableSpawnCard card = Read<InteractableSpawnCard>(mission.Owner, "deepVoidPortalSpawnCard");
            if (!root || !card) throw new InvalidOperationException("Void Locus Deep Void Portal assets are unavailable.");
            // Places the portal at the controller's portalRoot using the controller's own rng.
            GameObject portal = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, new DirectorPlacementRule { placementMode = (DirectorPlacementRule.PlacementMode)6, spawnOnTarget = root }, Read<Xoroshiro128Plus>(mission.Owner, "rng")));
            if (!portal) { Log.Warning("Void Locus Deep Void Portal could not be spawned."); return; }
            DebugStuff.InteractablePlacementEditor.Register(portal, "Deep Void Portal", "Stages - Void Locus - Deep Void Portal", true);
            // Set only after the portal exists, so the chat message and objective appear once,
            // with a real portal.
            mission.Complete = true;
            string token = Read<string>(mission.Owner, "portalOpenChatToken");
            if (!string.IsNullOrEmpty(token)) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token });
            GenericObjectiveProvider provider = Read<GenericObjectiveProvider>(mission.Owner, "deepVoidPortalObjectiveProvider");
            if (provider) provider.enabled = true;
            // When signals may not stay available, every listed signal that has not finished stops
            // being usable.
            if (!ConfigManager.Get(keepSignals))
                foreach (HoldoutZoneController signal in mission.Signals)
                    if (signal && !mission.Finished.Contains(signal)) signal.GetComponent<PurchaseInteraction>()?.SetAvailable(false);
        }

        /// <summary>
        /// A director counts when it sits on a signal's transform or below it, that signal is
        /// unfinished, and the signal's first state machine is in the Charging state.
        /// </summary>
        static bool ActiveSignalDirector(Mission mission, CombatDirector director) => mission.Signals.Any(zone => zone &&
            (director.transform == zone.transform || director.transform.IsChildOf(zone.transform)) &&
            !mission.Finished.Contains(zone) && zone.GetComponent<EntityStateMachine>()?.state is EntityStates.DeepVoidPortalBattery.Charging);

        /// <summary>
        /// Once the portal has opened, setting __result to false and skipping the original makes
        /// every other spawn attempt on the stage report failure.
        /// </summary>
        static bool BeforeEnemySpawn(CombatDirector __instance, ref bool __result)
        {
            if (!NetworkServer.active || !Apply(__instance.gameObject) || !ConfigManager.Get(stopEnemies)) return true;
            VoidStageMissionController controller = VoidStageMissionController.instance;
            Mission mission = controller ? controller.GetComponent<Mission>() : null;
            if (!mission || !mission.Complete || ActiveSignalDirector(mission, __instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// A normal stage is a Stage scene with stage order 1 to 5 that the spawn requirements
        /// allow.
        /// </summary>
        static bool NormalScene(SceneDef scene) => scene && scene.sceneType == SceneType.Stage && scene.stageOrder is >= 1 and <= 5 && SpawnRequirements.SceneAllowed(scene);
        /// <summary>
        /// Keeps the latest normal pick for the current run; picks that are not normal leave the
        /// previous remembered stage in place.
        /// </summary>
        static void RememberNormalDestination(Run __instance)
        {
            if (!NetworkServer.active) return;
            if (cachedRun != __instance) { cachedRun = __instance; cachedNormalDestination = null; }
            if (NormalScene(__instance.nextStageScene)) cachedNormalDestination = __instance.nextStageScene;
        }

        /// <summary>
        /// Only exits marked with ReturnPortal are redirected. If no stage can be chosen, returning
        /// false skips Begin, so the exit does not proceed.
        /// </summary>
        static bool BeforeReturn(SceneExitController __instance)
        {
            if (!NetworkServer.active || !Apply(__instance.gameObject) || !__instance.GetComponent<ReturnPortal>()) return true;
            try { SetReturnDestination(__instance); return true; }
            catch (Exception exception) { Log.Warning("Void Locus return portal could not choose a stage: " + exception.Message); return false; }
        }

        static void SetReturnDestination(SceneExitController exit)
        {
            Run run = Run.instance;
            // Cycles through tiers 1 to 5: seven cleared stages give 7 % 5 + 1 = 3.
            int tier = run.stageClearCount % 5 + 1;
            bool randomStageOrder = run.ruleBook.stageOrder != StageOrder.Normal;
            SceneDef destination = ReferenceEquals(cachedRun, run) ? cachedNormalDestination : null;
            // The remembered stage is kept unless it is invalid, cannot be picked, or, with normal
            // stage order, belongs to a different tier.
            if (!NormalScene(destination) || !randomStageOrder && destination.stageOrder != tier || !run.CanPickStage(destination))
            {
                WeightedSelection<SceneDef> destinations = new WeightedSelection<SceneDef>();
                // Tier 1 draws from the run's starting scene group. Other tiers, and tier 1 when
                // that group is absent, take destinations from the first stage of the previous
                // tier that offers any.
                if (tier == 1 && run.startingSceneGroup) run.startingSceneGroup.AddToWeightedSelection(destinations, s => NormalScene(s) && run.CanPickStage(s));
                else foreach (SceneDef scene in SceneCatalog.allSceneDefs)
                    {
                        if (!scene || scene.sceneType != SceneType.Stage || scene.stageOrder != tier - 1) continue;
                        scene.AddDestinationsToWeightedSelection(destinations, s => NormalScene(s) && s.stageOrder == tier && run.CanPickStage(s));
                        if (destinations.Count > 0) break;
                    }
                // The sources above may add entries that fail the tier or pick checks, or have
                // zero weight, so only valid weighted choices are carried forward.
                WeightedSelection<SceneDef> inTier = new WeightedSelection<SceneDef>();
                for (int i = 0; i < destinations.Count; i++)
                {
                    WeightedSelection<SceneDef>.ChoiceInfo choice = destinations.GetChoice(i);
                    if (NormalScene(choice.value) && choice.value.stageOrder == tier && run.CanPickStage(choice.value) && choice.weight > 0f) inTier.AddChoice(choice.value, choice.weight);
                }
                destinations = inTier;
                // As a last resort, every pickable normal stage of the tier gets equal weight.
                if (destinations.Count == 0)
                    foreach (SceneDef scene in SceneCatalog.allSceneDefs) if (NormalScene(scene) && scene.stageOrder == tier && run.CanPickStage(scene)) destinations.AddChoice(scene, 1f);
                if (destinations.Count == 0) throw new InvalidOperationException("No normal stage is available for the return portal.");
                // PickNextStageScene is used only for its weighted choice; the run's real next
                // stage is restored afterwards. Its postfix still runs, so cachedNormalDestination
                // becomes this pick.
                SceneDef old = run.nextStageScene;
                try
                {
                    run.PickNextStageScene(destinations);
                    destination = run.nextStageScene;
                }
                finally { run.nextStageScene = old; }
            }
            MethodInfo loopedStage = ReflectionTools.Method(typeof(SceneExitController), "GetLoopedStageOrDefault");
            // A looped variant of the destination is used only when the method exists and its
            // result passes the same checks.
            if (loopedStage != null && loopedStage.Invoke(exit, new object[] { destination }) is SceneDef looped && NormalScene(looped) && run.CanPickStage(looped)) destination = looped;
            if (!NormalScene(destination)) throw new InvalidOperationException("The return portal has no valid destination.");
            // The exit goes straight to the chosen scene, not the run's next scene or an alternate
            // path; the stage number is left unchanged when the controller has that field.
            exit.useRunNextStageScene = false;
            exit.isAlternatePath = false;
            ReflectionTools.Field(typeof(SceneExitController), "doNotIncrementStageNumber")?.SetValue(exit, true);
            exit.destinationScene = destination;
        }

        /// <summary>
        /// Added to the mission controller's object only when the stage is handled here, so its
        /// presence is what marks a mission as handled.
        /// </summary>
        internal sealed class Mission : MonoBehaviour
        {
            /// <summary>
            /// Maps each signal to the order in which it first began charging.
            /// </summary>
            internal readonly Dictionary<HoldoutZoneController, int> EncounterOrder = new Dictionary<HoldoutZoneController, int>();
            /// <summary>
            /// Signals in the order they were spawned, filled only during Start.
            /// </summary>
            internal readonly List<HoldoutZoneController> Signals = new List<HoldoutZoneController>();
            /// <summary>
            /// Signals that have reached the Charged state; its count is what the portal check
            /// compares against Needed.
            /// </summary>
            internal readonly HashSet<HoldoutZoneController> Finished = new HashSet<HoldoutZoneController>();
            internal VoidStageMissionController Owner;
            internal SpawnCard Card;
            internal int Needed, ActualSpawned;
            internal bool Complete;
            /// <summary>
            /// Earliest fixed time of the next retry, so repeated failures are attempted at most
            /// once every 3 seconds.
            /// </summary>
            float nextPortalAttempt;

            void FixedUpdate()
            {
                // Covers the case where enough signals finished but opening the portal failed or
                // threw earlier.
                if (!NetworkServer.active || !Apply(gameObject) || Complete || Finished.Count < Needed || Time.fixedTime < nextPortalAttempt) return;
                nextPortalAttempt = Time.fixedTime + 3f;
                try { CompleteMission(this); }
                catch (Exception exception) { Log.Warning("Void Locus portal could not be opened: " + exception.Message); }
            }
        }

        /// <summary>
        /// Marker on each battery holdout that carries the void-stage settings.
        /// </summary>
        internal sealed class Signal : MonoBehaviour
        {
            internal HoldoutZoneController Zone;
            internal void Configure()
            {
                if (!Apply(gameObject)) return;
                Zone.baseRadius = ConfigManager.Get(radius);
                Zone.baseChargeDuration = ConfigManager.Get(duration);
                // Player count scaling is 0 when full speed with one player is on and 1 otherwise.
                Zone.playerCountScaling = ConfigManager.Get(fullSpeed) ? 0f : 1f;
            }
        }
        /// <summary>
        /// Empty marker; only its presence on an exit matters to BeforeReturn.
        /// </summary>
        internal sealed class ReturnPortal : MonoBehaviour { }
    }
}
