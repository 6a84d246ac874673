/*
 * Places an Altar of Gold on the "wispgraveyard" scene. When a spawned altar is bought, it may
 * also drop a fragment pickup offering copies of items the buyer holds. Harmony passes a flag from
 * a prefix to a postfix on PurchaseInteraction.OnInteractionBegin. A tracked altar that was
 * available before the interaction and is not available afterwards counts as bought. Rewarded
 * allows one fragment per altar. Both sets clear when a run is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RaldaLio;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace Tweaks.Stages.Stage3
{
    internal static class ScorchedAcres
    {
        /// <summary>
        /// Purchase components of the altars spawned here; only these trigger a fragment.
        /// </summary>
        private static readonly HashSet<PurchaseInteraction> Altars = new HashSet<PurchaseInteraction>();
        /// <summary>
        /// Altars that have already produced a fragment attempt.
        /// </summary>
        private static readonly HashSet<PurchaseInteraction> Rewarded = new HashSet<PurchaseInteraction>();
        private static ConfigEntry<bool> fragment;
        private static ConfigEntry<float> fragmentChance;
        private static ConfigEntry<int> level;

        internal static void Init()
        {
            var altar = StageFeatureSpawnHelper.Bind("Stages - Stage 3 - Scorched Acres - Altar Of Gold", "wispgraveyard", "Altar Of Gold", -450.73f, 154.89f, 234.07f, 0f, 1f, 0f);
            fragment = ConfigManager.BindBool("Stages - Stage 3 - Scorched Acres - Altar Of Gold", "Drop Aurelionite Fragment", true, "Buying this altar also drops a fragment offering copies of the buyer's items. Excludes lunar and void items.");
            fragmentChance = StageFeatureSpawnHelper.Percent("Stages - Stage 3 - Scorched Acres - Altar Of Gold", "Fragment Drop Chance (%)", 100f, "Chance to drop the additional fragment when the altar is purchased.");
            level = ConfigManager.Bind("Stages - Stage 3 - Scorched Acres - Altar Of Gold", "Fragment Level", 3, new ConfigDescription("Fragment level: 1 chooses one item, 2 chooses two, and 3 chooses three.", new AcceptableValueRange<int>(1, 3)));
            StageFeatureSpawnHelper.Register(altar, (spawn, rng) => StageFeatureSpawnHelper.Spawn(spawn, StageInteractableAssets.Interactable("ShrineGoldshores", "RoR2.PortalStatueBehavior"), instance =>
            {
                Stage3SpawnHelper.ScaleCost(instance, 1f);
                Altars.Add(instance.GetComponent<PurchaseInteraction>());
            }));
            var harmony = new Harmony("quameTia.sybeVia.Stages.ScorchedAcres");
            harmony.Patch(ReflectionTools.Method(typeof(PurchaseInteraction), "OnInteractionBegin"), prefix: new HarmonyMethod(typeof(ScorchedAcres), nameof(BeforePurchase)), postfix: new HarmonyMethod(typeof(ScorchedAcres), nameof(AfterPurchase)));
            Run.onRunDestroyGlobal += _ => { Altars.Clear(); Rewarded.Clear(); };
        }

        /// <summary>
        /// The flag is set only on the server, during a run, for a tracked altar that is still
        /// available.
        /// </summary>
        private static void BeforePurchase(PurchaseInteraction __instance, out bool __state)
        {
            __state = NetworkServer.active && Run.instance && Altars.Contains(__instance) && __instance.available;
        }

        private static void AfterPurchase(PurchaseInteraction __instance, Interactor activator, bool __state)
        {
            // The DLC2 check matters because the fragment reuses the DLC2 Halcyonite shrine's
            // reward prefab. Rewarded.Add returns false for an altar already handled, so repeats
            // stop here.
            if (!__state || __instance.available || !ConfigManager.Get(fragment) || !SpawnRequirements.ExpansionEnabled("DLC2") || !Rewarded.Add(__instance)) return;
            try
            {
                // A separate generator seeded from the run's treasure rng drives both the chance
                // roll and the shuffle.
                var rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
                if (!StageFeatureSpawnHelper.Roll(ConfigManager.Get(fragmentChance), rng)) return;
                // The interactor may have no body or inventory; then no fragment drops.
                var buyer = activator ? activator.GetComponent<CharacterBody>() : null;
                if (!buyer || !buyer.inventory) return;
                DropFragment(buyer.inventory, __instance.transform.position + Vector3.up * 2f, rng);
            }
            catch (Exception exception) { Log.Warning("Altar of Gold fragment failed: " + exception.Message); }
        }

        private static bool Eligible(ItemDef item)
        {
            // Allows white, green, red and boss tiers plus a tier whose name is "FoodTier". Lunar
            // and void tiers are never listed.
            return item && SpawnRequirements.ItemAllowed(item) && (item.tier == ItemTier.Tier1 || item.tier == ItemTier.Tier2 || item.tier == ItemTier.Tier3 || item.tier == ItemTier.Boss || item.tier.ToString() == "FoodTier");
        }

        /// <summary>
        /// Offers level + 2 choices, cycling through the shuffled kit when it is shorter: level 3
        /// with kit [A, B] gives A, B, A, B, A. An empty kit returns before the modulo, so it never
        /// divides by zero.
        /// </summary>
        private static void DropFragment(Inventory inventory, Vector3 position, Xoroshiro128Plus rng)
        {
            var kit = new List<ItemDef>();
            foreach (var index in ItemCatalog.allItems)
            {
                var item = ItemCatalog.GetItemDef(index);
                if (Eligible(item) && inventory.GetItemCount(index) > 0) kit.Add(item);
            }
            if (kit.Count == 0) { Log.Info("Altar of Gold: buyer has no eligible items for a fragment."); return; }
            Stage3SpawnHelper.Shuffle(kit, rng);
            int count = ConfigManager.Get(level);
            PickupPickerController.Option[] options = new PickupPickerController.Option[count + 2];
            for (int i = 0; i < options.Length; i++) options[i] = new PickupPickerController.Option { available = true, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(kit[i % kit.Count].itemIndex)) };
            var interactable = StageFeatureSpawnHelper.LoadPrefab("RoR2/DLC2/ShrineHalcyonite.prefab").GetComponent<HalcyoniteShrineInteractable>();
            var prefabField = ReflectionTools.Field(typeof(HalcyoniteShrineInteractable), "rewardPickupPrefab");
            var reward = prefabField?.GetValue(interactable) as GameObject;
            // Returns without a drop if the shrine's reward prefab is missing or not allowed.
            if (!StageFeatureSpawnHelper.PrefabAllowed(reward)) return;
            var rewardTier = ReflectionTools.Field(typeof(HalcyoniteShrineInteractable), "rewardDisplayTier")?.GetValue(interactable);
            // The displayed pickup uses the shrine's rewardDisplayTier, falling back to VoidTier3
            // when that field is missing or not an ItemTier.
            var info = new GenericPickupController.CreatePickupInfo { prefabOverride = reward, pickerOptions = options, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(rewardTier is ItemTier ? (ItemTier)rewardTier : ItemTier.VoidTier3)), position = position, rotation = Quaternion.identity };
            GenericPickupController.CreatePickup(ref info);
        }
    }
}
