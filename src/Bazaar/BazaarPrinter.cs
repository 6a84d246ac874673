/*
 * Spawns up to two extra 3D printers in the Bazaar on the server. Init binds two spawn slots, a
 * Command toggle and one weight per rarity, then registers AfterStageStart with BazaarSpawnHelper.
 * After a new stage starts, spawning is deferred one frame; each slot rolls its own chance, then
 * picks a rarity by weighted random among tiers that have items this run. The spawned prefab is
 * then set to the rolled tier, with a cost of one item of the matching kind.
 */
using System; using System.Collections; using System.Linq; using System.Reflection; using BepInEx.Configuration;
using HarmonyLib; using RoR2; using UnityEngine; using UnityEngine.Networking;
namespace Tweaks.Bazaar {
    internal static class BazaarPrinter {
        /// <summary>
        /// Names, Tiers and Defaults are parallel arrays: the same index picks a rarity's label,
        /// tier and default weight, and the first four indexes also select a prefab in Paths.
        /// </summary>
        private static readonly string[] Names = {
            "Common", "Uncommon", "Legendary", "Boss", "Lunar",
            "Void Common", "Void Uncommon", "Void Legendary", "Void Boss" };
        private static readonly ItemTier[] Tiers = {
            ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.Lunar,
            ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss };
        /// <summary>
        /// Weights are relative, so they need not add up to 100; by default only Common, Uncommon
        /// and Lunar can appear.
        /// </summary>
        private static readonly float[] Defaults = { 60, 30, 0, 0, 10, 0, 0, 0, 0 };
        private static readonly string[] Paths = {
            "RoR2/Base/Duplicator/Duplicator.prefab",
            "RoR2/Base/DuplicatorLarge/DuplicatorLarge.prefab",
            "RoR2/Base/DuplicatorMilitary/DuplicatorMilitary.prefab",
            "RoR2/Base/DuplicatorWild/DuplicatorWild.prefab" };
        private static BazaarSpawnHelper.Settings settings, second;
        private static ConfigEntry<float>[] weights;
        private static ConfigEntry<bool> spawnWithCommand;
        /// <summary>
        /// Remembers the last handled Stage so a repeated call for the same stage cannot spawn a
        /// second set of printers.
        /// </summary>
        private static Stage lastStage;
        internal static void Init() {
            string section = "Bazaar - 05 Extra Interactables - 02 3D Printer";
            settings = BazaarSpawnHelper.Bind(section, "02 3D Printer", Paths[0],
                75f, -69.6f, -24.4f, -30f, -0.9f, 0f, 0.2f, true, true, 0f,
                "-87.21077, -23.8790131, -5.508073, 7.459107, 167.859955, 357.671783");
            second = BazaarSpawnHelper.BindFormerUnlockOnly("3D Printer 2", Paths[0],
                -71.13f, -24.06f, -34.69f, -0.87f, 0f, 0.5f,
                "-82.3166962, -23.9417515, -5.25380039, 0, 179.886536, 0");
            spawnWithCommand = Config.ConfigManager.BindBool(section, "Spawn With Command", false,
                "Allow the extra Bazaar printer to spawn while the Artifact of Command is enabled.");
            weights = new ConfigEntry<float>[Tiers.Length];
            for (int i = 0; i < weights.Length; i++)
                weights[i] = Config.ConfigManager.Bind(section, Names[i] + " Weight (%)", Defaults[i],
                    "Relative spawn weight for this printer rarity; 0 disables the tier.");
            BazaarSpawnHelper.Register(typeof(BazaarPrinter), nameof(BazaarPrinter), nameof(AfterStageStart));
        }
        private static void AfterStageStart(Stage __instance) {
            // Skips clients, scenes other than the Bazaar, and repeat calls for the stage already
            // handled.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, SpawnPrinter));
        }
        private static void SpawnPrinter() {
            // The Command check covers both slots, so neither printer spawns under Command unless
            // allowed.
            if (SpawnRequirements.CommandActive && !Config.ConfigManager.Get(spawnWithCommand)) return;
            Spawn(settings);
            Spawn(second);
        }
        private static void Spawn(BazaarSpawnHelper.Settings settings) {
            // Each slot rolls independently, so zero, one or both printers may appear.
            if (!BazaarSpawnHelper.Roll(settings)) return;
            float[] adjusted = new float[weights.Length];
            for (int i = 0; i < weights.Length; i++)
                if (SpawnRequirements.PrinterTierAvailable(Tiers[i])) {
                    float weight = Config.ConfigManager.Get(weights[i]);
                    adjusted[i] = float.IsNaN(weight) || float.IsInfinity(weight) ? 0f : Mathf.Max(0f, weight);
                }
            float total = 0f;
            for (int i = 0; i < weights.Length; i++) total += adjusted[i];
            if (total <= 0f) { RaldaLio.Log.Warning("Bazaar 3D Printer: no enabled rarity has a positive weight and available items for this run."); return; }
            // Walks the positive weights, subtracting each from the roll until it drops below
            // zero. With weights 60, 30 and 10 (total 100), a roll of 75 leaves 15 after Common
            // and -15 after Uncommon, so Uncommon is chosen. Because selected is set before the
            // test, a roll equal to the total still ends on the last positive tier.
            float roll = UnityEngine.Random.value * total;
            int selected = -1;
            for (int i = 0; i < weights.Length; i++) {
                if (adjusted[i] <= 0f) continue;
                selected = i; roll -= adjusted[i];
                if (roll < 0f) { selected = i; break; }
            }
            // Only reachable with no positive weight, which the total check already returns on.
            if (selected < 0) return;
            ItemTier tier = Tiers[selected];
            string rarity = Names[selected];
            // Lunar and all void tiers have no entry in Paths and reuse the first prefab.
            string path = selected < 4 ? Paths[selected] : Paths[0];
            BazaarSpawnHelper.Spawn(settings, path, "3D Printer (" + rarity + ")", settings.Position, settings.Forward, instance => {
                ShopTerminalBehavior shop = instance.GetComponent<ShopTerminalBehavior>();
                PurchaseInteraction purchase = instance.GetComponent<PurchaseInteraction>();
                if (shop == null || purchase == null)
                    throw new InvalidOperationException("Printer prefab lacks shop/purchase components.");
                shop.dropTable = null;
                shop.itemTier = tier;
                // The price is a single item; PrinterCostType decides which kind.
                purchase.cost = 1;
                purchase.costType = PrinterCostType(tier);
            });
        }
        /// <summary>
        /// Void tiers cost the same item kind as their normal counterparts; Tier1, VoidTier1 and
        /// any tier not listed fall through to white items.
        /// </summary>
        private static CostTypeIndex PrinterCostType(ItemTier tier) {
            switch (tier) {
                case ItemTier.Tier2:
                case ItemTier.VoidTier2: return CostTypeIndex.GreenItem;
                case ItemTier.Tier3:
                case ItemTier.VoidTier3: return CostTypeIndex.RedItem;
                case ItemTier.Boss:
                case ItemTier.VoidBoss: return CostTypeIndex.BossItem;
                case ItemTier.Lunar: return CostTypeIndex.LunarItemOrEquipment;
                default: return CostTypeIndex.WhiteItem;
            }
        }
    }
}
