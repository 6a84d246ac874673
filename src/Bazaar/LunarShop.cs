/*
 * Reprices and limits the Bazaar lunar shop on the server through Harmony patches: Lunar Buds get
 * a configured coin cost, the lunar recycler's reroll price follows a user formula, and rerolls
 * shut off once a configured number of bud purchases is reached in one visit. All hooks share the
 * static counters purchases, y, z and nextCost. ResetForStage clears these lazily whenever the run
 * or stage changes, so any hook may be the first to run on a new stage. The DropPickup hooks count
 * real purchases and feed ApplyLimit, which disables every recycler. The ScaleCost prefix replaces
 * vanilla price scaling with the formula result.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    internal static class LunarShop
    {
        private const string Section = "Bazaar - 02 Lunar Shop";

        private static ConfigEntry<bool> enabled, replenishPurchased, resetY;
        private static ConfigEntry<int> purchaseLimit, budCost, initialRerollCost;
        private static ConfigEntry<string> formula;

        /// <summary>
        /// Identify which run and stage the counters belong to; ResetForStage compares them against
        /// the live instances.
        /// </summary>
        private static Stage currentStage;
        private static Run currentRun;
        /// <summary>
        /// purchases counts bud buys this stage, z counts rerolls this stage, and y counts rerolls
        /// across the run unless resetY is on. nextCost is the formula's x and the price last
        /// written to the recycler.
        /// </summary>
        private static int purchases, y, z, nextCost;
        /// <summary>
        /// Set once and never cleared, so a bad formula is logged only once per process however
        /// often it fails.
        /// </summary>
        private static bool warnedFormula;

        internal static void Init()
        {
            enabled = Config.ConfigManager.BindBool(Section, "Enabled", true, "Enable lunar shop tweaks.");
            replenishPurchased = Config.ConfigManager.BindBool(Section, "Refresh Purchased Lunar Slots", true, "Allow rerolls to replenish Lunar Buds that have already been purchased.");
            purchaseLimit = Config.ConfigManager.Bind(Section, "Maximum Lunar Purchases Before Disabling Rerolls", 5, "Successful Lunar Bud purchases per Bazaar visit. 0 disables rerolls entirely; -1 allows unlimited purchases before disabling rerolls.");
            budCost = Config.ConfigManager.Bind(Section, "Lunar Bud Lunar Coin Use Cost", 2, new ConfigDescription("Lunar coins to buy an item from the shop. Vanilla: 2.", new AcceptableValueRange<int>(0, 999)));
            initialRerollCost = Config.ConfigManager.Bind(Section, "Starting Reroll Lunar Coin Use Cost", 1, new ConfigDescription("Lunar coins for the first reroll each Bazaar visit. Vanilla: 1.", new AcceptableValueRange<int>(0, 999)));
            Config.ConfigManager.UseMigratedValue(budCost, Config.ConfigManager.ReadRetiredValue<int>(Section, "Lunar Bud Use Cost", 2));
            Config.ConfigManager.UseMigratedValue(initialRerollCost, Config.ConfigManager.ReadRetiredValue<int>(Section, "Starting Reroll Use Cost", 1));
            formula = Config.ConfigManager.Bind(Section, "Reroll Price Formula", "x + y", "Formula for the NEXT recycler price, where x is the current price, y is the reroll number (starting at 1), and z is the reroll number within this Bazaar. Operators: +, -, *, /, parentheses. Example: x * 2 for vanilla.");
            resetY = Config.ConfigManager.BindBool(Section, "Reset Y Every Bazaar", true, "If enabled, y resets at every Bazaar. z always resets; x starts at the configured starting reroll price each Bazaar.");

            var harmony = new Harmony("quameTia.sybeVia.Bazaar.LunarShop");
            // Methods are looked up by name through reflection; overloaded targets are told apart
            // by their parameter type arrays.
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(Stage), "Start"), postfix: new HarmonyMethod(typeof(LunarShop), nameof(OnStageStart)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(PurchaseInteraction), "Start"), postfix: new HarmonyMethod(typeof(LunarShop), nameof(AfterPurchaseStart)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(PurchaseInteraction), "OnInteractionBegin", new[] { typeof(Interactor) }), prefix: new HarmonyMethod(typeof(LunarShop), nameof(BeforeInteraction)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(PurchaseInteraction), "ScaleCost"), prefix: new HarmonyMethod(typeof(LunarShop), nameof(OnScaleCost)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(ShopTerminalBehavior), "GenerateNewPickupServer", new[] { typeof(bool) }), prefix: new HarmonyMethod(typeof(LunarShop), nameof(BeforeGeneratePickup)), postfix: new HarmonyMethod(typeof(LunarShop), nameof(AfterGeneratePickup)));
            harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(ShopTerminalBehavior), "DropPickup", new[] { typeof(bool) }), prefix: new HarmonyMethod(typeof(LunarShop), nameof(BeforeDropPickup)), postfix: new HarmonyMethod(typeof(LunarShop), nameof(AfterDropPickup)));
            RaldaLio.Log.Info("Bazaar lunar shop tweaks initialized.");
        }

        /// <summary>
        /// Clients never run the pricing or limit logic, and the config switch gates it on the
        /// server.
        /// </summary>
        private static bool Active => NetworkServer.active && Config.ConfigManager.Get(enabled);
        private static bool IsRecycler(PurchaseInteraction purchase) => purchase && purchase.gameObject.name.StartsWith("LunarRecycler", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// A terminal counts as a bud if its object name has the prefix or its PurchaseInteraction
        /// carries the lunar terminal display token.
        /// </summary>
        internal static bool IsBud(ShopTerminalBehavior terminal) => terminal && (terminal.gameObject.name.StartsWith("LunarShop", System.StringComparison.OrdinalIgnoreCase) || terminal.GetComponent<PurchaseInteraction>()?.displayNameToken == "LUNAR_TERMINAL_NAME");

        private static void ResetForStage(Stage stage)
        {
            // A new run always clears y, even when resetY is off, so y carries across stages only
            // within one run.
            if (currentRun != Run.instance)
            {
                currentRun = Run.instance;
                y = 0;
            }

            // Repeated calls within one stage return here, which lets every hook call this freely
            // without wiping purchase or reroll counts.
            if (currentStage == stage) return;

            currentStage = stage;
            purchases = 0;
            z = 0;
            nextCost = Config.ConfigManager.Get(initialRerollCost);
            if (Config.ConfigManager.Get(resetY)) y = 0;
        }

        private static void OnStageStart(Stage __instance)
        {
            if (!Active) return;
            ResetForStage(__instance);
            ApplyLimit();
        }

        private static void AfterPurchaseStart(PurchaseInteraction __instance)
        {
            // Uses NetworkServer.active rather than Active, so Bazaar prices are set even when the
            // tweaks are disabled.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar()) return;
            if (IsRecycler(__instance))
                __instance.Networkcost = Config.ConfigManager.Get(initialRerollCost);
            else if (IsBud(__instance.GetComponent<ShopTerminalBehavior>()))
                __instance.Networkcost = Config.ConfigManager.Get(budCost);
        }

        private static void ApplyLimit()
        {
            if (!Active) return;
            // deactivate is 0 when the limit is 0, 1 once a positive limit is reached, and -1
            // otherwise. For example, limit 5 with 5 purchases gives 1, and limit -1 always gives
            // -1.
            int limit = Config.ConfigManager.Get(purchaseLimit), deactivate = limit == 0 ? 0 : limit > 0 && purchases >= limit ? 1 : -1;
            if (deactivate < 0) return;
            // Scans every PurchaseInteraction in the scene and turns off each recycler found.
            foreach (var purchase in Object.FindObjectsOfType<PurchaseInteraction>()) if (IsRecycler(purchase)) purchase.SetAvailable(false);
        }

        private static bool BeforeInteraction(PurchaseInteraction __instance)
        {
            if (!Active || !IsRecycler(__instance)) return true;
            ResetForStage(Stage.instance);
            int limit = Config.ConfigManager.Get(purchaseLimit);
            // Negative limits never block; a positive limit blocks once purchases reaches it; a
            // limit of 0 always blocks.
            if (limit < 0 || limit > 0 && purchases < limit) return true;
            __instance.SetAvailable(false);
            // Returning false skips the original interaction, so no coins are taken for a blocked
            // reroll.
            return false;
        }

        private static bool OnScaleCost(PurchaseInteraction __instance, float scalar)
        {
            if (!Active || !IsRecycler(__instance)) return true;
            ResetForStage(Stage.instance);
            // Counters are incremented before evaluating, so the first reroll sees y = 1 and z =
            // 1. With "x + y" and a starting cost of 1, successive prices are 2, 4, 7, 11.
            y++;
            z++;
            try
            {
                float result = ExpressionParser.Evaluate(Config.ConfigManager.Get(formula), nextCost, y, z);
                // Division by zero and similar cases produce NaN or infinity, which are sent to
                // the doubling fallback below.
                if (float.IsNaN(result) || float.IsInfinity(result)) throw new System.FormatException("Result is not finite.");
                // The result is rounded to the nearest integer and clamped to 0 through 100000000.
                nextCost = Mathf.Clamp(Mathf.RoundToInt(result), 0, 100000000);
            }
            catch (System.Exception e)
            {
                if (!warnedFormula)
                {
                    warnedFormula = true;
                    RaldaLio.Log.Warning("Invalid lunar reroll formula; using vanilla doubling: " + e.Message);
                }

                // nextCost never exceeds 100000000, so doubling it stays within int range before
                // the cap is applied.
                nextCost = System.Math.Min(100000000, nextCost * 2);
            }

            __instance.Networkcost = nextCost;
            ApplyLimit();
            // Skips vanilla ScaleCost entirely; the price written above is the only scaling
            // applied.
            return false;
        }

        private static void BeforeGeneratePickup(ShopTerminalBehavior __instance)
        {
            if (!(Active && Config.ConfigManager.Get(replenishPurchased)) || !IsBud(__instance)) return;
            // Clearing the purchased flag before generation lets a reroll refill a bud that was
            // already bought.
            __instance.NetworkhasBeenPurchased = false;
        }

        private static void AfterGeneratePickup(ShopTerminalBehavior __instance)
        {
            if (!(NetworkServer.active && BazaarSpawnHelper.InBazaar()) || !IsBud(__instance)) return;
            var purchase = __instance.GetComponent<PurchaseInteraction>();
            if (!purchase) return;
            // The bud cost is reapplied after every regeneration in the Bazaar, whether or not the
            // tweaks are active.
            purchase.Networkcost = Config.ConfigManager.Get(budCost);
            // Generation may leave a purchased bud unavailable, so it is reopened here when
            // replenishing is enabled.
            if (Active && Config.ConfigManager.Get(replenishPurchased)) purchase.SetAvailable(true);
        }

        // Count a purchase only when HasBeenPurchased actually turns true during the drop.
        private static void BeforeDropPickup(ShopTerminalBehavior __instance, bool isDuplicated, out bool __state)
        {
            // Records that this is a non-duplicated drop from a bud that was still unpurchased
            // before the original ran; the postfix reads it as __state.
            __state = NetworkServer.active && BazaarSpawnHelper.InBazaar() && !isDuplicated && !__instance.NetworkhasBeenPurchased && IsBud(__instance);
        }

        private static void AfterDropPickup(ShopTerminalBehavior __instance, bool __state)
        {
            // Both the pre-drop snapshot and the post-drop flag must hold, so duplicate drops and
            // already-bought buds are not counted.
            if (!__state || !__instance.NetworkhasBeenPurchased) return;
            int? remaining = null;
            if (Active)
            {
                ResetForStage(Stage.instance);
                purchases++;
                ApplyLimit();
                int limit = Config.ConfigManager.Get(purchaseLimit);
                // remaining is set only for a positive limit. For example, limit 5 after 3
                // purchases gives 2; unlimited, zero or inactive leaves it null.
                if (limit > 0 && purchases <= limit) remaining = limit - purchases;
            }
            // Runs for every counted Bazaar purchase, even when the tweaks are inactive, with
            // remaining left null in that case.
            Newt.CommentOnLunarPurchase(remaining);
        }


        /// <summary>
        /// Single-use evaluator over one formula string, with x, y and z fixed at construction and
        /// pos advancing as tokens are consumed.
        /// </summary>
        private sealed class ExpressionParser
        {
            private readonly string expression;
            private readonly float x, y, z;
            private int pos;
            private ExpressionParser(string expression, float x, float y, float z)
            {
                // A null formula becomes empty, which Atom then rejects as an unexpected end of
                // formula.
                this.expression = expression ?? "";
                this.x = x;
                this.y = y;
                this.z = z;
            }
            internal static float Evaluate(string expression, float x, float y, float z)
            {
                var parser = new ExpressionParser(expression, x, y, z);
                float result = parser.Sum();
                parser.Skip();
                // Rejects trailing text after a complete expression, such as "x y" or "2e3", since
                // scanning stops at the 'e'.
                if (parser.pos != parser.expression.Length) throw new System.FormatException("Unexpected text in formula.");
                return result;
            }
            private void Skip()
            {
                while (pos < expression.Length && char.IsWhiteSpace(expression[pos])) pos++;
            }
            private bool Consume(char c)
            {
                Skip();
                if (pos >= expression.Length || expression[pos] != c) return false;
                pos++;
                return true;
            }
            // Recursive descent: Sum -> Product -> Atom gives normal precedence.
            private float Sum()
            {
                // Loops left to right, so "x - y - z" is evaluated as (x - y) - z.
                float result = Product();
                while (true)
                {
                    if (Consume('+')) result += Product();
                    else if (Consume('-')) result -= Product();
                    else return result;
                }
            }
            private float Product()
            {
                // Binds tighter than Sum: "x + y * 2" with x = 1 and y = 3 gives 7.
                float result = Atom();
                while (true)
                {
                    if (Consume('*')) result *= Atom();
                    else if (Consume('/')) result /= Atom();
                    else return result;
                }
            }
            private float Atom()
            {
                // Unary signs recurse, so "--x" yields x and "-(x)" negates the whole group.
                if (Consume('+')) return Atom();
                if (Consume('-')) return -Atom();
                if (Consume('('))
                {
                    float result = Sum();
                    if (!Consume(')')) throw new System.FormatException("Missing closing parenthesis.");
                    return result;
                }
                Skip();
                if (pos >= expression.Length) throw new System.FormatException("Unexpected end of formula.");
                // Variable names are matched case-insensitively, so "X" and "x" are the same.
                char c = char.ToLowerInvariant(expression[pos]);
                if (c == 'x' || c == 'y' || c == 'z')
                {
                    pos++;
                    return c == 'x' ? x : c == 'y' ? y : z;
                }
                int start = pos;
                while (pos < expression.Length && (char.IsDigit(expression[pos]) || expression[pos] == '.')) pos++;
                // Only digits and dots are scanned, so a literal like "1.2.3" fails TryParse.
                // Parsing uses the invariant culture, so the dot is always the decimal separator.
                if (start == pos || !float.TryParse(expression.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float literal))
                    throw new System.FormatException("Expected number or variable.");
                return literal;
            }
        }
    }
}
