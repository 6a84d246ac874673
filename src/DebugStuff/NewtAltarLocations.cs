/*
 * Finds Newt Altars and their possible spawn points in the loaded stage, logs each find once per
 * scene visit, and keeps labelled positions that OnGUI draws as screen markers. Init binds three
 * options and creates a persistent object carrying MarkerOverlay, whose Update picks the scene,
 * resets state when the scene handle changes, and throttles calls to ScanScene. Each scan rebuilds
 * the marker list from three sources in order: named candidates from the stage code, any other
 * shop-type PortalStatueBehavior, then spawners whose prefab is an altar. Altars found earlier
 * suppress later duplicates, and an altar near a spawn point hides that point's marker. The set of
 * logged keys survives between scans of one visit, so repeated finds are written only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tweaks.DebugStuff
{
    /// <summary>
    /// Temporarily discovers every live Newt Altar and its authored spawn
    /// position, logging them and optionally marking them on screen.
    /// </summary>
    internal static class NewtAltarLocations
    {
        /// <summary>
        /// Config section shared by all three options bound in Init.
        /// </summary>
        private const string Section = "Debug";
        /// <summary>
        /// Compared case-insensitively against the address field read from reflected spawner
        /// components; only matching spawners are reported.
        /// </summary>
        private const string NewtPrefabAddress = "RoR2/Base/NewtStatue/NewtStatue.prefab";

        private static ConfigEntry<bool> logLocations;
        private static ConfigEntry<bool> showMarkers;
        /// <summary>
        /// Read through DisableGuaranteesDuringMapping, whose null check yields false if that
        /// property is read before Init binds this entry.
        /// </summary>
        private static ConfigEntry<bool> diagnosticOnly;

        /// <summary>
        /// True while the diagnostic-only option is enabled, so configured
        /// guarantees can be skipped during mapping.
        /// </summary>
        internal static bool DisableGuaranteesDuringMapping =>
            diagnosticOnly != null && ConfigManager.Get(diagnosticOnly);

        /// <summary>
        /// Binds the options before adding the overlay, because MarkerOverlay.Update reads
        /// showMarkers and logLocations without null checks.
        /// </summary>
        internal static void Init()
        {
            logLocations = ConfigManager.BindBool(
                Section,
                "Newt Altar - Log Candidate Positions",
                true,
                "Log Newt Altar positions and rotations throughout the stage, including inactive altars and declared spawn points.");

            showMarkers = ConfigManager.BindBool(
                Section,
                "Newt Altar - Show Location Markers",
                true,
                "Show markers over Newt Altar locations. S markers identify unconfirmed spawn points.");

            diagnosticOnly = ConfigManager.BindBool(
                Section,
                "Newt Altar - Disable Guarantees During Mapping",
                true,
                "Temporarily disable configured Newt Altar guarantees during mapping.");

            // DontDestroyOnLoad keeps one MarkerOverlay alive across stages; it notices stage
            // changes itself by comparing scene handles.
            GameObject scanner = new GameObject("melreVex Newt Altar Diagnostic Scanner");
            UnityEngine.Object.DontDestroyOnLoad(scanner);
            scanner.AddComponent<MarkerOverlay>();

            RaldaLio.Log.Info(
                "Debug: Newt Altar discovery will scan loaded stages throughout each visit.");
        }

        private sealed class MarkerOverlay : MonoBehaviour
        {
            /// <summary>
            /// One marker to draw. The position is copied at scan time and only changes when the
            /// next scan rebuilds the list.
            /// </summary>
            private sealed class Entry
            {
                internal string label;
                internal Vector3 position;
            }

            /// <summary>
            /// Rebuilt on every scan and read by OnGUI.
            /// </summary>
            private readonly List<Entry> entries = new List<Entry>();
            /// <summary>
            /// Dedupe keys for log lines, including the fixed keys "scene" and "scan error". It is
            /// cleared only when the scene handle changes, so each distinct message is logged at
            /// most once per visit.
            /// </summary>
            private readonly HashSet<string> logged =
                new HashSet<string>(StringComparer.Ordinal);

            private GUIStyle markerStyle;
            /// <summary>
            /// Null means no scene is tracked. Update resets it to null outside a run or when both
            /// outputs are off, so re-entering the same scene still counts as a new visit and
            /// clears the logged keys.
            /// </summary>
            private int? currentSceneHandle;
            private float nextScan;
            private float firstScan;

            /// <summary>
            /// Set on the first lookup even when the type is not found, so a failed reflection
            /// lookup is not retried on every scan.
            /// </summary>
            private bool addressableSpawnerResolved;
            private Type addressableSpawnerType;
            private FieldInfo addressField;
            private FieldInfo zeroPoseField;
            private FieldInfo zeroPositionField;
            private FieldInfo zeroRotationField;
            private FieldInfo localPoseField;

            private void Update()
            {
                bool show = ConfigManager.Get(showMarkers);
                bool log = ConfigManager.Get(logLocations);
                // Outside a run, or with both outputs off, nothing is scanned and the tracked
                // scene is forgotten.
                if (!Run.instance || (!show && !log))
                {
                    currentSceneHandle = null;
                    entries.Clear();
                    return;
                }

                SceneInfo sceneInfo = SceneInfo.instance;
                // Prefers the scene that owns SceneInfo and falls back to the active scene when no
                // SceneInfo exists.
                Scene scene = sceneInfo
                    ? sceneInfo.gameObject.scene
                    : SceneManager.GetActiveScene();
                // While a scene is invalid or still loading, markers are cleared but the handle is
                // kept, so the visit is not restarted.
                if (!scene.IsValid() || !scene.isLoaded)
                {
                    entries.Clear();
                    return;
                }

                float now = Time.unscaledTime;
                // New visit: all state is cleared and both times are set to now, so the scan below
                // runs on this frame.
                if (currentSceneHandle != scene.handle)
                {
                    currentSceneHandle = scene.handle;
                    entries.Clear();
                    logged.Clear();
                    nextScan = firstScan = now;
                }
                // With the interval below, a visit 12 s old rescans 1 s later, while one 45 s old
                // rescans 3 s later.
                if (now < nextScan) return;

                // Rescan every second for the first 30 seconds of a visit,
                // then every three seconds.
                nextScan = now + (now - firstScan < 30f ? 1f : 3f);

                // May end up null; ScanScene then falls back to scene.name for the stage id.
                SceneDef sceneDef = sceneInfo && sceneInfo.sceneDef
                    ? sceneInfo.sceneDef
                    : SceneCatalog.GetSceneDefFromScene(scene);
                ScanScene(scene, sceneDef, show, log);
            }

            private void ScanScene(Scene scene, SceneDef sceneDef, bool show, bool log)
            {
                // Any exception stops the rest of this scan, leaving whatever entries were added
                // before it. The warning is logged once per visit.
                try
                {
                string stageId = sceneDef ? sceneDef.baseSceneName : scene.name;
                // The "scene" key makes this header appear once per visit.
                if (log && logged.Add("scene"))
                {
                    RaldaLio.Log.Info(
                        "Newt Altar DIAGNOSTIC: scanning stage='" + stageId +
                        "', scene='" + scene.name +
                        "' for altar instances and spawn points.");
                }

                // Cleared on every scan so markers match the current scene. The logged set is
                // kept, so log lines are not repeated.
                entries.Clear();

                // Transforms of confirmed altars. They are used to skip duplicates in the full
                // sweep and to hide spawn-point markers that sit on an altar.
                List<Transform> instances = new List<Transform>();
                // Each candidate is reported under its own letter whether or not it turns out to
                // be a real altar.
                foreach (Tweaks.Stages.NewtAltar.AltarCandidate candidate in
                    Tweaks.Stages.NewtAltar.GetCandidates(scene))
                {
                    Transform instance = candidate.gameObject.transform;
                    PortalStatueBehavior altarBehavior =
                        instance.GetComponentInChildren<PortalStatueBehavior>(true);
                    // A shop-type PortalStatueBehavior, searched including inactive children,
                    // marks a real altar. Only real altars join instances; other candidates are
                    // reported as "named candidate".
                    bool realAltar = altarBehavior &&
                        altarBehavior.portalType == PortalStatueBehavior.PortalType.Shop;
                    if (realAltar) instances.Add(instance);
                    Report(
                        scene,
                        stageId,
                        candidate.letter,
                        instance,
                        candidate.hierarchy,
                        realAltar ? AltarState(altarBehavior) : "named candidate",
                        show,
                        log);
                }

                // Roots are fetched once and reused for both sweeps.
                GameObject[] roots = scene.GetRootGameObjects();
                // Numbers extra altars N1, N2, … in root and hierarchy order within this scan, so
                // labels can shift if the hierarchy changes.
                int repeatedIndex = 0;
                foreach (GameObject root in roots)
                {
                    foreach (PortalStatueBehavior behavior in
                        root.GetComponentsInChildren<PortalStatueBehavior>(true))
                    {
                        if (!behavior || behavior.portalType !=
                            PortalStatueBehavior.PortalType.Shop) continue;

                        Transform instance = behavior.transform;
                        // A behaviour counts as a duplicate if it sits under a known altar or
                        // within 0.01 units of one (squared distance 0.0001).
                        if (instances.Exists(other =>
                            instance.IsChildOf(other) ||
                            (other.position - instance.position).sqrMagnitude < 0.0001f))
                            continue;

                        // Added so later duplicates in this sweep, and nearby spawn points, see
                        // it.
                        instances.Add(instance);
                        Report(
                            scene, stageId, "N" + (++repeatedIndex),
                            instance, Hierarchy(instance), AltarState(behavior),
                            show, log);
                    }
                }

                // One S counter is shared by both spawner kinds, so PrefabSpawner points and
                // addressable points interleave in the numbering.
                int spawnPointIndex = 0;
                // Stops a transform listed by several spawners from being numbered twice.
                HashSet<Transform> reportedPoints = new HashSet<Transform>();
                // Must run before the addressField check below.
                ResolveAddressableSpawner();

                // A covered point is still logged; only its marker is hidden. Cover uses 0.1 units
                // (squared 0.01), which is looser than the duplicate test: a point 0.05 units from
                // an altar gives 0.0025, so it is covered.
                void ReportSpawnPoint(Transform point, string kind)
                {
                    if (!point || !reportedPoints.Add(point)) return;
                    bool coveredByInstance = instances.Exists(other =>
                        (other.position - point.position).sqrMagnitude < 0.01f);
                    Report(
                        scene, stageId, "S" + (++spawnPointIndex),
                        point, Hierarchy(point), kind,
                        show && !coveredByInstance, log);
                }

                // Addressable spawners are found by reflection; only those
                // that place the altar exactly at their own pose count as
                // spawn points.
                foreach (GameObject root in roots)
                {
                    // Each PrefabSpawner whose prefab contains a shop-type altar has every listed
                    // spawn point reported.
                    foreach (PrefabSpawner prefabSpawner in
                        root.GetComponentsInChildren<PrefabSpawner>(true))
                    {
                        if (!prefabSpawner || !prefabSpawner.prefabToSpawn ||
                            prefabSpawner.spawnPoints == null)
                            continue;

                        PortalStatueBehavior spawnedAltar = prefabSpawner.prefabToSpawn
                            .GetComponentInChildren<PortalStatueBehavior>(true);
                        if (!spawnedAltar || spawnedAltar.portalType !=
                            PortalStatueBehavior.PortalType.Shop) continue;
                        foreach (Transform spawnPoint in prefabSpawner.spawnPoints)
                            ReportSpawnPoint(spawnPoint, "spawn point");
                    }

                    // If the reflected type or its address field was not found, only the
                    // addressable sweep is skipped; the PrefabSpawner sweep still runs for each
                    // root.
                    if (addressField == null) continue;
                    foreach (Component addressableSpawner in
                        root.GetComponentsInChildren(addressableSpawnerType, true))
                    {
                        // A null or non-string address becomes null and fails the comparison.
                        if (!addressableSpawner || !string.Equals(
                            addressField.GetValue(addressableSpawner) as string,
                            NewtPrefabAddress,
                            StringComparison.OrdinalIgnoreCase)) continue;

                        // All four flags must be true; a field that does not exist counts as false
                        // through IsSet. The holder is reported either way, and only the kind text
                        // differs.
                        bool faithfulPlacement =
                            IsSet(zeroPoseField, addressableSpawner) &&
                            IsSet(zeroPositionField, addressableSpawner) &&
                            IsSet(zeroRotationField, addressableSpawner) &&
                            IsSet(localPoseField, addressableSpawner);
                        ReportSpawnPoint(addressableSpawner.transform, faithfulPlacement
                            ? "addressable spawn point"
                            : "addressable holder");
                    }
                }

                }
                catch (Exception ex)
                {
                    if (log && logged.Add("scan error"))
                        RaldaLio.Log.Warning(
                            "Newt Altar full-scene diagnostic failed in '" +
                            scene.name + "': " + ex);
                }
            }

            /// <summary>
            /// The type and fields are looked up by name once and cached for the component's
            /// lifetime, not per scene.
            /// </summary>
            private void ResolveAddressableSpawner()
            {
                if (addressableSpawnerResolved) return;
                addressableSpawnerResolved = true;
                addressableSpawnerType =
                    RaldaLio.ReflectionTools.TypeByName("LOP.InstantiateAddressablePrefab");
                addressField = RaldaLio.ReflectionTools.Field(addressableSpawnerType, "address");
                zeroPoseField = RaldaLio.ReflectionTools.Field(
                    addressableSpawnerType, "setPositionAndRotationToZero");
                zeroPositionField = RaldaLio.ReflectionTools.Field(
                    addressableSpawnerType, "setPositionToZero");
                zeroRotationField = RaldaLio.ReflectionTools.Field(
                    addressableSpawnerType, "setRotationToZero");
                localPoseField = RaldaLio.ReflectionTools.Field(
                    addressableSpawnerType, "useLocalPositionAndRotation");
            }

            /// <summary>
            /// Returns true only when the field exists and holds a boolean true. A null field, a
            /// null value or a non-bool value gives false.
            /// </summary>
            private static bool IsSet(FieldInfo field, Component spawner)
            {
                var value = field is null ? null : field.GetValue(spawner);
                return value is bool b && b;
            }

            /// <summary>
            /// Uses activeInHierarchy, so an altar under an inactive parent reports as inactive.
            /// </summary>
            private static string AltarState(PortalStatueBehavior altar) =>
                altar.gameObject.activeInHierarchy ? "active altar" : "inactive altar";

            /// <summary>
            /// A marker is added whenever show is set, even if the line was already logged. The log
            /// key combines the kind, the full path and the position to 3 decimals, so a move or a
            /// change from "inactive altar" to "active altar" logs again.
            /// </summary>
            private void Report(
                Scene scene,
                string stageId,
                string label,
                Transform target,
                string hierarchy,
                string kind,
                bool show,
                bool log)
            {
                if (show)
                    entries.Add(new Entry { label = label, position = target.position });
                if (!log) return;

                Vector3 position = target.position;
                string key = kind + ':' + hierarchy + ':' +
                    PlayerCoordinates.FormatVector(position, 3);
                if (!logged.Add(key)) return;

                RaldaLio.Log.Info(
                    "Newt Altar DIAGNOSTIC: scene='" + scene.name +
                    "', stage='" + stageId +
                    "', marker=" + label + ", type=" + kind +
                    ", object='" + target.name + "', position=" + FormatVector(position) +
                    ", rotation=" + FormatVector(target.eulerAngles) +
                    ", forward=" + FormatVector(target.forward) +
                    ", hierarchy='" + hierarchy + '\'');
            }

            /// <summary>
            /// Walks from the target up to the root. Popping the stack reverses the order, so the
            /// result reads "Root/Child/Target".
            /// </summary>
            private static string Hierarchy(Transform target)
            {
                Stack<string> parts = new Stack<string>();
                for (Transform current = target; current; current = current.parent)
                    parts.Push(current.name);
                return string.Join("/", parts);
            }

            /// <summary>
            /// Uses six decimals and invariant formatting through PlayerCoordinates.FormatVector,
            /// wrapped in parentheses.
            /// </summary>
            private static string FormatVector(Vector3 vector) =>
                "(" + PlayerCoordinates.FormatVector(vector, 6) + ")";

            /// <summary>
            /// Draws through the first local user's scene camera, falls back to Camera.main, and
            /// draws nothing when neither exists.
            /// </summary>
            private void OnGUI()
            {
                if (!ConfigManager.Get(showMarkers) || entries.Count == 0) return;

                Camera sceneCamera = null;
                LocalUser localUser = LocalUserManager.GetFirstLocalUser();
                foreach (CameraRigController controller in
                    CameraRigController.readOnlyInstancesList)
                {
                    if (!controller || localUser == null ||
                        controller.localUserViewer != localUser || !controller.sceneCam)
                        continue;
                    sceneCamera = controller.sceneCam;
                    break;
                }
                if (!sceneCamera) sceneCamera = Camera.main;
                if (sceneCamera == null) return;

                // Created lazily here because GUI.skin is only usable inside OnGUI.
                if (markerStyle == null)
                {
                    markerStyle = new GUIStyle(GUI.skin.box)
                    {
                        fontSize = 21,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter,
                        normal = { textColor = Color.yellow }
                    };
                }

                foreach (Entry entry in entries)
                {
                    // Lifted 3 units so the label sits above the object.
                    Vector3 screenPoint = sceneCamera.WorldToScreenPoint(
                        entry.position + Vector3.up * 3f);
                    // A non-positive depth means the point is behind the camera.
                    if (screenPoint.z <= 0f) continue;

                    // The 52-pixel box is centred by subtracting half its size. GUI y runs
                    // downward, so it is flipped: with a screen height of 1080 and screenPoint.y
                    // of 800, y = 1080 − 800 − 26 = 254.
                    float x = screenPoint.x - 26f;
                    float y = Screen.height - screenPoint.y - 26f;
                    // Skips boxes that lie wholly off screen; boxes partly off the left or top
                    // edge by up to 52 pixels are still drawn.
                    if (x < -52f || x > Screen.width || y < -52f || y > Screen.height)
                        continue;
                    GUI.Box(new Rect(x, y, 52f, 52f), entry.label, markerStyle);
                }
            }
        }
    }
}
