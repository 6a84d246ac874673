/*
 * Makes sure Newt Altars appear on known stages, following a configured mode. Init binds one
 * config entry per stage and creates a persistent monitor object. Every half second the monitor
 * looks at the loaded scenes and starts CheckAltars once per scene handle, but only when the
 * server is active and altars can be found. Altars are found by name prefix, deduplicated by
 * rounded position and given letters in sorted order. CheckAltars then activates a random or
 * preferred altar, network-spawns it and restores its authored rotation; in OneSpecific it may
 * also deactivate other present altars. The static mode, chance and stage entries are only set by
 * Init, so they must be filled before the monitor or ShouldEnsureModdedAltar reads them.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using Config;
using Tweaks.DebugStuff;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages
{
    internal static class NewtAltar
    {
        /// <summary>
        /// One discovered altar. Position and hierarchy path are captured at discovery time, and
        /// the letter is assigned later by GetCandidates after duplicates are removed.
        /// </summary>
        internal sealed class AltarCandidate
        {
            internal GameObject gameObject;
            internal string letter;
            internal Vector3 position;
            internal string hierarchy;
        }
        private const string Section   = "Stages - Newt Altars";
        private const string HarmonyId = "quameTia.sybeVia.Stages.NewtAltar";

        // ---------------------------------------------------------------
        //   Config
        // ---------------------------------------------------------------
        private enum SpawnMode { Vanilla, AtLeast1, OneSpecific }
        /// <summary>
        /// Stays null until Init runs; ShouldEnsureModdedAltar checks for this.
        /// </summary>
        private static ConfigEntry<SpawnMode> mode;
        private static ConfigEntry<float> permanentChance;
        /// <summary>
        /// Keyed by scene name, ignoring case. A scene having a key here is what makes the monitor
        /// act on it, and CheckAltars indexes it directly on that basis.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> stages =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        // ---------------------------------------------------------------
        //   Init
        // ---------------------------------------------------------------
        internal static bool ShouldEnsureModdedAltar(bool anyAltarPresent)
        {
            // Before Init, or while the debug mapping flag is set, no guarantee is reported.
            if (mode == null || DebugStuff.NewtAltarLocations.DisableGuaranteesDuringMapping) return false;
            SpawnMode currentMode = ConfigManager.Get(mode);
            // OneSpecific returns true whether or not an altar is present; AtLeast1 returns true
            // only when none is present.
            return currentMode == SpawnMode.OneSpecific || (currentMode == SpawnMode.AtLeast1 && !anyAltarPresent);
        }
        internal static void Init()
        {
            mode = ConfigManager.Bind(Section, "Spawn Mode", SpawnMode.OneSpecific,
                "Vanilla: never modify Newt Altar spawns. " +
                "At Least 1: ensure one altar is active if none spawned. " +
                "1 Specific: ensure the stage's selected letter is active while leaving other altar locations to vanilla. " +
                "Dropdown values: Vanilla, AtLeast1, OneSpecific.");
            // Clamped to 0..1 when CheckAltars reads it, so values outside that range act as 0 or
            // 1.
            permanentChance = ConfigManager.Bind(Section, "Extra Permanent Altar Chance", 0.25f,
                "Chance (0.0 to 1.0) to keep an additional, vanilla-permanent altar when " +
                "OneSpecific guarantees a different position. Does not affect the preferred " +
                "altar or ordinary vanilla-random altars.");
            // Each default letter refers to the order produced by GetCandidates for that scene,
            // not to any name in the scene.
            Add("golemplains", "Titanic Plains", "B");
            Add("golemplains2", "Titanic Plains (Alternate)", "D");
            Add("blackbeach", "Distant Roost", "A");
            Add("blackbeach2", "Distant Roost (Alternate)", "A");
            Add("snowyforest", "Siphoned Forest", "B");
            Add("lakes", "Verdant Falls", "C");
            Add("lakesnight", "Viscous Falls", "A");
            Add("village", "Shattered Abode", "A");
            Add("villagenight", "Disturbed Impact", "D");
            Add("goolake", "Abandoned Aqueduct", "C");
            Add("foggyswamp", "Wetland Aspect", "B");
            Add("ancientloft", "Aphelian Sanctuary", "C");
            Add("nest", "Pretenders\' Precipice", "B");
            Add("frozenwall", "Rallypoint Delta", "C");
            Add("wispgraveyard", "Scorched Acres", "C");
            Add("sulfurpools", "Sulfur Pools", "C");
            Add("ironalluvium", "Iron Alluvium", "A");
            Add("ironalluvium2", "Iron Auroras", "A");
            Add("fungal", "Damp Caverns", "B");
            Add("mire", "Tenebrous Quagmire", "A");
            Add("dampcavesimple", "Abyssal Depths", "C");
            Add("shipgraveyard", "Siren\'s Call", "A");
            Add("rootjungle", "Sundered Grove", "B");
            Add("repurposedcrater", "Repurposed Crater", "C");
            Add("sanctum", "Lurid Basilica", "B");
            Add("skymeadow", "Sky Meadow", "B");
            Add("helminthroost", "Helminth Hatchery", "D");
            Add("lemuriantemple", "Reformed Altar", "D");
            Add("habitat", "Treeborn Colony", "A");
            Add("habitatfall", "Golden Dieback", "A");

            // DontDestroyOnLoad keeps the monitor alive across stage loads, so its Update keeps
            // polling every scene that loads later.
            GameObject monitor = new GameObject("melreVex Newt Altar Scene Monitor");
            UnityEngine.Object.DontDestroyOnLoad(monitor);
            monitor.AddComponent<SceneMonitor>();
            RaldaLio.Log.Info("Newt Altar: persistent stage monitor installed.");
        }
        /// <summary>
        /// Uses activeInHierarchy, so an altar that is active itself but sits under an inactive
        /// parent counts as absent.
        /// </summary>
        private static bool IsPresent(AltarCandidate candidate) =>
            candidate != null && candidate.gameObject != null && candidate.gameObject.activeInHierarchy;

        /// <summary>
        /// Activates the altar and network-spawns it if needed. When a parent stays inactive, it
        /// logs and returns before any network spawn. A netId of 0 is treated as not yet spawned,
        /// so an already spawned altar is not spawned again. Spawn exceptions are logged, not
        /// rethrown, so the calling coroutine continues.
        /// </summary>
        private static void EnsureSpawned(AltarCandidate candidate, Scene scene)
        {
            GameObject altar = candidate.gameObject;
            if (altar == null) return;
            altar.SetActive(true);
            if (!altar.activeInHierarchy)
            {
                RaldaLio.Log.Warning("Newt Altar: '" + candidate.letter + "' cannot activate because its parent is inactive: " + candidate.hierarchy);
                return;
            }
            NetworkIdentity identity = altar.GetComponent<NetworkIdentity>();
            if (identity != null && identity.netId.Value == 0U)
            {
                try { NetworkServer.Spawn(altar); RaldaLio.Log.Info("Newt Altar: requested network spawn for '" + candidate.letter + "'."); }
                catch (Exception ex) { RaldaLio.Log.Warning("Newt Altar: network spawn of '" + candidate.letter + "' failed: " + ex); }
            }
            RaldaLio.Log.Info("Newt Altar: ensured '" + candidate.letter + "' at " + candidate.position.ToString("F2") + " on '" + scene.name + "', active=" + altar.activeInHierarchy + ", hasNetworkIdentity=" + (identity != null) + ".");
        }

        /// <summary>
        /// The caller captures localRotation before activating the altar. This sets it right away,
        /// waits one frame, then sets it again and logs how far the rotation had drifted (the angle
        /// between the two). Last, it registers the altar with the placement editor. It stops
        /// quietly if the altar is gone or inactive, or if the scene has unloaded during the wait.
        /// </summary>
        private static IEnumerator RestoreSceneRotation(AltarCandidate candidate, Quaternion originalLocalRotation, Scene scene)
        {
            GameObject altar = candidate.gameObject;
            if (altar == null || !altar.activeInHierarchy) yield break;
            // Some scene authoring initializes interactable representations in Awake.
            // Restore after any current frame's initialization has completed.
            altar.transform.localRotation = originalLocalRotation;
            yield return null;
            if (altar == null || !scene.IsValid() || !scene.isLoaded || !altar.activeInHierarchy) yield break;
            Quaternion beforeRestore = altar.transform.localRotation;
            float correction = Quaternion.Angle(beforeRestore, originalLocalRotation);
            altar.transform.localRotation = originalLocalRotation;
            RaldaLio.Log.Info("Newt Altar: rotation for '" + candidate.letter + "' on '" + scene.name + "' restored to scene-authored local rotation " + originalLocalRotation.eulerAngles.ToString("F1") + " (initialisation deviation " + correction.ToString("F1", CultureInfo.InvariantCulture) + " degrees).");
            string label = "Newt Altar " + candidate.letter;
            InteractablePlacementEditor.Register(altar, label, "Stages - Newt Altars - " + label, true);
        }

        /// <summary>
        /// Collects every altar listed in any SceneObjectToggleGroup entry, including inactive
        /// children. CheckAltars leaves these out of the removal roll, so the group's own selection
        /// is not disturbed.
        /// </summary>
        private static HashSet<GameObject> GetToggleGroupAltarObjects(Scene scene)
        {
            HashSet<GameObject> objects = new HashSet<GameObject>();
            if (!scene.IsValid() || !scene.isLoaded) return objects;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (!root) continue;
                foreach (SceneObjectToggleGroup group in root.GetComponentsInChildren<SceneObjectToggleGroup>(true))
                {
                    if (!group || group.toggleGroups == null) continue;
                    foreach (var activeGroup in group.toggleGroups)
                    {
                        if (activeGroup.objects == null) continue;
                        foreach (GameObject obj in activeGroup.objects) if (IsAltar(obj)) objects.Add(obj);
                    }
                }
            }
            return objects;
        }

        /// <summary>
        /// Removes characters that would break a config key: equals sign, newline, tab, backslash,
        /// quotes and square brackets. For example, "Pretenders' Precipice" becomes the key
        /// "Pretenders Precipice - Preferred Letter". Calling this again for the same scene
        /// replaces the stored entry.
        /// </summary>
        private static void Add(string scene, string displayName, string letter)
        {
            string safe = displayName;
            foreach (char c in new[] {'=','\n','\t','\\','"','\'','[',']'}) safe = safe.Replace(c.ToString(), "");
            stages[scene] = ConfigManager.Bind(Section, safe + " - Preferred Letter", letter, "Diagnostic letter of the Newt Altar to guarantee when Spawn Mode is 1 Specific. Use Debug > Newt Altar - Show Location Markers to identify positions. Letters can change if the game's stage objects change; blank disables the specific guarantee for this stage.");
        }

        private static bool IsAltar(GameObject obj)
        {
            if (obj == null) return false;
            string name = obj.name;
            // The prefixes are matched ignoring case. A name such as "newtstatue (1)" matches.
            return name.StartsWith("NewtStatue", StringComparison.OrdinalIgnoreCase) || name.StartsWith("NewtAltar", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Newt Altar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up to the root and then reverses, giving a root-first path such as
        /// "Root/Group/NewtAltar". This path is the primary sort key for letters.
        /// </summary>
        private static string Hierarchy(Transform transform)
        {
            List<string> parts = new List<string>();
            for (Transform cursor = transform; cursor != null; cursor = cursor.parent) parts.Add(cursor.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Bijective base 26. For 0 to 25 the result is A to Z. For 26: 26%26=0 gives "A", index
        /// becomes 0, then "A" is prefixed to give "AA", index becomes -1 and the loop stops. 27
        /// gives "AB" the same way.
        /// </summary>
        private static string Letter(int index)
        {
            string letter = "";
            do { letter = ((char)('A' + index % 26)) + letter; index = (index / 26) - 1; }
            while (index >= 0);
            return letter;
        }

        /// <summary>
        /// Scans every transform, including inactive ones, so altars vanilla left disabled are
        /// still candidates. Returns an empty list for an invalid or unloaded scene.
        /// </summary>
        internal static List<AltarCandidate> GetCandidates(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return new List<AltarCandidate>();
            List<AltarCandidate> raw = new List<AltarCandidate>();
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (!root) continue;
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    if (!t || !IsAltar(t.gameObject)) continue;
                    raw.Add(new AltarCandidate { gameObject = t.gameObject, position = t.position, hierarchy = Hierarchy(t) });
                }
            }
            List<AltarCandidate> unique = new List<AltarCandidate>();
            HashSet<string> positions = new HashSet<string>(StringComparer.Ordinal);
            // Letters depend on this order: ordinal hierarchy path, then x, then z. Renaming or
            // reparenting scene objects can shift which altar gets which letter.
            foreach (AltarCandidate altar in raw.OrderBy(c => c.hierarchy, StringComparer.Ordinal).ThenBy(c => c.position.x).ThenBy(c => c.position.z))
            {
                Vector3 p = altar.position;
                // Invariant culture keeps the key the same whatever the locale's decimal
                // separator. Rounding to two decimals merges objects at effectively the same spot,
                // and the first one in sort order wins.
                string key = p.x.ToString("F2", CultureInfo.InvariantCulture) + "," + p.y.ToString("F2", CultureInfo.InvariantCulture) + "," + p.z.ToString("F2", CultureInfo.InvariantCulture);
                if (!positions.Add(key)) continue;
                // The letter comes from the count of altars kept so far, so letters have no gaps
                // even when duplicates are skipped.
                altar.letter = Letter(unique.Count);
                unique.Add(altar);
            }
            return unique;
        }

        private sealed class SceneMonitor : MonoBehaviour
        {
            /// <summary>
            /// Uses unscaled time, so polling continues while game time is paused or slowed.
            /// </summary>
            private float nextCheck;
            /// <summary>
            /// Handles of scenes that are finished (started or Vanilla) and are not rechecked while
            /// they stay loaded.
            /// </summary>
            private readonly HashSet<int> completedHandles = new HashSet<int>();
            /// <summary>
            /// Makes sure each waiting message is logged only once per scene handle.
            /// </summary>
            private readonly HashSet<int> reportedWaits = new HashSet<int>();
            private void Update()
            {
                if (Time.unscaledTime < nextCheck) return;
                nextCheck = Time.unscaledTime + 0.5f;
                HashSet<int> loadedHandles = new HashSet<int>();
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    Scene scene = SceneManager.GetSceneAt(i);
                    if (!scene.IsValid() || !scene.isLoaded || !NewtAltar.stages.ContainsKey(scene.name)) continue;
                    loadedHandles.Add(scene.handle);
                    if (completedHandles.Contains(scene.handle)) continue;
                    // Vanilla marks the scene complete. Switching modes later has no effect until
                    // the stage loads again.
                    if (ConfigManager.Get(NewtAltar.mode) == SpawnMode.Vanilla)
                    {
                        if (reportedWaits.Add(scene.handle)) RaldaLio.Log.Info("Newt Altar: '" + scene.name + "' uses Vanilla mode; no changes.");
                        completedHandles.Add(scene.handle);
                    }
                    else if (Tweaks.DebugStuff.NewtAltarLocations.DisableGuaranteesDuringMapping)
                    {
                        if (reportedWaits.Add(scene.handle)) RaldaLio.Log.Warning("Newt Altar: '" + scene.name + "' guarantee DISABLED by debug mapping setting.");
                    }
                    else if (!NetworkServer.active)
                    {
                        if (reportedWaits.Add(scene.handle)) RaldaLio.Log.Info("Newt Altar: awaiting NetworkServer on '" + scene.name + "'.");
                    }
                    else if (NewtAltar.GetCandidates(scene).Count == 0) continue;
                    else
                    {
                        // The handle is marked before the coroutine starts, so each loaded scene
                        // gets at most one CheckAltars run.
                        completedHandles.Add(scene.handle);
                        RaldaLio.Log.Info("Newt Altar: starting stage presence check on '" + scene.name + "'.");
                        StartCoroutine(NewtAltar.CheckAltars(scene));
                    }
                }
                // Drops handles of unloaded scenes so both sets stay limited to scenes that are
                // currently loaded.
                completedHandles.RemoveWhere(handle => !loadedHandles.Contains(handle));
                reportedWaits.RemoveWhere(handle => !loadedHandles.Contains(handle));
            }
        }

        private static IEnumerator CheckAltars(Scene scene)
        {
            // The delay gives the scene time to settle. Every gate is checked again afterwards
            // because the server, the scene or the config may have changed during the wait.
            yield return new WaitForSeconds(0.5f);
            if (!NetworkServer.active || !scene.IsValid() || !scene.isLoaded || ConfigManager.Get(mode) == SpawnMode.Vanilla || DebugStuff.NewtAltarLocations.DisableGuaranteesDuringMapping) yield break;
            List<AltarCandidate> candidates = NewtAltar.GetCandidates(scene);
            // Up to 12 more tries at 0.5 s each, about 6 s in total, before giving up with a
            // warning.
            for (int attempt = 0; attempt < 12 && candidates.Count == 0; attempt++)
            {
                yield return new WaitForSeconds(0.5f);
                if (!scene.IsValid() || !scene.isLoaded) yield break;
                candidates = NewtAltar.GetCandidates(scene);
            }
            if (candidates.Count == 0) { RaldaLio.Log.Warning("Newt Altar: no candidate positions in scene '" + scene.name + "'."); yield break; }
            SpawnMode currentMode = ConfigManager.Get(mode);
            // Normalized so that " b " matches letter "B". A null entry becomes blank, which turns
            // off the OneSpecific guarantee below.
            string wanted = (ConfigManager.Get(stages[scene.name]) ?? "").Trim().ToUpperInvariant();
            AltarCandidate preferred = candidates.FirstOrDefault(c => c.letter == wanted);
            int presentBefore = candidates.Count(c => NewtAltar.IsPresent(c));
            RaldaLio.Log.Info("Newt Altar: scene='" + scene.name + "', mode=" + currentMode + ", preferred=" + wanted + ", discovered=" + candidates.Count + ", present=" + presentBefore + ".");

            if (currentMode == SpawnMode.AtLeast1)
            {
                if (presentBefore == 0)
                {
                    // The integer overload of Random.Range excludes its upper bound, so any index
                    // from 0 to Count-1 can be chosen.
                    AltarCandidate assigned = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    // Captured before activation so RestoreSceneRotation can undo any change made
                    // during initialization.
                    Quaternion sceneRotation = assigned.gameObject.transform.localRotation;
                    NewtAltar.EnsureSpawned(assigned, scene);
                    // Yielding the nested enumerator makes Unity run it as a sub-coroutine, and
                    // this coroutine waits until it finishes.
                    yield return NewtAltar.RestoreSceneRotation(assigned, sceneRotation, scene);
                    yield break;
                }
                yield break;
            }

            // A blank preferred letter leaves the stage entirely to vanilla.
            if (currentMode != SpawnMode.OneSpecific || wanted.Length == 0) yield break;
            if (preferred == null)
            {
                RaldaLio.Log.Warning("Newt Altar: preferred '" + wanted + "' not found on '" + scene.name + "'. Found: " + string.Join(",", candidates.Select(c => c.letter).ToArray()));
                yield break;
            }
            if (!IsPresent(preferred))
            {
                Quaternion sceneRotation = preferred.gameObject.transform.localRotation;
                NewtAltar.EnsureSpawned(preferred, scene);
                yield return NewtAltar.RestoreSceneRotation(preferred, sceneRotation, scene);
            }
            else RaldaLio.Log.Info("Newt Altar: preferred '" + wanted + "' already present; no duplicate spawned.");

            // With a chance of 0.25, each other eligible altar is kept with a probability of about
            // 25%. With 0, every such altar is deactivated.
            float chance = Mathf.Clamp01(ConfigManager.Get(permanentChance));
            HashSet<GameObject> toggleGroupAltars = NewtAltar.GetToggleGroupAltarObjects(scene);
            foreach (AltarCandidate other in candidates)
            {
                // Leaves out the preferred altar, altars that are already absent, and altars that
                // belong to toggle groups.
                if (other == preferred || !NewtAltar.IsPresent(other) || toggleGroupAltars.Contains(other.gameObject)) continue;
                bool keep = UnityEngine.Random.value < chance;
                RaldaLio.Log.Info("Newt Altar: extra permanent '" + other.letter + "' on '" + scene.name + "' rolled " + (keep ? "keep" : "remove") + " (chance " + chance.ToString("P0", CultureInfo.InvariantCulture) + ").");
                if (!keep) other.gameObject.SetActive(false);
            }
        }
    }
}
