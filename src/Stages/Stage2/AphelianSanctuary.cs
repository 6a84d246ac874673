/*
 * Places a cleansing pool and a Lunar Bud at fixed, configurable spots on the "ancientloft" scene,
 * each registered with the stage spawn helper. After spawning, the Lunar Bud is set to cost lunar
 * coins at the configured amount.
 */
using BepInEx.Configuration;
using Config;
using UnityEngine;
using RoR2;

namespace Tweaks.Stages.Stage2
{
    internal static class AphelianSanctuary
    {
        private static ConfigEntry<int> lunarBudCost;
        internal static void Init()
        {
            var cleanse = StageFeatureSpawnHelper.Bind("Stages - Stage 2 - Aphelian Sanctuary - Cleansing Pool", "ancientloft", "Aphelian Sanctuary Cleansing Pool", -65.98f, 60f, -217.34f, 0f, 1f, 0f);
            // The rng argument is unused; the pool always spawns at its configured place.
            StageFeatureSpawnHelper.Register(cleanse, (settings, rng) => StageFeatureSpawnHelper.Spawn(settings, StageFeatureSpawnHelper.LoadPrefab("RoR2/Base/ShrineCleanse/ShrineCleanse.prefab")));

            var lunar = StageFeatureSpawnHelper.Bind("Stages - Stage 2 - Aphelian Sanctuary - Lunar Bud", "ancientloft", "Aphelian Sanctuary Lunar Bud", -69.58f, 80.17f, 221.61f, 0f, 1f, 0f);
            lunarBudCost = ConfigManager.Bind("Stages - Stage 2 - Aphelian Sanctuary - Lunar Bud", "Lunar Coin Cost", 0, new ConfigDescription("Lunar coin cost for this fixed Lunar Bud; 0 makes it free.", new AcceptableValueRange<int>(0, 1000)));
            StageFeatureSpawnHelper.Register(lunar, (settings, rng) => StageFeatureSpawnHelper.Spawn(settings, StageFeatureSpawnHelper.LoadPrefab("RoR2/Base/LunarChest/LunarChest.prefab"), instance =>
            {
                var purchase = instance.GetComponent<PurchaseInteraction>();
                // Throws rather than spawning a Bud whose cost could not be changed.
                if (!purchase) throw new System.InvalidOperationException("Lunar Bud has no purchase component.");
                purchase.costType = CostTypeIndex.LunarCoin;
                // Set through the networked Networkcost setter; 0 makes the Bud free.
                purchase.Networkcost = ConfigManager.Get(lunarBudCost);
            }));
        }
    }
}
