/*
 * Adds a puzzle to the ultima stage after Providence's defeat, plus an optional route onward from
 * Gilded Coast. Init binds the settings and, only when the Providence defeat event is found by
 * reflection, hooks that event and installs three Harmony patches. A Puzzle component on the Stage
 * object waits for the defeat, then spawns nine geodes one at a time in a shuffled order and opens
 * a gold portal to goldshores. Entering that marked portal sets static route flags. The next scene
 * populate and the Goldshores Exit state read those flags to aim a green portal at meridian.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Missions.Goldshores;
using EntityStates.Missions.MiniGeodeTracker;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages
{
    internal static class ProvidenceGeodePortal
    {
        private const string Section = "Stages - Ultima - Golden Geodes";
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> delay;
        private static ConfigEntry<float> portalHeight;

        internal static void Init()
        {
            // Read only once here, so turning it on or off needs a restart; Active re-reads it
            // through ConfigManager.Get at every hook.
            enabled = ConfigManager.BindStartupBool(Section, "Enabled", true,
                "After Providence's final defeat, add nine sequential Golden Geodes and a gold portal to Gilded Coast. While False Son is undefeated this run, completing the Gilded Coast encounter offers a green portal to Prime Meridian, or the full path if enabled in the Green Portals config. Restart to apply.");
            delay = ConfigManager.Bind(Section, "First Geode Delay", 30f,
                new ConfigDescription("Seconds after Providence's defeat before the first geode appears.",
                new AcceptableValueRange<float>(0f, 3600f)));
            portalHeight = ConfigManager.Bind(Section, "Portal Height Above Ground", 2f,
                new ConfigDescription("Gold portal vertical offset above the ground at the ninth geode.",
                new AcceptableValueRange<float>(0f, 20f)));
            // Returning here leaves every hook and patch uninstalled for the whole session.
            if (!enabled.Value) return;

            // Subscribed before the event lookup, so scene bookkeeping and puzzle attachment still
            // run when the defeat event is missing; nothing in this class starts the puzzle in
            // that case.
            SceneDirector.onPostPopulateSceneServer += OnSceneReady;
            // throwOnError is false, so a missing type gives null instead of an exception.
            Type death = typeof(Run).Assembly.GetType("EntityStates.Missions.ProvidenceBossEncounter.BossDeath", false);
            EventInfo defeatEvent = death?.GetEvent("onProvidenceDefeatedServer",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // The handler is passed as an Action, so the event must exist and use exactly that
            // delegate type for the add call below to work.
            if (defeatEvent == null || defeatEvent.EventHandlerType != typeof(Action))
                RaldaLio.Log.Warning("Ultima geode puzzle unavailable: this game version has no supported Providence defeat event.");
            else
            {
                // GetAddMethod(true) also returns a non-public add accessor; the target is null
                // because the event is static.
                defeatEvent.GetAddMethod(true).Invoke(null, new object[] { (Action)OnProvidenceDefeated });
                Harmony harmony = new Harmony("quameTia.sybeVia.ProvidenceGeodePortal");
                // The prefix and postfix pair lets the prefix record whether the marked portal was
                // idle before the original runs, and hand that to the postfix as __state.
                harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(SceneExitController), "Begin"),
                    prefix: new HarmonyMethod(typeof(ProvidenceGeodePortal), "BeforePortalBegin"),
                    postfix: new HarmonyMethod(typeof(ProvidenceGeodePortal), "AfterPortalBegin"));
                // Lets each spawned geode report its death to its owning Puzzle.
                harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(GeodeDeathState), "OnEnter"),
                    prefix: new HarmonyMethod(typeof(ProvidenceGeodePortal), "OnGeodeDeath"));
                // Snapshots the existing exits before the Goldshores Exit state runs, so the
                // postfix can tell which portal appeared during it.
                harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(Exit), "OnEnter"),
                    prefix: new HarmonyMethod(typeof(ProvidenceGeodePortal), "BeforeCoastExit"),
                    postfix: new HarmonyMethod(typeof(ProvidenceGeodePortal), "AfterCoastExit"));
            }
        }

        /// <summary>
        /// Every hook checks this at runtime, so turning the setting off mid-run stops the puzzle
        /// and the route at their next check.
        /// </summary>
        private static bool Active { get => enabled != null && ConfigManager.Get(enabled); }

        private static bool IsScene(string name)
        {
            return Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.baseSceneName == name;
        }

        /// <summary>
        /// Runs on the server after each scene populates. The route survives only if enteringCoast
        /// was set by the marked portal in this same run and the new scene is goldshores; that
        /// stage is then stored in coastStage. Every other scene load clears the route state, so a
        /// route lasts for one Gilded Coast visit.
        /// </summary>
        private static void OnSceneReady(SceneDirector director)
        {
            if (!NetworkServer.active || !Run.instance || !Stage.instance || !director) return;
            bool route = enteringCoast && routeRun == Run.instance && IsScene("goldshores");
            enteringCoast = false;
            coastPortalReady = false;
            coastStage = route ? Stage.instance : null;
            if (!route) routeRun = null;
            // Uses the Unity scene name rather than IsScene; the existing-component check stops a
            // repeated populate from adding a second Puzzle.
            if (!Active || director.gameObject.scene.name != "ultima" || Stage.instance.GetComponent<Puzzle>()) return;
            Puzzle puzzle = Stage.instance.gameObject.AddComponent<Puzzle>();
            // Seeding from the run's stageRng ties the geode order and rotations to the run's
            // random sequence.
            puzzle.Prepare(new Xoroshiro128Plus(Run.instance.stageRng.nextUlong));
        }

        /// <summary>
        /// Creates the Puzzle here as well, in case the scene hook did not attach one; Begin
        /// ignores repeated calls.
        /// </summary>
        private static void OnProvidenceDefeated()
        {
            if (!NetworkServer.active || !Active || !IsScene("ultima")) return;
            Puzzle puzzle = Stage.instance.GetComponent<Puzzle>();
            if (!puzzle)
            {
                puzzle = Stage.instance.gameObject.AddComponent<Puzzle>();
                puzzle.Prepare(new Xoroshiro128Plus(Run.instance.stageRng.nextUlong));
            }
            puzzle.Begin();
        }

        /// <summary>
        /// Only entries 1 to 7 are shuffled. i runs from 7 down to 2, and j comes from range(1, i +
        /// 1), which with an upper-exclusive range lies in 1..i. So slot 0 is always first and slot
        /// 8 always ninth. For example, at i = 7 index 7 may swap with any of indices 1 to 7.
        /// </summary>
        internal static int[] CreateOrder(Func<int, int, int> range)
        {
            int[] order = { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            for (int i = order.Length - 2; i > 1; i--)
            {
                int j = range(1, i + 1);
                int temporary = order[i];
                order[i] = order[j];
                order[j] = temporary;
            }
            return order;
        }

        /// <summary>
        /// Harmony prefix on GeodeDeathState.OnEnter; geodes without a GeodeMarker are ignored.
        /// </summary>
        private static void OnGeodeDeath(GeodeDeathState __instance)
        {
            if (!NetworkServer.active) return;
            GeodeMarker marker = __instance.gameObject.GetComponent<GeodeMarker>();
            if (marker && marker.Owner) marker.Owner.Broken(__instance.gameObject);
        }

        /// <summary>
        /// Indexed by slot number from CreateOrder. Entry 8 holds the ninth geode and is also the
        /// point from which the gold portal is placed.
        /// </summary>
        private static readonly Vector3[] Positions =
        {
            new Vector3(1.7f, 14.95f, -172.52f),
            new Vector3(-75.35f, 27.61f, -125.12f),
            new Vector3(64.03f, 33.25f, -105.26f),
            new Vector3(-169.43f, 14.95f, -1.9f),
            new Vector3(-97.57f, 24.67f, 88.61f),
            new Vector3(82.84f, 33.01f, 116.25f),
            new Vector3(132.12f, 11.95f, 1.66f),
            new Vector3(-1.73f, 14.95f, 175.33f),
            new Vector3(0f, 10f, 0f)
        };

        /// <summary>
        /// Lives on the Stage object and drives the sequence from FixedUpdate on the server.
        /// advancing is true while a spawn is pending and is cleared once a geode exists, until
        /// Broken sets it again. finished stops everything for good.
        /// </summary>
        private sealed class Puzzle : MonoBehaviour
        {
            private Stage stage;
            private Run run;
            private int[] order;
            private float[] rotations;
            private GameObject prefab;
            /// <summary>
            /// The geode that is currently alive; the next spawn waits until Unity reports it
            /// destroyed.
            /// </summary>
            private GameObject current;
            private GameObject portal;
            /// <summary>
            /// Index into order of the next geode; when it reaches 9 the portal is due.
            /// </summary>
            private int next;
            /// <summary>
            /// Seconds until the next spawn: the configured delay once, then zero after each break.
            /// </summary>
            private float remaining;
            private bool begun;
            private bool advancing;
            private bool finished;

            internal void Prepare(Xoroshiro128Plus rng)
            {
                // Stored so FixedUpdate can stop if the stage or run changes.
                stage = Stage.instance;
                run = Run.instance;
                order = CreateOrder((a, b) => rng.RangeInt(a, b));
                rotations = new float[9];
                // One yaw per slot, from 0 to 360 degrees, drawn after the order from the same
                // seeded sequence.
                for (int i = 0; i < 9; i++) rotations[i] = rng.nextNormalizedFloat * 360f;
            }

            internal void Begin()
            {
                if (begun || finished) return;
                // Without the expansion the puzzle is quietly marked finished, so later Begin
                // calls do nothing.
                if (!StageFeatureSpawnHelper.ExpansionEnabled("RoR2/DLC2/Common/DLC2.asset")) { finished = true; return; }
                try
                {
                    prefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("MiniGeodeBody"));
                    // Both components are required because the geode is network-spawned and must
                    // be able to take damage; any failure goes to Fail.
                    if (!prefab || !prefab.GetComponent<NetworkIdentity>() || !prefab.GetComponent<HealthComponent>())
                        throw new InvalidOperationException("Registered MiniGeodeBody prefab unavailable.");
                    remaining = ConfigManager.Get(delay);
                    begun = true;
                    // Starting in the advancing state lets FixedUpdate count down the delay before
                    // the first spawn.
                    advancing = true;
                    RaldaLio.Log.Info("Ultima geode puzzle: first geode in " + remaining + " seconds.");
                }
                catch (Exception error) { Fail(error); }
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || !begun || finished) return;
                if (!advancing) return;
                // Leaving the stage, ending the run or turning the setting off finishes the puzzle
                // without destroying anything.
                if (!ProvidenceGeodePortal.Active || !stage || stage != Stage.instance || !run || run != Run.instance)
                {
                    finished = true;
                    return;
                }
                remaining -= Time.fixedDeltaTime;
                // A break sets remaining to zero, but the geode object may still exist during its
                // death state, so the spawn waits for both conditions. With a 30 second delay, the
                // first geode appears on the first fixed step after 30 seconds.
                if (remaining > 0f || current) return;
                try
                {
                    // Cleared before spawning, so at most one geode is placed per break, even if a
                    // later step throws.
                    advancing = false;
                    // After the ninth break next equals 9, so this step opens the portal instead
                    // of spawning another geode.
                    if (next == order.Length) { OpenPortal(); finished = true; return; }
                    // The slot picks both the position and the stored rotation. For example, if
                    // order[3] is 5, the fourth geode appears at Positions[5].
                    int slot = order[next++];
                    current = Instantiate(prefab, Positions[slot], Quaternion.Euler(0f, rotations[slot], 0f));
                    // The marker is added before NetworkServer.Spawn so the death hook can find
                    // the owner.
                    current.AddComponent<GeodeMarker>().Owner = this;
                    NetworkServer.Spawn(current);
                    RaldaLio.Log.Info("Ultima geode puzzle: spawned geode " + (slot + 1) + " (" + next + "/9).");
                }
                catch (Exception error) { Fail(error); }
            }

            internal void Broken(GameObject geode)
            {
                // Only the current geode counts; other geodes, and breaks after the puzzle has
                // finished, are ignored.
                if (finished || !begun || geode != current) return;
                advancing = true;
                remaining = 0f;
            }

            /// <summary>
            /// Exceptions thrown here reach the catch in FixedUpdate, which calls Fail.
            /// </summary>
            private void OpenPortal()
            {
                SceneDef golden = SceneCatalog.FindSceneDef("goldshores");
                if (!golden) throw new InvalidOperationException("Gilded Coast scene missing.");
                SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscGoldshoresPortal");
                if (!card || !card.prefab) throw new InvalidOperationException("Gold portal spawn card missing.");
                Vector3 position = Positions[8];
                float nearest = float.PositiveInfinity;
                // Casts from 12 units above the ninth geode's point, 24 units down onto the world
                // layer, and keeps the hit closest in height. With Positions[8].y at 10, hits from
                // -2 to 22 qualify; with no hit, the raw point is used.
                foreach (RaycastHit hit in Physics.RaycastAll(position + Vector3.up * 12f, Vector3.down, 24f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    if (Mathf.Abs(hit.point.y - Positions[8].y) < nearest)
                    {
                        nearest = Mathf.Abs(hit.point.y - Positions[8].y);
                        position = hit.point;
                    }
                position += Vector3.up * ConfigManager.Get(portalHeight);
                portal = Instantiate(card.prefab, position, Quaternion.identity);
                // The destination is set before spawning, so the portal leads to goldshores
                // instead of the run's next stage.
                SetDestination(portal.GetComponent<SceneExitController>(), golden);
                // BeforePortalBegin uses this marker to recognise the portal.
                portal.AddComponent<GoldPortalMarker>();
                NetworkServer.Spawn(portal);
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_GOLDSHORES_OPEN" });
                RaldaLio.Log.Info("Ultima geode puzzle: gold portal opened at " + position + ".");
            }

            /// <summary>
            /// Stops the puzzle and removes any geode or portal it spawned.
            /// </summary>
            private void Fail(Exception error)
            {
                finished = true;
                RaldaLio.Log.Warning("Ultima geode puzzle stopped: " + error);
                if (current) NetworkServer.Destroy(current);
                if (portal) NetworkServer.Destroy(portal);
            }

            /// <summary>
            /// Removes the spawned objects when the component is destroyed; this runs on the server
            /// only, like the spawning.
            /// </summary>
            private void OnDestroy()
            {
                if (!NetworkServer.active) return;
                if (current) NetworkServer.Destroy(current);
                if (portal) NetworkServer.Destroy(portal);
            }
        }

        /// <summary>
        /// Links a spawned geode back to its Puzzle.
        /// </summary>
        private sealed class GeodeMarker : MonoBehaviour { internal Puzzle Owner; }
        private sealed class GoldPortalMarker : MonoBehaviour { }

        // Optional route: reaching Gilded Coast with False Son still alive offers a green portal to Prime Meridian.
        // False-Son boss completion intentionally makes this route unavailable in that run.
        private static RoR2.Run routeRun;
        /// <summary>
        /// coastStage is the Gilded Coast stage the route was entered on. enteringCoast marks that
        /// the gold portal has just begun. coastPortalReady prevents a second green portal during
        /// the same visit.
        /// </summary>
        private static RoR2.Stage coastStage;
        private static bool enteringCoast;
        private static bool coastPortalReady;

        /// <summary>
        /// Requires that the route belongs to this run and this exact stage, and reads the
        /// FalseSonBossComplete flag on every check.
        /// </summary>
        private static bool CanOpenCoastGreenPortal
        {
            get
            {
                return Active && NetworkServer.active && Run.instance && routeRun == Run.instance
                    && coastStage == Stage.instance && IsScene("goldshores") && !Run.instance.GetEventFlag("FalseSonBossComplete");
            }
        }

        /// <summary>
        /// exitState is private, so it is read by reflection. Begin calls made while the portal is
        /// not Idle, or on unmarked portals, leave __state false.
        /// </summary>
        private static void BeforePortalBegin(SceneExitController __instance, out bool __state)
        {
            __state = NetworkServer.active && Active && __instance && __instance.GetComponent<GoldPortalMarker>()
                && (SceneExitController.ExitState)RaldaLio.ReflectionTools.Field(typeof(SceneExitController), "exitState").GetValue(__instance) == SceneExitController.ExitState.Idle;
        }

        /// <summary>
        /// Tells OnSceneReady that the next populated scene came through the marked portal.
        /// </summary>
        private static void AfterPortalBegin(SceneExitController __instance, bool __state)
        {
            if (!__state) return;
            routeRun = Run.instance;
            enteringCoast = true;
        }

        /// <summary>
        /// The scan runs only when the route can still fire; otherwise __state is null and the
        /// postfix returns at once.
        /// </summary>
        private static void BeforeCoastExit(out HashSet<SceneExitController> __state)
        {
            __state = CanOpenCoastGreenPortal && !coastPortalReady
                ? new HashSet<SceneExitController>(UnityEngine.Object.FindObjectsOfType<SceneExitController>()) : null;
        }

        private static void AfterCoastExit(Exit __instance, HashSet<SceneExitController> __state)
        {
            if (__state == null || !CanOpenCoastGreenPortal) return;
            try
            {
                SceneDef meridian = SceneCatalog.FindSceneDef("meridian");
                if (!meridian) throw new InvalidOperationException("Prime Meridian scene missing.");
                SpawnCard card = LegacyResourcesAPI.Load<SpawnCard>("SpawnCards/InteractableSpawnCard/iscColossusPortal");
                if (!card || !card.prefab) throw new InvalidOperationException("Green portal spawn card missing.");
                // A portal counts as new if it is absent from the snapshot and carries the clone
                // name Unity gives to instantiated copies of the prefab.
                SceneExitController portal = UnityEngine.Object.FindObjectsOfType<SceneExitController>().FirstOrDefault(exit =>
                    !__state.Contains(exit) && exit.gameObject.name == card.prefab.name + "(Clone)");
                if (!portal)
                {
                    GoldshoresMissionController boss = GoldshoresMissionController.instance;
                    // Centres placement on the boss spawn point when the mission controller has
                    // one, and otherwise on the state's own transform.
                    Vector3 origin = boss && boss.bossSpawnPosition ? boss.bossSpawnPosition.position : __instance.transform.position;
                    // NearestNode with a minDistance of 10 and no upper bound keeps the portal at
                    // least 10 units from that point.
                    GameObject created = DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card,
                        new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.NearestNode, position = origin, minDistance = 10f, maxDistance = float.PositiveInfinity },
                        Run.instance.stageRng));
                    if (!created) throw new InvalidOperationException("Could not place green portal after Aurelionite.");
                    portal = created.GetComponent<SceneExitController>();
                    Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PORTAL_STORM_OPEN" });
                }
                SetDestination(portal, meridian);
                // Set only on success, so after a failure a later Exit entry in the same visit can
                // try again.
                coastPortalReady = true;
                RaldaLio.Log.Info("Ultima geode route: green portal ready (respects Green Portals routing).");
            }
            catch (Exception error) { RaldaLio.Log.Warning("Ultima geode route could not open Prime Meridian: " + error); }
        }

        /// <summary>
        /// Turns off next-stage routing and clears all five tier alternates, leaving
        /// destinationScene as the only destination set on the controller.
        /// </summary>
        private static void SetDestination(SceneExitController exit, SceneDef destination)
        {
            if (!exit) throw new InvalidOperationException("Portal has no SceneExitController.");
            exit.useRunNextStageScene = false;
            exit.destinationScene = destination;
            exit.tier5AlternateDestinationScene = exit.tier4AlternateDestinationScene = exit.tier3AlternateDestinationScene
                = exit.tier2AlternateDestinationScene = exit.tier1AlternateDestinationScene = null;
        }
    }
}
