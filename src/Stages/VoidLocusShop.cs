/*
 * Builds the Void Locus shop in the voidstage scene. Bind registers config-backed placements for
 * three cauldron-based void pools, a scrapper, four void printers and a return portal, adds their
 * display strings, and patches three PurchaseInteraction methods through Harmony. Each spawn
 * callback waits on VoidLocus.Ready and draws a reward with the rng it is given; ConfigureTerminal
 * then stocks the spawned terminal with that fixed pickup and a cost. The legendary pool can also
 * be paid with one red item. Alternative identifies that pool, CheckAffordability and AfterContext
 * adjust affordability and prompt text, and BeforePurchase swaps in a one-red-item cost for a
 * single interaction, which AfterPurchase reverts.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using static RaldaLio.ReflectionTools;
using static Tweaks.Bazaar.AlternateCauldronCostDisplay;

namespace Tweaks.Stages
{
    internal static class VoidLocusShop
    {
        /// <summary>
        /// Order matters: the index of an item's tier here selects the printer prefab at the same
        /// index in PrinterPrefabs. So VoidTier1 uses Duplicator and VoidBoss uses DuplicatorWild.
        /// </summary>
        private static readonly ItemTier[] VoidTiers =
        {
            ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss
        };

        private static readonly string[] PrinterPrefabs =
        {
            "Duplicator", "DuplicatorLarge", "DuplicatorMilitary", "DuplicatorWild"
        };

        /// <summary>
        /// Read by Alternative on every check, so toggling it affects terminals already spawned.
        /// </summary>
        private static ConfigEntry<bool> redAlternative;
        /// <summary>
        /// Single cauldron clone shared by every pool spawn; it stays null until PreparePool
        /// succeeds.
        /// </summary>
        private static GameObject poolPrefab;
        /// <summary>
        /// Empty component used only as a tag that lets Alternative recognize pool terminals.
        /// </summary>
        internal sealed class PoolMarker : MonoBehaviour { }
        /// <summary>
        /// Name token shared by ConfigureTerminal and Alternative; Alternative uses it to tell the
        /// legendary pool from the other two.
        /// </summary>
        private const string LegendaryPoolName = "MELREVEX_VOID_LEGENDARY_POOL_NAME";

        //Registers the three void item pools, the scrapper, four Void Printers, and the return portal.
        internal static void Bind()
        {
            // Default prices: the common pool takes 2 green items, the uncommon pool 3 white items
            // and the legendary pool 5 green items.
            RegisterPool("Stages - Void Locus - Void Shop - Common Pool",
                "Void Common Pool", ItemTier.VoidTier1, CostTypeIndex.GreenItem, 2,
                -186.74f, 29.39f, 211.01f, 0.87f, -0.49f);
            RegisterPool("Stages - Void Locus - Void Shop - Uncommon Pool",
                "Void Uncommon Pool", ItemTier.VoidTier2, CostTypeIndex.WhiteItem, 3,
                -176.97f, 29.49f, 222.89f, -0.79f, -0.62f);
            RegisterPool("Stages - Void Locus - Void Shop - Legendary Pool",
                "Void Legendary Pool", ItemTier.VoidTier3, CostTypeIndex.GreenItem, 5,
                -162.41f, 29.58f, 233.07f, 0.59f, -0.81f);
            redAlternative = Config.ConfigManager.BindBool("Stages - Void Locus - Void Shop - Legendary Pool",
                "Accept One Legendary Item", true, "Also accept one legendary item. Payment priority: enough green scrap for a trade, one red scrap, green items, then a red item.");
            var scrapper = Location("Stages - Void Locus - Void Shop - Scrapper", "Void Shop Scrapper",
                -144.03f, 29.03f, 245.91f, 0.34f, -0.94f);
            StageFeatureSpawnHelper.Register(scrapper, (spawn, rng) =>
            {
                if (VoidLocus.Ready) StageFeatureSpawnHelper.Spawn(spawn, StageInteractableAssets.Prefab("Scrapper"));
            });
            // Each row is X, Y, Z, forward X and forward Z for one printer, read in order by the
            // loop below.
            float[,] printers =
            {
                { -68.42f, 29.31f, 237.43f, -0.05f, -1f },
                { -83.35f, 29.34f, 243.74f, -0.28f, -0.96f },
                { -101.04f, 29.42f, 248.53f, -0.08f, -1f },
                { -120.53f, 29.49f, 249.24f, 0.13f, -0.99f }
            };
            for (int n = 0; n < 4; n++)
            {
                string name = "Void Printer " + (n + 1);
                string section = "Stages - Void Locus - Void Shop - " + name;
                var spawn = Location(section, name, printers[n, 0], printers[n, 1],
                    printers[n, 2], printers[n, 3], printers[n, 4]);
                // Only printers get this setting; SpawnPrinter reads it when the Artifact of
                // Command is active.
                spawn.SpawnWithCommand = Config.ConfigManager.BindBool(section, "Spawn With Command",
                    false, "Allow this printer to spawn while the Artifact of Command is enabled.");
                StageFeatureSpawnHelper.Register(spawn, SpawnPrinter);
            }
            RegisterReturnPortal();
            R2API.LanguageAPI.Add("MELREVEX_VOID_COMMON_POOL_NAME", "Void Common Pool");
            R2API.LanguageAPI.Add("MELREVEX_VOID_UNCOMMON_POOL_NAME", "Void Uncommon Pool");
            R2API.LanguageAPI.Add(LegendaryPoolName, "Void Legendary Pool");
            R2API.LanguageAPI.Add("MELREVEX_VOID_POOL_RED_OPTION", "or 1 legendary item");
            // A failure here is only logged; RegisterPool calls PreparePool again before each pool
            // spawn.
            RoR2Application.onLoad += () =>
            {
                try { PreparePool(); }
                catch (Exception error)
                {
                    RaldaLio.Log.Warning("Void Locus pool prefab could not be prepared: " + error.Message);
                }
            };
            Register(Alternative);
            var harmony = new Harmony("quameTia.sybeVia.Stages.VoidLocusShop");
            // The prefix can replace the affordability result and skip the original check. The
            // postfix edits the prompt text.
            harmony.Patch(Method(typeof(PurchaseInteraction), "CanBeAffordedByInteractor", new[] { typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(VoidLocusShop), nameof(CheckAffordability)));
            harmony.Patch(Method(typeof(PurchaseInteraction), "GetContextString", new[] { typeof(Interactor) }),
                postfix: new HarmonyMethod(typeof(VoidLocusShop), nameof(AfterContext)));
            // Finalizer restores the terminal's own cost even when the purchase throws.
            harmony.Patch(Method(typeof(PurchaseInteraction), "OnInteractionBegin", new[] { typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(VoidLocusShop), nameof(BeforePurchase)),
                finalizer: new HarmonyMethod(typeof(VoidLocusShop), nameof(AfterPurchase)));
        }

        /// <summary>
        /// Cost type and amount that BeforePurchase replaced, carried as Harmony state to
        /// AfterPurchase.
        /// </summary>
        internal sealed class Payment { internal CostTypeIndex Type; internal int Cost; }

        //Builds the common placement settings for one managed location.
        private static StageFeatureSpawnHelper.Settings Location(string section, string name,
            float x, float y, float z, float fx, float fz, bool snap = true)
        {
            // Every setting is bound under the given section. snap sets the default for both
            // ground snapping and slope alignment, and the return portal passes false.
            return new StageFeatureSpawnHelper.Settings
            {
                SceneName = "voidstage",
                Name = name,
                Enabled = Config.ConfigManager.BindBool(section, "Enabled", true, "Spawn " + name + "."),
                Chance = StageFeatureSpawnHelper.Percent(section, "Spawn Chance (%)", 100, "Chance to spawn this interactable."),
                X = Config.ConfigManager.Bind(section, "Position X", x, "Spawn position on the X axis."),
                Y = Config.ConfigManager.Bind(section, "Position Y", y, "Spawn height."),
                Z = Config.ConfigManager.Bind(section, "Position Z", z, "Spawn position on the Z axis."),
                ForwardX = Config.ConfigManager.Bind(section, "Forward X", fx, "Facing direction on the X axis."),
                ForwardZ = Config.ConfigManager.Bind(section, "Forward Z", fz, "Facing direction on the Z axis."),
                SnapToGround = Config.ConfigManager.BindBool(section, "Snap To Ground", snap, "Place the interactable on the ground."),
                AlignToGround = Config.ConfigManager.BindBool(section, "Align To Ground", snap, "Match the slope of the ground."),
                HeightOffset = Config.ConfigManager.Bind(section, "Height Offset", 0f, "Height above the ground."),
                GroundSearchDistance = Config.ConfigManager.Bind(section, "Ground Search Distance", 12f,
                    new ConfigDescription("Distance above and below the spawn height to search for ground.", new AcceptableValueRange<float>(0.1f, 100f)))
            };
        }

        //Prepares a marked cauldron clone used for the void item pools.
        private static void PreparePool()
        {
            // Returning early keeps a single clone, however often this runs.
            if (poolPrefab) return;
            // ConfigureTerminal requires the clone to carry ShopTerminalBehavior and
            // PurchaseInteraction, and throws otherwise.
            var cauldron = StageFeatureSpawnHelper.LoadPrefab("RoR2/Base/LunarCauldrons/LunarCauldron, GreenToRed Variant.prefab");
            // The true argument asks PrefabAPI to register the clone for networking.
            poolPrefab = R2API.PrefabAPI.InstantiateClone(cauldron, "melreVex_VoidLocusPool", true);
            poolPrefab.AddComponent<PoolMarker>();
        }

        //Registers a shop interactable dispensing a random item from a void tier pool.
        private static void RegisterPool(string section, string name, ItemTier tier, CostTypeIndex input, int price,
            float x, float y, float z, float fx, float fz)
        {
            var spawn = Location(section, name, x, y, z, fx, fz);
            var cost = Config.ConfigManager.Bind(section, "Cost", price,
                new ConfigDescription("Number of items required for one trade.", new AcceptableValueRange<int>(1, 100)));
            StageFeatureSpawnHelper.Register(spawn, (settings, rng) =>
            {
                if (!VoidLocus.Ready) return;
                var pool = VoidLocusRewards.Pool(tier);
                // An empty tier, for example every void tier while DLC1 is off, leaves the pool
                // unspawned.
                if (pool.Count == 0) return;
                PreparePool();
                // The reward is drawn once at spawn, so each pool terminal sells one fixed item
                // for the stage. The cost is also read at spawn time.
                var reward = pool[rng.RangeInt(0, pool.Count)];
                StageFeatureSpawnHelper.Spawn(settings, poolPrefab, obj => ConfigureTerminal(obj, tier, reward, input, Config.ConfigManager.Get(cost), true));
            });
        }

        //Shared terminal setup: stocks a fixed reward and sets its cost and, for pools, its name.
        private static void ConfigureTerminal(GameObject obj, ItemTier tier, PickupIndex reward, CostTypeIndex input, int price, bool pool)
        {
            var shop = obj.GetComponent<ShopTerminalBehavior>();
            var purchase = obj.GetComponent<PurchaseInteraction>();
            // Missing components raise an error instead of leaving a half-configured terminal.
            if (!shop || !purchase) throw new InvalidOperationException("Void shop interactable lacks its terminal or purchase component.");
            // The drop table and self-generation are cleared so the terminal does not pick its own
            // pickup in place of the one set below.
            shop.dropTable = null;
            shop.itemTier = tier;
            shop.selfGeneratePickup = false;
            shop.dropAmount = 1;
            // SetPickup is found by reflection using its UniquePickup and bool signature; if it is
            // absent, an error is raised.
            var setPickup = Method(typeof(ShopTerminalBehavior), "SetPickup", new[] { typeof(UniquePickup), typeof(bool) });
            if (setPickup == null) throw new InvalidOperationException("The shop terminal's pickup setter is unavailable.");
            setPickup.Invoke(shop, new object[] { new UniquePickup(reward), false });
            // The Network-prefixed setters are used so the cost and name reach clients.
            purchase.NetworkcostType = input;
            purchase.Networkcost = price;
            // VoidTier3 gets the legendary token and VoidTier2 the uncommon one; any other tier is
            // named the common pool.
            if (pool) purchase.NetworkdisplayNameToken = tier == ItemTier.VoidTier3 ? LegendaryPoolName
                : tier == ItemTier.VoidTier2 ? "MELREVEX_VOID_UNCOMMON_POOL_NAME" : "MELREVEX_VOID_COMMON_POOL_NAME";
        }

        //Spawns a Void Printer dispensing one random item, chosen by the item's void tier.
        private static void SpawnPrinter(StageFeatureSpawnHelper.Settings settings, Xoroshiro128Plus rng)
        {
            // && binds tighter than ||, so the printer is skipped when the stage is not ready, or
            // when Command is active and its Spawn With Command setting is off.
            if (!VoidLocus.Ready || SpawnRequirements.CommandActive && !Config.ConfigManager.Get(settings.SpawnWithCommand)) return;
            var pool = new List<PickupIndex>();
            // All four void tiers are merged, so a tier's chance follows its size. With 10
            // VoidTier1 items and 5 VoidTier3 items, the odds are 2/3 and 1/3.
            foreach (var tier in VoidTiers) pool.AddRange(VoidLocusRewards.Pool(tier));
            if (pool.Count == 0) return;
            var reward = pool[rng.RangeInt(0, pool.Count)];
            var item = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(reward).itemIndex);
            int tierIndex = Array.IndexOf(VoidTiers, item.tier);
            // Items whose tier is not in VoidTiers are skipped, since the index must select a
            // printer prefab.
            if (tierIndex < 0) return;
            var input = InputForTier(item.tier);
            // A printer's price is one item of the input tier.
            StageFeatureSpawnHelper.Spawn(settings, StageInteractableAssets.Prefab(PrinterPrefabs[tierIndex]),
                obj => ConfigureTerminal(obj, item.tier, reward, input, 1, false));
        }

        //Maps each void item tier to the item cost it takes as terminal input.
        internal static CostTypeIndex InputForTier(ItemTier tier)
        {
            if (tier == ItemTier.VoidTier2) return CostTypeIndex.GreenItem;
            if (tier == ItemTier.VoidTier3) return CostTypeIndex.RedItem;
            if (tier == ItemTier.VoidBoss) return CostTypeIndex.BossItem;
            // VoidTier1 and any tier not listed above take white items.
            return CostTypeIndex.WhiteItem;
        }

        //Installs the return portal as a scene exit that keeps the stage number.
        private static void RegisterReturnPortal()
        {
            // snap is false, so the portal keeps its configured height instead of snapping to the
            // ground.
            var spawn = Location("Stages - Void Locus - Return Portal", "Void Locus Return Portal",
                -37.22f, 20.46f, -264.38f, -0.04f, 1f, false);
            StageFeatureSpawnHelper.Register(spawn, (settings, rng) =>
            {
                if (!VoidLocus.Ready) return;
                StageFeatureSpawnHelper.Spawn(settings, StageInteractableAssets.Prefab("PortalVoid"), obj =>
                {
                    var exit = obj.GetComponent<SceneExitController>();
                    if (!exit) throw new InvalidOperationException("Return portal has no scene exit controller.");
                    obj.AddComponent<VoidLocus.ReturnPortal>();
                    // The exit ignores the run's next-stage scene and is not flagged as an
                    // alternate path.
                    exit.useRunNextStageScene = false;
                    exit.isAlternatePath = false;
                    // The field is set by reflection. If it is absent, the null-conditional skips
                    // the write and the stage number is not held.
                    Field(typeof(SceneExitController), "doNotIncrementStageNumber")?.SetValue(exit, true);
                });
            });
        }

        //The legendary void pool also accepts one red item in place of its green item cost.
        private static bool Alternative(PurchaseInteraction purchase)
        {
            // All of these must hold: the stage is ready, the scene is voidstage, a PoolMarker
            // sits on the object or a parent, the setting is on, the cost is green and the token
            // is legendary. During a swapped purchase the cost type is red, so this reads false
            // until AfterPurchase restores the cost.
            return VoidLocus.Ready && purchase && purchase.gameObject.scene.name == "voidstage"
                && purchase.GetComponentInParent<PoolMarker>() && Config.ConfigManager.Get(redAlternative)
                && purchase.costType == CostTypeIndex.GreenItem && purchase.displayNameToken == LegendaryPoolName;
        }

        //Whether the interactor can pay the given price in the given cost type.
        private static bool CanPay(CostTypeIndex type, int price, Interactor buyer)
        {
            // A missing buyer or cost type definition counts as unable to pay.
            return buyer && CostTypeCatalog.GetCostTypeDef(type) != null && CostTypeCatalog.GetCostTypeDef(type).IsAffordable(price, buyer);
        }

        //Counts the interactor's permanent, removable scrap of the given tier.
        private static int Scrap(Interactor buyer, ItemTier tier)
        {
            var body = buyer ? buyer.GetComponent<CharacterBody>() : null;
            var inventory = body ? body.inventory : null;
            // No body, no inventory or a disabled inventory yields zero scrap.
            if (!inventory || inventory.inventoryDisabled) return 0;
            int count = 0;
            foreach (var item in ItemCatalog.allItems)
            {
                var def = ItemCatalog.GetItemDef(item);
                // Only removable, non-WorldUnique items of the tier tagged Scrap or PriorityScrap
                // count, using permanent counts.
                if (def && def.tier == tier && def.canRemove && !def.ContainsTag(ItemTag.WorldUnique)
                    && (def.ContainsTag(ItemTag.Scrap) || def.ContainsTag(ItemTag.PriorityScrap)))
                    count += inventory.GetItemCountPermanent(item);
            }
            return count;
        }

        //Prefers the red alternative unless enough green scrap covers the price; then red scrap
        //or an unaffordable green price decides for it.
        internal static bool PreferRed(bool greenAffordable, bool redAffordable, int greenScrap, int redScrap, int greenPrice)
        {
            // Cases with a green price of 5: green affordable with 5 green scrap gives green. Red
            // affordable with 2 green scrap and 1 red scrap gives red. Green affordable with 2
            // green scrap and no red scrap gives green. Green unaffordable and red affordable
            // gives red.
            if (!redAffordable || greenAffordable && greenScrap >= greenPrice) return false;
            return redScrap >= 1 || !greenAffordable;
        }

        //Prefix rechecks affordability against the green item cost or one red item.
        private static bool CheckAffordability(PurchaseInteraction __instance, Interactor activator, ref bool __result)
        {
            if (!Alternative(__instance)) return true;
            if (CanPay(CostTypeIndex.GreenItem, __instance.cost, activator)) return true;
            // Only when green fails does one red item decide the result, and returning false skips
            // the original check.
            __result = CanPay(CostTypeIndex.RedItem, 1, activator);
            return false;
        }

        //Postfix appends the alternative price after the normal context text is produced.
        private static void AfterContext(PurchaseInteraction __instance, ref string __result)
        {
            if (Alternative(__instance)) __result += " (" + RedOption() + ")";
        }

        //Prefix temporarily switches to a single red item payment when that payment is preferred.
        private static void BeforePurchase(PurchaseInteraction __instance, Interactor activator, out Payment __state)
        {
            __state = null;
            // Clients never change the cost; the swap happens on the server only.
            if (!NetworkServer.active || !Alternative(__instance)) return;
            if (!PreferRed(CanPay(CostTypeIndex.GreenItem, __instance.cost, activator), CanPay(CostTypeIndex.RedItem, 1, activator),
                Scrap(activator, ItemTier.Tier2), Scrap(activator, ItemTier.Tier3), __instance.cost)) return;
            // The original cost is saved before the swap so AfterPurchase can restore it.
            __state = new Payment { Type = __instance.costType, Cost = __instance.cost };
            // The original OnInteractionBegin then charges one red item instead of the green
            // price.
            __instance.costType = CostTypeIndex.RedItem;
            __instance.cost = 1;
        }

        //Finalizer restores the terminal's configured cost regardless of how the purchase ends.
        private static Exception AfterPurchase(PurchaseInteraction __instance, Payment __state, Exception __exception)
        {
            if (__instance && __state != null)
            {
                __instance.costType = __state.Type;
                __instance.cost = __state.Cost;
            }
            // Returning the exception unchanged lets Harmony rethrow it; null means the purchase
            // completed.
            return __exception;
        }
    }
}
