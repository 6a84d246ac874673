/*
 * Adds up to three lockboxes and a Rusted Key printer to the "sulfurpools" scene. One scene-level
 * callback rolls each lockbox location separately and, with DLC1, may swap a box for the void
 * variant. The printer is a Duplicator that offers the TreasureCache item for one white item.
 */
using BepInEx.Configuration;
using Config;
using UnityEngine;
using RoR2;

namespace Tweaks.Stages.Stage3
{
    internal static class SulfurPools
    {
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> chance;
        private static ConfigEntry<float> voidChance;
        /// <summary>
        /// One settings entry per lockbox, spawned in array order by SpawnLockboxes.
        /// </summary>
        private static StageFeatureSpawnHelper.Settings[] locations;
        private static StageFeatureSpawnHelper.Settings printer;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Stages - Stage 3 - Sulfur Pools - Lockboxes", "Enabled", true, "Add lockboxes at the configured locations.");
            chance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Sulfur Pools - Lockboxes", "Chance Per Lockbox (%)", 100f, "Chance for each of the three lockboxes to spawn. Each rolls separately.");
            voidChance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Sulfur Pools - Lockboxes", "Void Replacement Chance (%)", 15f, "Chance for each spawned lockbox to become a void lockbox.");
            locations = new[]
            {
                Stage3SpawnHelper.Location("Stages - Stage 3 - Sulfur Pools - Lockboxes - 1", "sulfurpools", "Lockbox 1", new Vector3(0.82f, -11.44f, -61.15f)),
                Stage3SpawnHelper.Location("Stages - Stage 3 - Sulfur Pools - Lockboxes - 2", "sulfurpools", "Lockbox 2", new Vector3(-11.63f, -15.98f, -66.88f)),
                Stage3SpawnHelper.Location("Stages - Stage 3 - Sulfur Pools - Lockboxes - 3", "sulfurpools", "Lockbox 3", new Vector3(12.59f, -8.99f, -54.68f))
            };
            StageFeatureSpawnHelper.RegisterScene("sulfurpools", "Sulfur Pools lockboxes", SpawnLockboxes);
            printer = StageFeatureSpawnHelper.BindPrinter("Stages - Stage 3 - Sulfur Pools - Rusted Key Printer", "sulfurpools", "Rusted Key Printer", 32f, -36.1f, 86.62f, -0.02f, -0.99f, 0f);
            StageFeatureSpawnHelper.Register(printer, (settings, rng) => SpawnPrinter());
        }

        /// <summary>
        /// The spawn roll comes first, then the void roll, and the void roll is drawn only when
        /// DLC1 is enabled. At 100% and 15%, all three boxes spawn and each separately has a 15%
        /// chance to be void.
        /// </summary>
        private static void SpawnLockboxes(Xoroshiro128Plus rng)
        {
            if (!ConfigManager.Get(enabled)) return;
            foreach (var settings in locations)
            {
                if (!StageFeatureSpawnHelper.Roll(ConfigManager.Get(chance), rng)) continue;
                string path = SpawnRequirements.ExpansionEnabled("DLC1") && StageFeatureSpawnHelper.Roll(ConfigManager.Get(voidChance), rng) ? "RoR2/DLC1/TreasureCacheVoid/LockboxVoid.prefab" : "RoR2/Base/TreasureCache/Lockbox.prefab";
                StageFeatureSpawnHelper.Spawn(settings, StageFeatureSpawnHelper.LoadPrefab(path));
            }
        }

        private static void SpawnPrinter()
        {
            // Skips when CommandActive is set, unless the printer's SpawnWithCommand entry allows
            // it.
            if (SpawnRequirements.CommandActive && !ConfigManager.Get(printer.SpawnWithCommand)) return;
            var key = Stage3SpawnHelper.Item("TreasureCache");
            // The key item must exist, be allowed, and be available in this run, or no printer
            // appears.
            if (!key || !SpawnRequirements.ItemAllowed(key) || !Run.instance.IsItemAvailable(key.itemIndex)) return;
            StageFeatureSpawnHelper.Spawn(printer, StageFeatureSpawnHelper.LoadPrefab("RoR2/Base/Duplicator/Duplicator.prefab"), instance =>
            {
                var terminal = instance.GetComponent<ShopTerminalBehavior>();
                // Turning off self-generation and the drop table keeps the pickup set below as the
                // one offered.
                terminal.selfGeneratePickup = false;
                terminal.dropTable = null;
                terminal.itemTier = ItemTier.Tier1;
                // Set by member name through the helper to the fixed TreasureCache pickup.
                Stage3SpawnHelper.SetMember(terminal, "Networkpickup", new UniquePickup(PickupCatalog.FindPickupIndex(key.itemIndex)));
                var purchase = instance.GetComponent<PurchaseInteraction>();
                // Priced at one white item.
                purchase.costType = CostTypeIndex.WhiteItem;
                purchase.Networkcost = 1;
            });
        }
    }
}
