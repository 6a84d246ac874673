/*
 * Lets the Bazaar's five-green legendary cauldron also take one red item, and shows that second
 * price. Harmony prefixes on PurchaseInteraction fall back to a red affordability check, and on
 * the server swap the cost to one red item only for the length of OnInteractionBegin, with a
 * finalizer swapping it back. AlternateCauldronCostDisplay keeps match rules registered by
 * LegendaryCauldron.Init, patches the cost hologram once, tags hologram objects with their
 * purchase and rewrites their text to list both prices.
 */
using System;
using System.Text;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Bazaar
{
    internal static class LegendaryCauldron
    {
        private const string Section = "Bazaar - 03 Legendary Cauldron";
        private static ConfigEntry<bool> enabled;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Accept One Legendary Item", true,
                "In the Bazaar only, allow the legendary cauldron to accept one red item or red scrap as an alternative to five greens. Payment priority: five green scrap, one red scrap, five green items, one red item. Does not affect cauldrons on other stages.");
            var harmony = new Harmony("quameTia.sybeVia.Bazaar.LegendaryCauldron");
            harmony.Patch(Method(typeof(PurchaseInteraction), "CanBeAffordedByInteractor", new[] { typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(LegendaryCauldron), nameof(CheckAffordability)));
            // The prefix may swap the price to one red item; the finalizer, which Harmony runs
            // even when the original throws, restores five greens.
            harmony.Patch(Method(typeof(PurchaseInteraction), "OnInteractionBegin", new[] { typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(LegendaryCauldron), nameof(BeginPurchase)),
                finalizer: new HarmonyMethod(typeof(LegendaryCauldron), nameof(EndPurchase)));
            // Hands Applies to the shared display, so the hologram shows the red option on exactly
            // the cauldrons that accept red payment.
            AlternateCauldronCostDisplay.Register(Applies);
            harmony.Patch(Method(typeof(PurchaseInteraction), "GetContextString", new[] { typeof(Interactor) }),
                postfix: new HarmonyMethod(typeof(LegendaryCauldron), nameof(AfterContext)));
            Log.Info("Bazaar legendary cauldron alternate-payment tweak initialized.");
        }

        /// <summary>
        /// Appends the red alternative from RedOption, in brackets, after the game's own context
        /// text for matching cauldrons.
        /// </summary>
        private static void AfterContext(PurchaseInteraction __instance, ref string __result)
        {
            if (Applies(__instance)) __result += " (" + AlternateCauldronCostDisplay.RedOption() + ")";
        }

        /// <summary>
        /// Matches only while the cost is still five green items and the latest scene's base name
        /// is bazaar, ignoring case; while a purchase has the cost swapped, the same instance stops
        /// matching.
        /// </summary>
        private static bool Applies(PurchaseInteraction purchase)
        {
            if (purchase == null || !enabled.Get()) return false;
            if (purchase.costType != CostTypeIndex.GreenItem || purchase.cost != 5) return false;
            var scene = SceneCatalog.mostRecentSceneDef;
            return scene != null && string.Equals(scene.baseSceneName, "bazaar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null buyer or an unknown cost type counts as unaffordable.
        /// </summary>
        private static bool CanPay(CostTypeIndex type, int price, Interactor buyer)
        {
            if (buyer == null) return false;
            var definition = CostTypeCatalog.GetCostTypeDef(type);
            return definition != null && definition.IsAffordable(price, buyer);
        }

        /// <summary>
        /// Sums permanent stacks of removable items of this tier tagged Scrap or PriorityScrap but
        /// not WorldUnique; returns 0 without a body or inventory, or when the inventory is
        /// disabled.
        /// </summary>
        private static int CountScrap(Interactor buyer, ItemTier tier)
        {
            if (buyer == null) return 0;
            var body = buyer.GetComponent<CharacterBody>();
            var inventory = body != null ? body.inventory : null;
            if (inventory == null || inventory.inventoryDisabled) return 0;
            int count = 0;
            foreach (var item in ItemCatalog.allItems)
            {
                var definition = ItemCatalog.GetItemDef(item);
                if (definition == null || definition.tier != tier || !definition.canRemove || definition.ContainsTag(ItemTag.WorldUnique) ||
                    (!definition.ContainsTag(ItemTag.PriorityScrap) && !definition.ContainsTag(ItemTag.Scrap)))
                    continue;
                count += inventory.GetItemCountPermanent(item);
            }
            return count;
        }

        /// <summary>
        /// Follows the configured order: five green scrap, one red scrap, five green items, one red
        /// item. Example: three green scrap, four green items and one red item make greens
        /// affordable, but green scrap is 3 &lt; 5 and red scrap is 0, so it returns false and
        /// greens are taken.
        /// </summary>
        private static bool PreferRedPayment(Interactor buyer)
        {
            bool green = CanPay(CostTypeIndex.GreenItem, 5, buyer);
            bool red = CanPay(CostTypeIndex.RedItem, 1, buyer);
            if (!red) return false;
            if (green && CountScrap(buyer, ItemTier.Tier2) >= 5) return false;
            if (CountScrap(buyer, ItemTier.Tier3) >= 1) return true;
            return !green;
        }

        /// <summary>
        /// Runs the original check for other purchases or when five greens are affordable;
        /// otherwise it answers from one red item and skips the original.
        /// </summary>
        private static bool CheckAffordability(PurchaseInteraction __instance, Interactor activator, ref bool __result)
        {
            if (!Applies(__instance) || CanPay(CostTypeIndex.GreenItem, 5, activator)) return true;
            __result = CanPay(CostTypeIndex.RedItem, 1, activator);
            return false;
        }

        /// <summary>
        /// Server only; __state records whether the cost was swapped so EndPurchase restores only
        /// what this prefix changed.
        /// </summary>
        private static void BeginPurchase(PurchaseInteraction __instance, Interactor activator, ref bool __state)
        {
            __state = false;
            if (!NetworkServer.active || !Applies(__instance)) return;
            if (!PreferRedPayment(activator)) return;
            __instance.costType = CostTypeIndex.RedItem;
            __instance.cost = 1;
            __state = true;
        }

        /// <summary>
        /// Returning __exception unchanged lets any exception from the original propagate after the
        /// cost is restored.
        /// </summary>
        private static Exception EndPurchase(PurchaseInteraction __instance, bool __state, Exception __exception)
        {
            if (__state && __instance != null)
            {
                __instance.costType = CostTypeIndex.GreenItem;
                __instance.cost = 5;
            }
            return __exception;
        }
    }

    internal static class AlternateCauldronCostDisplay
    {
        /// <summary>
        /// Rules from every Register call; a purchase gets the two-price display if any rule
        /// accepts it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Func<PurchaseInteraction, bool>> rules = new System.Collections.Generic.List<Func<PurchaseInteraction, bool>>();
        private static bool installed;

        /// <summary>
        /// Marker on a hologram object so CostHologramContent on that object can find the
        /// PurchaseInteraction it shows.
        /// </summary>
        private sealed class PriceSource : MonoBehaviour
        {
            internal PurchaseInteraction Purchase;
        }

        /// <summary>
        /// Adds the rule on each call, but adds the string and installs both patches only on the
        /// first call.
        /// </summary>
        internal static void Register(Func<PurchaseInteraction, bool> rule)
        {
            rules.Add(rule);
            if (installed) return;
            installed = true;
            LanguageAPI.Add("MELREVEX_CAULDRON_COST_OR", "or");
            var harmony = new Harmony("quameTia.sybeVia.AlternateCauldronCostDisplay");
            harmony.Patch(Method(typeof(PurchaseInteraction), "UpdateHologramContent"),
                postfix: new HarmonyMethod(typeof(AlternateCauldronCostDisplay), nameof(AfterHologram)));
            harmony.Patch(Method(typeof(CostHologramContent), "FixedUpdate"),
                prefix: new HarmonyMethod(typeof(AlternateCauldronCostDisplay), nameof(BeforePriceUpdate)));
        }

        private static bool Applies(PurchaseInteraction purchase)
        {
            if (!purchase) return false;
            foreach (var rule in rules) if (rule(purchase)) return true;
            return false;
        }

        internal static string RedOption()
        {
            var builder = new StringBuilder(Language.GetString("MELREVEX_CAULDRON_COST_OR") + " ");
            CostTypeCatalog.GetCostTypeDef(CostTypeIndex.RedItem).BuildCostStringStyled(1, builder, false, true);
            return builder.ToString();
        }

        /// <summary>
        /// Adds the marker only for matching purchases, but refreshes an existing marker every time
        /// so a reused hologram object points at its current purchase.
        /// </summary>
        private static void AfterHologram(PurchaseInteraction __instance, GameObject hologramContentObject)
        {
            if (!hologramContentObject) return;
            var source = hologramContentObject.GetComponent<PriceSource>();
            if (!source && Applies(__instance)) source = hologramContentObject.AddComponent<PriceSource>();
            if (source) source.Purchase = __instance;
        }

        /// <summary>
        /// Writes the green cost, a line break, the localized or and one red item in white, then
        /// skips the original FixedUpdate; other holograms fall through unchanged.
        /// </summary>
        private static bool BeforePriceUpdate(CostHologramContent __instance, ref int ___oldDisplayValue)
        {
            var source = __instance.GetComponent<PriceSource>();
            if (!source || !Applies(source.Purchase) || !__instance.targetTextMesh) return true;
            var builder = new StringBuilder();
            CostTypeCatalog.GetCostTypeDef(CostTypeIndex.GreenItem).BuildCostStringStyled(source.Purchase.cost, builder, true, true);
            builder.Append("\n").Append(Language.GetString("MELREVEX_CAULDRON_COST_OR")).Append(" ");
            CostTypeCatalog.GetCostTypeDef(CostTypeIndex.RedItem).BuildCostStringStyled(1, builder, true, true);
            __instance.targetTextMesh.text = builder.ToString();
            __instance.targetTextMesh.color = Color.white;
            // Stores int.MinValue, a value no real cost takes, in the original's cached display
            // value.
            ___oldDisplayValue = int.MinValue;
            return false;
        }
    }
}
