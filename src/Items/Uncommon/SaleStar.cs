/*
 * Limits Sale Star to a configured number of uses per stage and sets how many extra items a
 * qualifying chest drops. A Harmony prefix, postfix and finalizer on
 * PurchaseInteraction.OnInteractionBegin share a thread-static Purchase. Before records the buyer,
 * their per-stage State and star counts, and LimitConsumption caps how many stars the purchase
 * consumes. After sets drop counts, counts the use and turns consumed stars back into usable ones,
 * and Finish restores the previous Purchase. With useRetroactiveMacro set, reopens are budgeted by
 * the same per-stage count and the eligibility transpiler is left out.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon
{
    internal static class SaleStar
    {
        /// <summary>
        /// IsReopen recognises a reopen by comparing the cost type def's name to this value.
        /// </summary>
        private const string RetroactiveMacroChestCost = "SaleStarCost";

        private static UncommonConfig c;
        private static bool useRetroactiveMacro;
        private static ConfigEntry<bool> macroReopenFailure;
        private static ConfigEntry<bool> macroExcludeSaleStarChests;

        internal static void Init()
        {
            c = new UncommonConfig("Sale Star", "LowerPricedChests", true, "02 Uncommon");
            c.Pair("Extra Item Chance (%)", 0f, 0f, "Chance of one further extra item on a qualifying chest, in addition to the guaranteed extra item. Vanilla: additional reward chances scale with stacks.", 0f);
            c.Pair("Uses Per Stage", 1f, 1f, "Successful Sale Star uses per stage, including RetroactiveMacro reopens. Vanilla: 1 total.", 0f);
            c.Pair("Extra Items", 1f, 0f, "Guaranteed additional items per qualifying chest. Vanilla: 1, plus additional random rewards at higher stacks.", 0f);
            PluginInfo retroactive;
            ConfigEntry<bool> retroactiveEnabled;
            // useRetroactiveMacro is true only when the plugin is loaded, has an instance, and its
            // "Change Sale Star" entry exists and is on.
            useRetroactiveMacro = Chainloader.PluginInfos.TryGetValue(
                "ExampleAuthor.RetroactiveMacro",
                out retroactive) &&
                retroactive.Instance &&
                retroactive.Instance.Config.TryGetEntry(
                    "Sale Star",
                    "Change Sale Star",
                    out retroactiveEnabled) &&
                retroactiveEnabled.Value;
            if (useRetroactiveMacro)
            {
                // These two entries are optional. If not found they stay null, and
                // MacroDescription leaves out the matching sentences.
                retroactive.Instance.Config.TryGetEntry(
                    "Sale Star",
                    "Nerf/Rework",
                    out macroReopenFailure);
                retroactive.Instance.Config.TryGetEntry(
                    "Sale Star",
                    "Exclude Sale Star Chests",
                    out macroExcludeSaleStarChests);
                // In this mode only the Uses Per Stage option passes ShowStat.
                c.ShowStat = key => key == "Uses Per Stage";
            }
            if (c.Enabled.Value)
            {
                // The prefix, postfix and finalizer are always attached, but the transpiler only
                // without useRetroactiveMacro, which leaves chest eligibility unchanged in that
                // mode.
                UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(
                    typeof(PurchaseInteraction),
                    "OnInteractionBegin"), prefix: new HarmonyMethod(typeof(SaleStar), "Before"),
                    postfix: new HarmonyMethod(typeof(SaleStar), "After"),
                    transpiler: useRetroactiveMacro ? null : new HarmonyMethod(
                        typeof(SaleStar),
                        "ChestEligibilityIL"),
                    finalizer: new HarmonyMethod(typeof(SaleStar), "Finish"));
                // Hooking TryTransform is what lets LimitConsumption cap the stars consumed during
                // a tracked purchase.
                UncommonItemSupport.Patch(typeof(RoR2.Inventory.ItemTransformation), "TryTransform", typeof(SaleStar), "LimitConsumption");
                if (useRetroactiveMacro)
                {
                    UncommonItemSupport.Patch(
                        typeof(PurchaseInteraction),
                        "CanBeAffordedByInteractor",
                        typeof(SaleStar),
                        null,
                        "AfterAffordability");
                    RaldaLio.Log.Info(
                        "Sale Star: using the configured stage limit with RetroactiveMacro chest reopens.");
                }
            }
            if (useRetroactiveMacro) c.Text(MacroDescription, MacroPickupDescription);
            else c.Text(() => "The first " + c.V("Uses Per Stage", "", "cIsUtility") + " chests opened each stage drop " + c.V("Extra Items", "", "cIsUtility") + " additional items." + (c.F("Extra Item Chance (%)") > 0 ? " Each has a " + c.V("Extra Item Chance (%)", "%", "cIsUtility") + " chance to drop another item." : ""), () => "Gain <style=cIsUtility>extra items</style> from the first chests you open each stage.");
        }

        private static string MacroPickupDescription()
        {
            return "<style=cIsUtility>Reopen a chest</style> for an extra item. " +
                   "Uses per stage: " + c.V("Uses Per Stage", "", "cIsUtility") + ".";
        }

        private static string MacroDescription()
        {
            string text = MacroPickupDescription() +
                          " Each successful reopen spends <style=cIsUtility>one use</style>. " +
                          "<style=cStack>Each additional Sale Star increases the chance of more items by 5%.</style>";
            if (macroReopenFailure != null && macroReopenFailure.Value)
            {
                text += " Reopening can fail. Failed attempts <style=cIsUtility>do not spend a use</style>.";
            }
            if (macroExcludeSaleStarChests != null && macroExcludeSaleStarChests.Value)
            {
                text += " Chests that dropped a Sale Star are excluded.";
            }
            return text;
        }

        /// <summary>
        /// Treats a missing cost type def as a non-match through the null-conditional.
        /// </summary>
        private static bool IsReopen(PurchaseInteraction purchase)
        {
            return purchase.saleStarCompatible &&
                   purchase.costType != CostTypeIndex.None &&
                   CostTypeCatalog.GetCostTypeDef(purchase.costType)?.name == RetroactiveMacroChestCost;
        }

        /// <summary>
        /// Server-only and for reopens only: an otherwise affordable reopen becomes unaffordable
        /// when the buyer has no Sale Stars, usable or consumed, or this stage's uses are spent.
        /// </summary>
        private static void AfterAffordability(
            PurchaseInteraction __instance,
            Interactor activator,
            ref bool __result)
        {
            if (!__result || !NetworkServer.active || !c.Active || !IsReopen(__instance)) return;
            SaleStar.State state;
            int count;
            CharacterBody _;
            __result = TryGetPurchaseBudget(activator, out _, out state, out count) &&
                       state.Used < Uses(count);
        }

        /// <summary>
        /// Stands in for the plain saleStarCompatible read. While active, the purchase must also
        /// carry a ChestBehavior or RouletteChestController; while inactive, the flag alone
        /// decides.
        /// </summary>
        private static bool CanUseSaleStar(PurchaseInteraction purchase)
        {
            return purchase.saleStarCompatible && (!c.Active || purchase.GetComponent<ChestBehavior>() || purchase.GetComponent<RouletteChestController>());
        }

        /// <summary>
        /// Each ldfld of saleStarCompatible becomes a call to CanUseSaleStar. The
        /// PurchaseInteraction already on the stack for the field load becomes the call's argument,
        /// so the stack stays balanced.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> ChestEligibilityIL(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            System.Reflection.FieldInfo compatible = RaldaLio.ReflectionTools.Field(typeof(PurchaseInteraction), "saleStarCompatible");
            System.Reflection.MethodInfo check = RaldaLio.ReflectionTools.Method(typeof(SaleStar), "CanUseSaleStar");
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldfld && Equals(instruction.operand, compatible))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = check;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Per-thread slot for the purchase in progress, which LimitConsumption reads while the
        /// original method runs.
        /// </summary>
        [ThreadStatic]
        private static Purchase current;

        /// <summary>
        /// Saves the outer Purchase and clears current first, so an untracked purchase leaves
        /// LimitConsumption nothing to act on. Returning false skips the original interaction. That
        /// happens for a reopen once uses are spent or when its buyer has no budget; every other
        /// early exit returns true.
        /// </summary>
        private static bool Before(PurchaseInteraction __instance, Interactor activator, out Purchase __state)
        {
            __state = new Purchase { Previous = current };
            current = null;
            if (!(c.Active && NetworkServer.active && __instance.available) || !CanUseSaleStar(__instance))
            {
                return true;
            }
            bool reopen = useRetroactiveMacro && IsReopen(__instance);
            // With useRetroactiveMacro, plain chests are left alone; only reopens and roulette
            // chests are tracked.
            if (useRetroactiveMacro && !reopen && !__instance.GetComponent<RouletteChestController>()) return true;
            CharacterBody body;
            State state;
            int count;
            if (!TryGetPurchaseBudget(activator, out body, out state, out count)) return !reopen;
            if (reopen && state.Used >= Uses(count)) return false;
            __state.Body = body;
            __state.State = state;
            __state.Count = count;
            // Original is the usable star count before the purchase; After and LimitConsumption
            // measure consumption against it.
            __state.Original = body.inventory.GetItemCountEffective(c.Item);
            current = __state;
            return true;
        }

        /// <summary>
        /// Example: a total of 1.7 floors to 1, and a negative total gives 0.
        /// </summary>
        private static int Uses(int count)
        {
            return Mathf.Max(0, Mathf.FloorToInt(c.Total("Uses Per Stage", count)));
        }

        /// <summary>
        /// count adds usable and consumed stars, so the budget doesn't shrink as stars are spent.
        /// State is kept per master, and Used resets to 0 the first time a new Stage.instance is
        /// seen.
        /// </summary>
        private static bool TryGetPurchaseBudget(Interactor activator, out CharacterBody body, out State state, out int count)
        {
            body = activator ? activator.GetComponent<CharacterBody>() : null;
            state = null;
            count = 0;
            if (!body || !body.master || !body.inventory) return false;
            count = body.inventory.GetItemCountEffective(c.Item) +
                    body.inventory.GetItemCountEffective(DLC2Content.Items.LowerPricedChestsConsumed);
            if (count == 0) return false;
            state = states.GetOrCreateValue(body.master);
            Stage stage = Stage.instance;
            if (!ReferenceEquals(state.Stage, stage))
            {
                state.Stage = stage;
                state.Used = 0;
            }
            return true;
        }

        /// <summary>
        /// Gives how many usable stars should remain, scaling the total count by the share of uses
        /// left and rounding up. Example: count 3, uses 2, used 1 gives ceil(3*1/2) = 2; used 2
        /// gives 0.
        /// </summary>
        internal static int RemainingStars(int count, int uses, int used)
        {
            if (count <= 0 || uses <= 0) return 0;
            int remaining = Math.Max(0, uses - used);
            return Math.Min(count, (int)Math.Ceiling((double)count * remaining / uses));
        }

        /// <summary>
        /// Acts only on the buyer's star-to-consumed transform during a tracked purchase. It caps
        /// maxToTransform so RemainingStars for the use count after this purchase stay usable,
        /// while still allowing at least one. Example: Original 3, Count 3, uses 2, Used 0 gives 2
        /// remaining, so the cap is max(1, 1) = 1.
        /// </summary>
        private static bool LimitConsumption(
            ref RoR2.Inventory.ItemTransformation __instance,
            Inventory inventory,
            ref bool __result)
        {
            Purchase p = current;
            if (p == null || !p.Body || p.Body.inventory != inventory || !c.Active ||
                __instance.originalItemIndex != c.Item.itemIndex ||
                __instance.newItemIndex != DLC2Content.Items.LowerPricedChestsConsumed.itemIndex)
            {
                return true;
            }
            int uses = Uses(p.Count);
            // Returning false with __result false skips the transform once the macro-mode budget
            // is spent.
            if (useRetroactiveMacro && p.State.Used >= uses)
            {
                __result = false;
                return false;
            }
            int remaining = RemainingStars(p.Count, uses, p.State.Used + 1);
            int cap = Math.Max(1, p.Original - remaining);
            __instance.maxToTransform = Math.Min(__instance.maxToTransform, cap);
            return true;
        }

        /// <summary>
        /// Per-master budget: Used counts paid uses since Stage was recorded.
        /// </summary>
        private sealed class State
        {
            internal int Used;
            internal Stage Stage;
        }

        /// <summary>
        /// Snapshot made by Before and handed to After and Finish as Harmony __state. Previous is
        /// the Purchase that was current when this one began.
        /// </summary>
        private sealed class Purchase
        {
            internal Purchase Previous;
            internal CharacterBody Body;
            internal State State;
            internal int Count;
            internal int Original;
        }

        /// <summary>
        /// Weak keys let a State be dropped along with its CharacterMaster.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterMaster, State> states =
            new ConditionalWeakTable<CharacterMaster, State>();

        // A throwing interactor cannot bypass cleanup.
        private static System.Exception Finish(System.Exception __exception, Purchase __state)
        {
            // Returning __exception unchanged lets Harmony rethrow it after current is restored.
            current = __state != null ? __state.Previous : null;
            return __exception;
        }

        /// <summary>
        /// Acts only when the purchase actually consumed usable stars. A paid use, with Used still
        /// under budget, sets the drop count to 1 plus floored Extra Items, plus one on a
        /// successful chance roll. An unpaid use sets the drop count to 1, and macro mode leaves
        /// drop counts alone.
        /// </summary>
        private static void After(PurchaseInteraction __instance, Purchase __state)
        {
            Purchase p = __state;
            if (p == null || !p.Body || !p.Body.inventory) return;
            Inventory inv = p.Body.inventory;
            int spent = p.Original - inv.GetItemCountEffective(c.Item);
            if (spent <= 0) return;
            int uses = Uses(p.Count);
            bool paid = p.State.Used < uses;
            if (!useRetroactiveMacro)
            {
                ChestBehavior chest = __instance.GetComponent<ChestBehavior>();
                RouletteChestController roulette = __instance.GetComponent<RouletteChestController>();
                int extra = paid
                    ? Mathf.Max(0, Mathf.FloorToInt(c.Total("Extra Items", p.Count)))
                    : 0;
                if (paid && UncommonItemSupport.Roll(c.Total("Extra Item Chance (%)", p.Count), p.Body)) ++extra;
                if (chest) chest.dropCount = 1 + extra;
                if (roulette) roulette.dropCount = 1 + extra;
            }
            // Used rises only for paid uses. The refund then turns consumed stars back until the
            // usable count reaches RemainingStars. Example: Count 3, uses 3, Used now 1 gives 2
            // remaining; with 2 spent and 1 usable left, refund is min(2, 1) = 1.
            if (paid) p.State.Used++;
            int remaining = RemainingStars(p.Count, uses, p.State.Used);
            int refund = Math.Min(spent, Math.Max(0, remaining - inv.GetItemCountEffective(c.Item)));
            if (refund > 0)
            {
                RoR2.Inventory.ItemTransformation transformation = new RoR2.Inventory.ItemTransformation
                {
                    originalItemIndex = DLC2Content.Items.LowerPricedChestsConsumed.itemIndex,
                    newItemIndex = c.Item.itemIndex,
                    maxToTransform = refund
                };
                RoR2.Inventory.ItemTransformation.TryTransformResult result;
                // The result of the reverse transform is not checked.
                transformation.TryTransform(inv, out result);
            }
        }
    }
}
