/*
 * Keeps the altar skeleton in supported scenes present and active even when unlockable or
 * expansion checks would hide, destroy or deactivate it, and drops random hex-tier items when it
 * dies. Init binds settings, drops three stale config keys, and patches the skeleton's death
 * state, an unlockable filter, and three game types found by name. Scene-load and post-populate
 * events schedule a restore pass that CheckPendingScene runs a few fixed updates later. Rewarded
 * holds the instance IDs of skeletons already handled, so each one pays out at most once per run;
 * it is cleared when the run is destroyed.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Destructible;
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages.Stage2
{
    internal static class WetlandAspect
    {
        private static ConfigEntry<bool> enabled, hexes;
        private static ConfigEntry<float> chance, offsetX, offsetY, offsetZ;
        private static ConfigEntry<int> hexesPerPlayer;
        /// <summary>
        /// BeforeAltarDeath adds IDs here, and RestoreSkeletons skips any object already listed.
        /// </summary>
        private static readonly HashSet<int> Rewarded = new();
        /// <summary>
        /// Caches tier names that Items has already resolved, so Enum.TryParse runs once per name.
        /// </summary>
        private static readonly Dictionary<string, ItemTier> Tiers = new();
        /// <summary>
        /// Extra scene names, matched case-insensitively, mapped to a check that decides whether
        /// the altar behaviour applies there.
        /// </summary>
        private static readonly Dictionary<string, Func<bool>> AdditionalScenes = new(StringComparer.OrdinalIgnoreCase);
        private static Scene pendingScene;
        /// <summary>
        /// Counts the fixed updates left before RestoreSkeletons runs for pendingScene; -1 means
        /// nothing is scheduled.
        /// </summary>
        private static int pendingUpdates = -1;

        internal static void Init()
        {
            const string s = "Stages - Stage 2 - Wetland Aspect - Nkuhana Altar";

            enabled = ConfigManager.BindBool(s, "Enabled", true, "Keep N'kuhana's altar skeleton available and add hex rewards when it is destroyed.");
            chance = StageFeatureSpawnHelper.Percent(s, "Reward Chance (%)", 100f, "Chance per altar destruction to drop the configured rewards.");
            hexes = ConfigManager.BindBool(s, "Drop Random Hexes", true, "Drop random hexes for each participating player when the skeleton is destroyed.");
            hexesPerPlayer = ConfigManager.Bind(s, "Hexes Per Player", 3, new ConfigDescription("Random hex drops per participating player.", new AcceptableValueRange<int>(0, 100)));
            offsetX = ConfigManager.Bind(s, "Drop Offset X", 0f, "Horizontal X offset for the hex drops.");
            offsetY = ConfigManager.Bind(s, "Drop Offset Y", 2f, "Height offset for the hex drops.");
            offsetZ = ConfigManager.Bind(s, "Drop Offset Z", 0f, "Horizontal Z offset for the hex drops.");

            // Reads ConfigFile's orphaned-entry dictionary by reflection. Any of the three
            // obsolete keys found there is removed, and the file is saved only if at least one was
            // actually present.
            var orphans = ReflectionTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                .GetValue(ConfigManager.SettingsFile(s), null) as IDictionary<ConfigDefinition, string>;
            bool removedOrphans = false;
            if (orphans != null)
                foreach (string key in new[] { "Drop Random Pages", "Drop Missing Ntorment Books", "Page Count" })
                    removedOrphans |= orphans.Remove(new ConfigDefinition(s, key));
            if (removedOrphans) ConfigManager.SettingsFile(s).Save();
            var harmony = new Harmony("quameTia.sybeVia.Stages.WetlandAspect");
            harmony.Patch(ReflectionTools.Method(typeof(AltarSkeletonDeath), "OnEnter"), prefix: new(typeof(WetlandAspect), nameof(BeforeAltarDeath)));
            // A postfix, so it can only overrule a false result from the filter.
            harmony.Patch(ReflectionTools.Method(typeof(GameObjectUnlockableFilter), "ShouldShowGameObject"),
                postfix: new(typeof(WetlandAspect), nameof(AfterShouldShowGameObject)));
            // These types are looked up by name; if a type or method is missing, PatchRuntime logs
            // a warning and the other hooks still apply.
            PatchRuntime(harmony, "RoR2.DestroyIfNoUnlockable", "Awake", nameof(BeforeUnlockableDestruction));
            // The second method is a finalizer, so the original pairs array is restored even if
            // CheckAgainstUnlockables throws.
            PatchRuntime(harmony, "RoR2.HideObjectsIfUnlockable", "CheckAgainstUnlockables", nameof(BeforeHideObjects), nameof(AfterHideObjects));
            PatchRuntime(harmony, "RoR2.GameObjectExpansionActivator", "ActivateOrDeactivateGameObject", nameof(BeforeExpansionActivation));
            SceneManager.sceneLoaded += (scene, mode) => ScheduleCheck(scene);
            SceneDirector.onPostPopulateSceneServer += director => ScheduleCheck(director.gameObject.scene);
            RoR2Application.onFixedUpdate += CheckPendingScene;
            Run.onRunDestroyGlobal += run => { Rewarded.Clear(); pendingUpdates = -1; };
        }

        private static void PatchRuntime(Harmony harmony, string typeName, string methodName,
            string prefix, string? finalizer = null)
        {
            try
            {
                // Searches the assembly that defines Run; GetType returns null when the name is
                // absent, which leads to the warning below.
                var type = typeof(Run).Assembly.GetType(typeName);
                var method = type == null ? null : ReflectionTools.Method(type, methodName);
                if (method == null) { Log.Warning($"Wetland altar: visibility hook unavailable: {typeName}.{methodName}"); return; }
                harmony.Patch(method,
                    prefix: new(typeof(WetlandAspect), prefix),
                    finalizer: finalizer == null ? null : new(typeof(WetlandAspect), finalizer));
            }
            catch (Exception ex) { Log.Warning($"Wetland altar: visibility hook failed for {typeName}: {ex.Message}"); }
        }

        private static List<ItemIndex> Items(string tierName)
        {
            // A name that is neither cached nor an ItemTier member yields an empty pool, which
            // Drop reports as a warning.
            if (!Tiers.TryGetValue(tierName, out var tier) && !Enum.TryParse(tierName, out tier)) return new();
            if (!Tiers.ContainsKey(tierName)) Tiers[tierName] = tier;
            var result = new List<ItemIndex>();
            // The pool is rebuilt on every call. It keeps only defs of the tier that
            // SpawnRequirements allows and the current run has available, and it needs
            // Run.instance.
            foreach (var idx in ItemCatalog.allItems)
            {
                var def = ItemCatalog.GetItemDef(idx);
                if (def && def.tier == tier && SpawnRequirements.ItemAllowed(def) && Run.instance.IsItemAvailable(idx)) result.Add(idx);
            }
            return result;
        }
        private static void Drop(List<ItemIndex> pool, int count, Vector3 position, Xoroshiro128Plus rng)
        {
            if (count <= 0) return;
            if (pool.Count == 0) { Log.Warning("Wetland altar: no available items for this reward tier."); return; }
            for (int i = 0; i < count; i++)
            {
                // Picks with replacement, so the same item can drop several times.
                var index = pool[rng.RangeInt(0, pool.Count)];
                // Each droplet's throw is turned a further 137.5° around the vertical axis. For
                // example, droplets 0 to 3 land at 0°, 137.5°, 275° and 412.5° (which is 52.5°),
                // so the drops fan out instead of stacking.
                var impulse = Quaternion.AngleAxis(i * 137.5f, Vector3.up) * new Vector3(3, 8, 0);
                PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo()
                {
                    pickup = new(PickupCatalog.FindPickupIndex(index)),
                    position = position,
                    rotation = Quaternion.identity,
                }, position, impulse);
            }
        }

        /// <summary>
        /// Has no server check, so the visibility hooks that use it also act on clients.
        /// </summary>
        private static bool HexRewardsEnabled() => Run.instance && ConfigManager.Get(enabled) && ConfigManager.Get(hexes) && SpawnRequirements.ExpansionEnabled("DLC4");
        internal static void RegisterScene(string scene, Func<bool> enabled) => AdditionalScenes[scene] = enabled;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so "foggyswamp" always qualifies, while other scenes
        /// qualify only if registered and their check returns true.
        /// </summary>
        private static bool IsSupportedScene(string scene) => scene == "foggyswamp" ||
            AdditionalScenes.TryGetValue(scene, out var enabled) && enabled();
        internal static bool IsSkeletonDeath(CharacterDeathBehavior death) => death &&
            death.deathState.stateType == typeof(AltarSkeletonDeath);
        private static bool IsSkeletonObject(GameObject target)
        {
            if (!target || !IsSupportedScene(target.scene.name)) return false;
            // Includes inactive children, then falls back to the nearest CharacterDeathBehavior
            // among the parents.
            foreach (var death in target.GetComponentsInChildren<CharacterDeathBehavior>(true))
                if (IsSkeletonDeath(death)) return true;
            return IsSkeletonDeath(target.GetComponentInParent<CharacterDeathBehavior>());
        }
        private static void AfterShouldShowGameObject(GameObjectUnlockableFilter __instance, ref bool __result)
        {
            if (!__result && HexRewardsEnabled() && IsSkeletonObject(__instance.gameObject)) __result = true;
        }
        /// <summary>
        /// Returning false skips the original Awake, so that component never destroys the skeleton.
        /// </summary>
        private static bool BeforeUnlockableDestruction(Component __instance) =>
            !HexRewardsEnabled() || !IsSkeletonObject(__instance.gameObject);
        private static bool BeforeExpansionActivation(GameObject obj)
        {
            if (!HexRewardsEnabled() || !IsSkeletonObject(obj)) return true;
            // Forces the skeleton on and skips the original, whatever its expansion setting says.
            obj.SetActive(true);
            return false;
        }
        /// <summary>
        /// Builds a copy of pairs without the skeleton entries and swaps it in for the original
        /// call, keeping the full array in __state. When nothing is removed, __state stays null and
        /// the finalizer does nothing.
        /// </summary>
        private static void BeforeHideObjects(Component __instance, out Array __state)
        {
            __state = null;
            if (!HexRewardsEnabled()) return;
            var field = ReflectionTools.Field(__instance.GetType(), "pairs");
            if (field?.GetValue(__instance) is not Array original) return;
            var kept = new List<object>();
            foreach (var pair in original)
            {
                var go = pair == null ? null : ReflectionTools.Field(pair.GetType(), "gameObject")?.GetValue(pair) as GameObject;
                if (!IsSkeletonObject(go)) kept.Add(pair);
            }
            if (kept.Count == original.Length) return;
            // Created with the original element type so the reflected field accepts the array.
            var hidden = Array.CreateInstance(original.GetType().GetElementType(), kept.Count);
            for (int i = 0; i < kept.Count; i++) hidden.SetValue(kept[i], i);
            __state = original;
            field.SetValue(__instance, hidden);
        }
        private static void AfterHideObjects(Component __instance, Array __state)
        {
            if (__state != null) ReflectionTools.Field(__instance.GetType(), "pairs")?.SetValue(__instance, __state);
        }

        private static void ScheduleCheck(Scene scene)
        {
            // A later event replaces any pending scene. Scheduling an unsupported scene cancels
            // the pass.
            pendingScene = scene;
            pendingUpdates = IsSupportedScene(scene.name) ? 5 : -1;
        }

        private static void CheckPendingScene()
        {
            // With 5 scheduled, updates one to four decrement the counter to 4, 3, 2 and 1 and
            // return. The fifth update reaches 0 and runs the restore. A second event before then
            // restarts the count.
            if (pendingUpdates < 0 || --pendingUpdates > 0) return;
            pendingUpdates = -1;
            RestoreSkeletons(pendingScene);
        }

        private static void RestoreSkeletons(Scene scene)
        {
            if (!HexRewardsEnabled()) return;

            int found = 0;
            int activated = 0;
            // The true argument includes inactive objects. Skeletons that are in other scenes,
            // already rewarded, or dead are skipped.
            foreach (var death in UnityEngine.Object.FindObjectsOfType<CharacterDeathBehavior>(true))
            {
                if (death.gameObject.scene != scene || !IsSkeletonDeath(death) ||
                    Rewarded.Contains(death.gameObject.GetInstanceID()))
                    continue;

                var health = death.GetComponent<HealthComponent>();
                if (health && !health.alive)
                    continue;

                found++;
                bool wasInactive = !death.gameObject.activeInHierarchy;
                // Walks from the skeleton up to the root and turns on any ancestor that is off,
                // because the object is active in the hierarchy only when every ancestor is.
                for (var t = death.transform; t; t = t.parent)
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                // Counts only skeletons that were inactive before this pass and are active now.
                if (wasInactive && death.gameObject.activeInHierarchy) activated++;
            }

            Log.Info($"Wetland altar: found {found} skeleton(s), restored {activated}.");
            if (found == 0) Log.Warning("Wetland altar: no living altar skeleton found after scene initialisation.");
        }

        private static void BeforeAltarDeath(AltarSkeletonDeath __instance)
        {
            // EntityState's gameObject is read by reflection; a null result stops the method
            // below.
            var go = ReflectionTools.Property(typeof(EntityState), "gameObject")?.GetValue(__instance, null) as GameObject;
            // Rewarded.Add is checked last, so an ID is recorded only when every other condition
            // holds. A repeated death of the same object returns here.
            if (!NetworkServer.active || !Run.instance || !ConfigManager.Get(enabled) || !go || !IsSupportedScene(go.scene.name) ||
                !SpawnRequirements.ExpansionEnabled("DLC4") || !Rewarded.Add(go.GetInstanceID()))
                return;

            try
            {
                // Uses a single draw from the stage rng to seed a private generator for the roll
                // and item picks.
                var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
                // A failed roll still leaves the ID in Rewarded, so the same skeleton is not
                // rolled again.
                if (!StageFeatureSpawnHelper.Roll(ConfigManager.Get(chance), rng)) return;
                var position = go.transform.position + new Vector3(ConfigManager.Get(offsetX), ConfigManager.Get(offsetY), ConfigManager.Get(offsetZ));
                if (ConfigManager.Get(hexes))
                    Drop(Items("Hex"), ConfigManager.Get(hexesPerPlayer) * Run.instance.participatingPlayerCount, position, rng);
            }
            catch (Exception ex) { Log.Warning($"Wetland altar reward failed: {ex}"); }
        }
    }
}
