/*
 * Places a command-style chest at a fixed point in two stage 3 scenes, with configurable price,
 * rarity weights and drop count. Init binds an optional compatibility toggle, hooks run teardown
 * and registers both scenes through RegisterChest. RegisterChest binds the settings and gives
 * StageFeatureSpawnHelper a callback. At spawn time the callback picks either the large chest or
 * the CommandChest prefab and builds a fresh drop table from the weights. It then copies the large
 * chest's price and turns the spawned object into a command chest. Each drop table it creates is
 * tracked in a static list until the run ends, or is destroyed at once if the spawn fails.
 */
using R2API;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using Config;
using Tweaks.ModCompatibility;
using Tweaks.ModCompatibility.Stages;
using RaldaLio;

namespace Tweaks.Stages.Stage3
{
    internal static class IronAlluvium
    {
        /// <summary>
        /// Stays null unless the LookingGlass module is enabled; the spawn callback then falls back
        /// on !requiresDlc3.
        /// </summary>
        static ConfigEntry<bool> registeredChest;
        const string RegistrationPlugin = "SampleModder.RegisterCommandChest";
        /// <summary>
        /// Tables created during the current run, destroyed by CleanupDropTables or right after a
        /// failed spawn.
        /// </summary>
        static readonly List<BasicPickupDropTable> dropTables = new List<BasicPickupDropTable>();
        /// <summary>
        /// These three arrays are parallel by index: entry i gives the config label, the
        /// BasicPickupDropTable weight field and the Run drop list field for one rarity, so any new
        /// rarity needs an entry at the same position in all three.
        /// </summary>
        static readonly string[] rarities = { "Common", "Uncommon", "Legendary", "Boss", "Lunar", "Void Common", "Void Uncommon", "Void Legendary", "Void Boss" };
        static readonly string[] weightFields = { "tier1Weight", "tier2Weight", "tier3Weight", "bossWeight", "lunarItemWeight", "voidTier1Weight", "voidTier2Weight", "voidTier3Weight", "voidBossWeight" };
        static readonly string[] dropLists = { "availableTier1DropList", "availableTier2DropList", "availableTier3DropList", "availableBossDropList", "availableLunarItemDropList", "availableVoidTier1DropList", "availableVoidTier2DropList", "availableVoidTier3DropList", "availableVoidBossDropList" };

        internal static void Init()
        {
            if (ConfigManager.ModuleEnabled(typeof(LookingGlass))) registeredChest = ConfigManager.BindBool(
                "Mod Compatibility - Interactables - Register Command Chest", "Enabled", true,
                "Use RegisterCommandChest's prefab for guaranteed Command Chests in Iron Alluvium, Iron Auroras and Broadcast Perch when installed. Keeps the stage cost and drop settings. Without it, use a large chest.");
            Run.onRunDestroyGlobal += CleanupDropTables;
            Register("ironalluvium", "Iron Alluvium");
            Register("ironalluvium2", "Iron Auroras");
        }
        /// <summary>
        /// Both scenes share one position and facing; exactPose is false, so Bind receives true for
        /// its two trailing flags.
        /// </summary>
        static void Register(string scene,string title) => RegisterChest($"Stages - Stage 3 - {title} - Command Chest", scene, title,
            new Vector3(-69.37f, 63.67f, 68.14f), 0.75f, -0.65f, true, false);

        internal static void RegisterChest(string section, string scene, string title, Vector3 position,
            float forwardX, float forwardZ, bool requiresDlc3, bool exactPose)
        {
            var settings = StageFeatureSpawnHelper.Bind(section, scene, title + " Command Chest", position.x, position.y, position.z, forwardX, forwardZ, 0, !exactPose, !exactPose);
            var multiplier = ConfigManager.Bind(section, "Cost Multiplier", 3f, new ConfigDescription("Price compared with a normal large chest.", new AcceptableValueRange<float>(0, 100)));
            var count = ConfigManager.Bind(section, "Drops With Command", 3, new ConfigDescription("Number of choice droplets when the Artifact of Command is enabled.", new AcceptableValueRange<int>(1, 100)));
            var snapBase = ConfigManager.BindBool(section, "Snap Chest Base To Ground", true,
                "When Snap To Ground is enabled, align the bottom of the chest model instead of its root pivot. Height Offset is still applied.");
            var weights = new ConfigEntry<float>[rarities.Length];
            // Defaults by index: 0 gives 30, 1 gives 60, 2 gives 10, and every later rarity gives
            // 0, so only Common, Uncommon and Legendary start enabled.
            for (int i = 0; i < weights.Length; i++) weights[i] = ConfigManager.Bind(section + " - Rarity Weights", rarities[i] + " Weight", i == 0 ? 30f : i == 1 ? 60f : i == 2 ? 10f : 0f,
                new ConfigDescription("Relative chance of this rarity. Zero excludes it. Available nonzero weights are normalized; 30/60/10 gives 30% common, 60% uncommon and 10% legendary. All excluded or unavailable means no chest spawns.", new AcceptableValueRange<float>(0, 1000000)));
            StageFeatureSpawnHelper.Register(settings, (spawn, rng) =>
            {
                // A DLC3-only chest is silently skipped when that expansion is off.
                if (requiresDlc3 && !SpawnRequirements.ExpansionEnabled("DLC3")) return;
                var prefab = StageInteractableAssets.Prefab("Chest2");
                // When the toggle is unbound, only callers with requiresDlc3 false default to the
                // registered prefab; even then it is used only if that plugin is loaded.
                var chosen = registeredChest != null ? ConfigManager.Get(registeredChest) : !requiresDlc3;
                var register = chosen && Chainloader.PluginInfos.ContainsKey(RegistrationPlugin);
                var actual = register ? StageInteractableAssets.Prefab("CommandChest") : prefab;
                // The price always comes from the large chest prefab, even when the CommandChest
                // prefab is spawned.
                var referenceCost = prefab.GetComponent<PurchaseInteraction>();
                if (!referenceCost) throw new InvalidOperationException("Large chest purchase component was not found.");
                // A new table is built for each spawn; null means there is no run or every rarity
                // is zero or empty, and then no chest appears.
                var table = CreateDropTable(weights, title);
                if (!table) return;
                var spawned = StageFeatureSpawnHelper.Spawn(spawn, actual, g =>
                {
                    var cost = g.GetComponent<PurchaseInteraction>();
                    if (!cost) throw new InvalidOperationException("Command chest purchase component was not found.");
                    // The price is copied before ScaleCost, so the multiplier starts from the
                    // large chest's price rather than the command chest's own.
                    cost.costType = referenceCost.costType; cost.cost = referenceCost.cost;
                    Stage3SpawnHelper.ScaleCost(g, ConfigManager.Get(multiplier));
                    var chest = g.GetComponent<ChestBehavior>();
                    if (!chest) throw new InvalidOperationException("Command chest behavior was not found.");
                    chest.dropTable = table;
                    if (ConfigManager.Get(spawn.SnapToGround) && ConfigManager.Get(snapBase)) SnapModelBase(g);
                    Stage3SpawnHelper.SetMember(chest, "NetworkisCommandChest", true);
                    // Min and max are set to the same value, so the count is exact: the configured
                    // count with Command, otherwise one.
                    var drops = SpawnRequirements.CommandActive ? ConfigManager.Get(count) : 1;
                    Stage3SpawnHelper.SetMember(chest, "minDropCount", drops);
                    Stage3SpawnHelper.SetMember(chest, "maxDropCount", drops);
                });
                if (!spawned)
                {
                    // The table is untracked and destroyed so a failed spawn leaves no stray asset
                    // behind.
                    dropTables.Remove(table);
                    UnityEngine.Object.Destroy(table);
                }
            });
        }

        /// <summary>
        /// Divides a rarity's weight across its items and clamps negatives to zero; for example,
        /// weight 60 with 30 available items gives 2 per item, and zero items gives 0, which leaves
        /// that rarity out.
        /// </summary>
        internal static float PerItemWeight(float rarityWeight, int availableItems) =>
            availableItems <= 0 ? 0 : Math.Max(0, rarityWeight) / availableItems;

        static BasicPickupDropTable CreateDropTable(ConfigEntry<float>[] weights, string title)
        {
            if (!Run.instance) return null;
            var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            table.name = "melreVex_" + title.Replace(" ", "") + "_CommandChestDrops";
            // Every public float field ending in Weight is zeroed first, so fields not named in
            // weightFields keep no default weight.
            foreach (var field in typeof(BasicPickupDropTable).GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(float) && f.Name.EndsWith("Weight", StringComparison.Ordinal)))
                field.SetValue(table, 0f);
            var valid = false;
            for (var i = 0; i < weights.Length; i++)
            {
                // The Run list is read by name through reflection; a missing field or a
                // non-collection value counts as zero items, which zeroes that rarity.
                var list = AccessTools.Field(typeof(Run), dropLists[i])?.GetValue(Run.instance) as System.Collections.ICollection;
                var itemCount = list?.Count ?? 0;
                var value = PerItemWeight(ConfigManager.Get(weights[i]), itemCount);
                AccessTools.Field(typeof(BasicPickupDropTable), weightFields[i])?.SetValue(table, value);
                valid |= value > 0;
            }
            if (!valid)
            {
                UnityEngine.Object.Destroy(table);
                Log.Warning(title + " command chest skipped: all configured rarities are excluded or unavailable.");
                return null;
            }
            // The table is regenerated from the current run's lists before it is tracked and
            // returned.
            table.RegenerateDropTable(Run.instance);
            dropTables.Add(table);
            return table;
        }

        static void CleanupDropTables(Run run)
        {
            // Each entry is checked because Unity may already have destroyed the object.
            foreach (var table in dropTables)
                if (table) UnityEngine.Object.Destroy(table);
            dropTables.Clear();
        }

        /// <summary>
        /// Finds the lowest corner of the visible meshes along the object's up axis, measured from
        /// its pivot, and shifts the object by that amount; a base 0.5 below the pivot gives lowest
        /// -0.5, so the object moves up 0.5 and its bottom lands where the pivot was.
        /// </summary>
        static void SnapModelBase(GameObject instance)
        {
            var origin = instance.transform.position;
            var up = instance.transform.up.normalized;
            var lowest = float.PositiveInfinity;
            foreach (var filter in instance.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<Renderer>();
                // Meshes that are missing, have no renderer, are disabled or are inactive are
                // skipped, so hidden parts do not affect the base.
                if (!mesh || !renderer || !renderer.enabled || !filter.gameObject.activeInHierarchy) continue;
                var bounds = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the x, y and z signs, which covers all eight box
                    // corners; for example, i = 5 gives (+, -, +).
                    var corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var projected = Vector3.Dot(filter.transform.TransformPoint(corner) - origin, up);
                    lowest = Math.Min(lowest, projected);
                }
            }
            // With no eligible mesh, lowest stays infinite and the object is left where it is.
            if (float.IsInfinity(lowest) || float.IsNaN(lowest)) return;
            instance.transform.position -= up * lowest;
            // Pushes the moved transform to physics at once instead of waiting for the next
            // simulation step.
            Physics.SyncTransforms();
        }
    }
}
