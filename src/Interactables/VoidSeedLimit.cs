/*
 * Limits how many void seed camps the scene director places on a stage. The limit grows with
 * completed loops and with the void-tier item stacks players hold, and is clamped to a configured
 * maximum. A prefix on PopulateScene counts the camps already in the scene and pushes a Population
 * record. The card-selection event then lowers each seed card's maxSpawnsPerStage to the allowance
 * left, and a finalizer restores the original values and pops the record. Around TrySpawnObject,
 * seed spawns are refused once the scene's count reaches the limit, and each seed spawn that
 * returns an object raises that count.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using RaldaLio;
namespace Tweaks.Interactables {
    using Config = global::Config.ConfigManager;
    internal static class VoidSeedLimit {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<int> baseLimit, perLoop, itemsPerSeed, maximum;
        /// <summary>
        /// Seed camps counted per scene handle, seeded in BeforePopulate and incremented by
        /// AfterSpawn.
        /// </summary>
        private static readonly Dictionary<int, int> Counts = new();
        /// <summary>
        /// Innermost populate in progress on this thread; Previous links form a stack so a nested
        /// PopulateScene restores the outer record.
        /// </summary>
        [ThreadStatic] private static Population active;
        internal static void Init() {
            enabled = Config.BindBool("Interactables - Void Seeds", "Enabled", true, "Enable Void Seed changes.", false);
            baseLimit = Number("Interactables - Void Seeds", "Base Limit", 3, "Maximum void seeds before loop and item bonuses.");
            perLoop = Number("Interactables - Void Seeds", "Additional Seeds Per Loop", 1, "Increase the limit by this amount for each completed loop.");
            itemsPerSeed = Number("Interactables - Void Seeds", "Void Items Per Additional Seed", 5, "Increase the limit by one for every this many void item stacks held by all players combined. Set to 0 to disable this bonus.");
            maximum = Number("Interactables - Void Seeds", "Absolute Maximum", 10, "Highest possible void seed limit, including all bonuses.");
            var patcher = new Harmony("quameTia.sybeVia.Interactables.VoidSeedLimit");
            // AfterPopulate is passed as a finalizer, so it restores cards and pops active even if
            // PopulateScene throws.
            patcher.Patch(ReflectionTools.Method(typeof(SceneDirector), "PopulateScene"), new HarmonyMethod(typeof(VoidSeedLimit), nameof(BeforePopulate)), null, null, new HarmonyMethod(typeof(VoidSeedLimit), nameof(AfterPopulate)));
            SceneDirector.onGenerateInteractableCardSelection += ConfigureCards;
            patcher.Patch(ReflectionTools.Method(typeof(DirectorCore), "TrySpawnObject"), new HarmonyMethod(typeof(VoidSeedLimit), nameof(BeforeSpawn)), new HarmonyMethod(typeof(VoidSeedLimit), nameof(AfterSpawn)));
            // Handles are only valid within a run or scene, so stale counts are dropped.
            Run.onRunDestroyGlobal += _ => Counts.Clear();
            SceneManager.sceneUnloaded += scene => Counts.Remove(scene.handle);
        }
        private static ConfigEntry<int> Number(string section, string key, int value, string description) => Config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(0, 1000)), false);
        private static bool IsSeed(SpawnCard card) => card && ((card.name.StartsWith("iscVoidCamp", StringComparison.OrdinalIgnoreCase) || (card.prefab && card.prefab.name.StartsWith("VoidCamp", StringComparison.OrdinalIgnoreCase))));
        /// <summary>
        /// Worked example: basis 3, two loops at 1 each gives 5; 12 void items at 5 per seed adds
        /// 2, so 7 under a cap of 10. With 40 items the bonus of 8 reaches cap minus limit (5), so
        /// the result is 10.
        /// </summary>
        internal static int CalculateLimit(int basis, int loops, int loopBonus, long voidItems, int perItemBonus, int cap) {
            cap = Math.Max(0, cap);
            // Long arithmetic keeps large loop counts from overflowing; negative totals become 0.
            long limit = Math.Max(0, basis + (long)loops * loopBonus);
            if (limit >= cap) return cap;
            // A perItemBonus of 0 disables the item bonus instead of dividing by zero.
            long itemBonus = perItemBonus > 0 ? Math.Max(0, voidItems) / perItemBonus : 0;
            // The bonus is compared with the remaining headroom rather than added first, so the
            // sum cannot overflow before the cap check.
            return itemBonus >= cap - limit ? cap : (int)(limit + itemBonus);
        }
        private static long TeamVoidItems() {
            long total = 0;
            HashSet<Inventory> seen = new();
            foreach (var controller in PlayerCharacterMasterController.instances) {
                Inventory inventory = controller && controller.master ? controller.master.inventory : null;
                // Controllers sharing one inventory count it once; missing masters are skipped.
                if (!inventory || !seen.Add(inventory)) continue;
                foreach (var item in ItemCatalog.allItems) {
                    var def = ItemCatalog.GetItemDef(item);
                    // Items rejected by SpawnRequirements.ItemAllowed are not counted.
                    if (!def || !SpawnRequirements.ItemAllowed(def)) continue;
                    switch (def.tier) {
                        case ItemTier.VoidTier1:
                        case ItemTier.VoidTier2:
                        case ItemTier.VoidTier3:
                        case ItemTier.VoidBoss: total += inventory.GetItemCountEffective(item); break;
                    }
                }
            }
            return total;
        }
        internal sealed class Population {
            internal Population Previous;
            internal int Scene, Limit;
            internal readonly Dictionary<InteractableSpawnCard, int> Originals = new();
        }
        private static void BeforePopulate(SceneDirector __instance, out Population __state) {
            __state = null;
            // Without these conditions __state stays null, so AfterPopulate does nothing.
            if (!NetworkServer.active || !Run.instance || !Config.Get<bool>(enabled) || !SpawnRequirements.ExpansionEnabled("DLC1")) return;
            var scene = SceneCatalog.mostRecentSceneDef;
            if (!scene || scene.sceneType != SceneType.Stage) return;
            var handle = __instance.gameObject.scene.handle;
            // Existing camps are counted only on the first populate of a scene; later calls reuse
            // the running count.
            if (!Counts.ContainsKey(handle)) {
                int found = 0;
                foreach (var camp in UnityEngine.Object.FindObjectsOfType<CampDirector>()) if (camp.gameObject.scene.handle == handle && camp.gameObject.name.StartsWith("VoidCamp", StringComparison.OrdinalIgnoreCase)) found++;
                Counts.Add(handle, found);
            }
            __state = new() { Previous = active, Scene = handle,
                Limit = CalculateLimit(Config.Get<int>(baseLimit), Run.instance.loopClearCount, Config.Get<int>(perLoop), TeamVoidItems(), Config.Get<int>(itemsPerSeed), Config.Get<int>(maximum)) };
            active = __state;
        }
        private static void ConfigureCards(SceneDirector director, DirectorCardCategorySelection selection) {
            if (active == null || !selection) return;
            foreach (var category in selection.categories)
                foreach (var card in category.cards ?? Array.Empty<DirectorCard>()) {
                    var interactable = card?.GetSpawnCard() as InteractableSpawnCard;
                    if (!IsSeed(interactable)) continue;
                    // Only the first value seen is stored, so a repeated selection cannot record
                    // an already lowered limit.
                    if (!active.Originals.ContainsKey(interactable)) active.Originals.Add(interactable, interactable.maxSpawnsPerStage);
                    // With a limit of 5 and 2 camps present, seed cards allow 3 more; an overrun
                    // count gives 0.
                    interactable.maxSpawnsPerStage = Math.Max(0, active.Limit - Counts[active.Scene]);
                }
        }
        private static void AfterPopulate(Population __state) {
            if (__state == null) return;
            // Cards destroyed since then are skipped.
            foreach (var original in __state.Originals) if (original.Key) original.Key.maxSpawnsPerStage = original.Value;
            active = __state.Previous;
        }
        private static bool BeforeSpawn(DirectorSpawnRequest directorSpawnRequest, out Population __state) {
            // Returning true lets the original method run; only seed cards during an active
            // populate are gated.
            __state = null; if (active == null || !IsSeed(directorSpawnRequest.spawnCard)) return true;
            // Returning false skips TrySpawnObject once the limit is reached; __state hands the
            // record to AfterSpawn.
            __state = active; return Counts[active.Scene] < active.Limit;
        }
        /// <summary>
        /// Only spawns that produced an object raise the count.
        /// </summary>
        private static void AfterSpawn(GameObject __result, Population __state) { if (__state != null && __result) Counts[__state.Scene]++; }
    }
}
