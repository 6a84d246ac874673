/*
 * Reworks several game items by rewriting their native logic at load time. Each static class
 * declares its settings in a configuration object and keeps that object in a static field; the
 * inserted helpers read that field at runtime, so the patches must not run before configuration
 * does. Patches go in only when the item's Enabled entry is set, and most helpers return the
 * native value unchanged while the item is not Active. The transpilers add a call to a static
 * helper right after an anchor instruction, so the native value on the stack passes through the
 * helper. The shrine item replaces the native shrine-summon handler with its own encounter. It can
 * drop weighted random items once the summoned squad is dead, and it links Chance Shrine purchase
 * results to interactions through a prefix/postfix pair and a weak table.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RaldaLio;
using Tweaks.Interactables;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Items.Meal {
    internal static class VanillaStew {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent",
            Events = "RoR2.GlobalEventManager";
        private static MealConfig stew;
        internal static void Init() => MealSupport.Register("Stew", Configure);
        private static void Configure(MealConfig c) {
            // Storing the config in the static field is what lets StewDamage, which runs inside
            // the patched RecalculateStats, reach the current values.
            var v = c.Values; stew = c;
            c.Count(Body, nameof(CharacterBody.RecalculateStats), "Stew", 2.5f, "Health Regeneration", 1f);
            c.Number("Regeneration Converted To Damage (%)", 1f,
                "Regeneration added as damage while at full health.", 100f);
            // The transpiler is installed only if the item is enabled when configured, but
            // StewDamage still checks Active on every call, so disabling it later restores the
            // native regen value.
            if (v.Enabled.Value) Uncommon.UncommonItemSupport.Harmony.Patch(
                ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                null, null, new HarmonyMethod(typeof(VanillaStew), nameof(StewIL)));
            c.Assets("RoR2.Items.StewBodyBehavior");
        }
        /// <summary>
        /// Every original instruction is passed through unchanged. Exactly one call to StewDamage
        /// is inserted, right after the first get_regen call that follows an instruction
        /// referencing a field named YummyStew. The float left by get_regen becomes StewDamage's
        /// argument and its return value takes that slot, so the stack stays balanced. If no such
        /// pair exists, the method body is left as it was.
        /// </summary>
        private static IEnumerable<CodeInstruction> StewIL(IEnumerable<CodeInstruction> input) {
            bool stewBlock = false, done = false;
            foreach (CodeInstruction ins in input) {
                yield return ins;
                if (ins.operand is FieldInfo f && f.Name == "YummyStew") stewBlock = true;
                if (stewBlock && !done && ins.operand is MethodInfo m && m.Name == "get_regen") {
                    yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(VanillaStew), nameof(StewDamage)));
                    done = true;
                }
            }
        }
        /// <summary>
        /// Scales regen by the configured percentage: regen 5 at 40% gives 5 * 40 / 100 = 2. At the
        /// default 100% or while inactive, regen comes back unchanged.
        /// </summary>
        private static float StewDamage(float regen) => stew.Values.Active ?
            regen * stew.Values.F("Regeneration Converted To Damage (%)") / 100f : regen;
    }

    internal static class VanillaUltimateMeal {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent",
            Events = "RoR2.GlobalEventManager";
        private static MealConfig meal;
        internal static void Init() => MealSupport.Register("UltimateMeal", Configure);
        private static void Configure(MealConfig c) {
            var v = c.Values; meal = c;
            c.Pair("Luck", 2f, 2f, "Luck while at full health.");
            c.Number("Buff Grace Period", 3f, "Seconds the luck bonus remains after losing full health.");
            // Points the native 3-second literal in the behaviour's FixedUpdate at the
            // grace-period entry, read through the lambda.
            v.Literal("RoR2.Items.UltimateMealBodyBehavior", "FixedUpdate",
                3f, () => v.F("Buff Grace Period"));
            if (v.Enabled.Value) {
                Uncommon.UncommonItemSupport.Ensure();
                // Runs as a stat hook on every body; it changes luck only when the body has the
                // item, a master and the UltimateMealBoost buff.
                Uncommon.UncommonItemSupport.Stats += body => {
                    int n = v.Count(body);
                    if (n > 0 && body.master && body.HasBuff(DLC3Content.Buffs.UltimateMealBoost))
                        body.master.luck += v.Total("Luck", n) - 2f * n;
                };
            }
            c.InstanceField("RoR2.Items.UltimateMealBodyBehavior", "effectCooldown", 1f,
                "RoR2.Items.UltimateMealBodyBehavior|FixedUpdate");
            c.Assets("RoR2.Items.UltimateMealBodyBehavior");
        }
    }

    internal static class VanillaWyrmOnHit {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent";
        private const string Events = "RoR2.GlobalEventManager";
        internal static void Init() => MealSupport.Register("WyrmOnHit", Configure);
        private static void Configure(MealConfig c) {
            var v = c.Values;
            c.Count("RoR2.Items.WyrmOnHitBehavior", "TryFire", "stack", 5f, "Wyrm Damage (%)", 100f);
            c.Number("Trigger Chance (%)", 10f,
                "Base proc chance, before the native reduction for active wyrms.");
            // SolveForProcChance contains the 10% literal twice, so the first and second
            // occurrences are both bound to the same chance entry.
            v.Literal("RoR2.Items.WyrmOnHitBehavior", "SolveForProcChance",
                10f, () => v.F("Trigger Chance (%)"), occurrence: 0);
            v.Literal("RoR2.Items.WyrmOnHitBehavior", "SolveForProcChance",
                10f, () => v.F("Trigger Chance (%)"), occurrence: 1);
            // Two literals in TryFire, 10 and 1, are bound to the 'Wyrm Duration' and 'Cooldown'
            // entries.
            c.Literal("RoR2.Items.WyrmOnHitBehavior", "TryFire",
                10f, "Wyrm Duration", 1f, 0);
            c.Literal("RoR2.Items.WyrmOnHitBehavior", "TryFire",
                1f, "Cooldown", 1f, 0);
            c.Prefab(CharacterBody.CommonAssets.wyrmOnHitProjectile);
            c.Assets("RoR2.Items.WyrmOnHitBehavior");
        }
    }
}

namespace Tweaks.Items.Lunar {
    internal static class BeadsOfFealty {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent";
        private const string Events = "RoR2.GlobalEventManager";
        internal static void Init() => LunarConfigSupport.Register("LunarTrinket", Configure);
        private static void Configure(LunarConfig c) {
            var v = c.Values;
        }
    }

    /// <summary>
    /// Unlike the registered items, this one builds its UncommonConfig directly, after Ensure has
    /// prepared the shared support.
    /// </summary>
    internal static class BrittleCrown {
        private static Uncommon.UncommonConfig c;
        internal static void Init() {
            Uncommon.UncommonItemSupport.Ensure();
            c = new Uncommon.UncommonConfig("Brittle Crown", nameof(RoR2Content.Items.GoldOnHit), true, "Lunar");
            // The per-stack value of 0 keeps the chance flat as stacks grow; only attack damage
            // can raise it.
            c.Pair("Trigger Chance (%)", 30f, 0f,
                "Base on-hit gold chance before incoming proc scaling. Vanilla: 30%.");
            c.Pair("Gold Gained", 2f, 2f, "Gold per proc before difficulty scaling. Vanilla: 2 +2 per stack.");
            c.Pair("Gold Loss Multiplier", 1f, 1f, "Gold loss on damage, multiplied by the fraction of maximum combined health lost. Vanilla: 1 per item.");
            c.B("Chance Scales With Attack Damage", true,
                "Increase gold proc chance for attacks dealing more than 100% damage. Vanilla: false.");
            c.N("Chance Gained Per Damage Interval (%)", 1f,
                "Extra percentage points of chance for each full interval over 100% attack damage. Vanilla: 0%.",
                min: 0f);
            c.N("Attack Damage Interval (%)", 10f,
                "Attack damage above 100% needed for each extra chance interval.",
                .01f);
            // The native 30% gold-on-hit chance literal in ProcessHitEnemy is replaced by a call
            // to Chance, so the chance is worked out for each hit.
            c.Literal("RoR2.GlobalEventManager", nameof(GlobalEventManager.ProcessHitEnemy),
                30f, Chance, "GoldOnHit", 0, 60);
            c.NativeCount("RoR2.GlobalEventManager", nameof(GlobalEventManager.ProcessHitEnemy),
                2f, "Gold Gained");
            // LossIL throws if its anchor is missing, so installing this patch fails at load
            // rather than applying in the wrong place.
            if (c.Enabled.Value) Uncommon.UncommonItemSupport.Harmony.Patch(
                ReflectionTools.Method(typeof(HealthComponent), nameof(HealthComponent.TakeDamageProcess)),
                null, null, new HarmonyMethod(typeof(BrittleCrown), nameof(LossIL)));
            c.Text(() => c.V("Trigger Chance (%)", "%", "cIsUtility") + " chance on hit to gain " +
                c.V("Gold Gained", " gold", "cIsUtility")
                + ". <style=cIsUtility>Scales over time.</style>"
                + (c.B("Chance Scales With Attack Damage") ? " Chance increases by <style=cIsUtility>" +
                    c.F("Chance Gained Per Damage Interval (%)").ToString("0.##") +
                    "%</style> for every <style=cIsDamage>" + c.F("Attack Damage Interval (%)").ToString("0.##") +
                    "%</style> attack damage above 100%." : "")
                + " <style=cIsHealth>Lose gold</style> on taking damage equal to " + LossText() + " of the <style=cIsHealth>maximum health percentage you lost.</style>",
                () => "Gain gold on hit... <style=cIsHealth>but lose gold when taking damage.</style>");
        }
        /// <summary>
        /// Shows multipliers as percentages: 1 becomes "100%", and a per-stack value of 0.5 adds
        /// "(+50% per stack)". The per-stack part is left out when it is 0.
        /// </summary>
        private static string LossText() => "<style=cIsHealth>" + (c.F("Gold Loss Multiplier") * 100f)
            .ToString("0.##") + "%</style>" + (c.F("Gold Loss Multiplier Per Stack") == 0 ? "" :
            " <style=cStack>(+" + (c.F("Gold Loss Multiplier Per Stack") * 100f).ToString("0.##") + "% per stack)</style>");
        /// <summary>
        /// Reads the body and damage info held by UncommonNative for the hit being processed.
        /// Example: body damage 20 and a hit of 50 give 50 / 20 * 100 - 100 = 150; 150 / 10 = 15
        /// full intervals, times 1 = +15 points, so 30 becomes 45. Hits at or below body damage add
        /// nothing because of Max(0, ...), and the body.damage &gt; 0 check avoids a division by
        /// zero. The result is clamped to 0-100.
        /// </summary>
        private static float Chance() {
            int n = c.Count(Uncommon.UncommonNative.Body);
            float chance = c.Total("Trigger Chance (%)", n);
            if (c.B("Chance Scales With Attack Damage") && Uncommon.UncommonNative.Body &&
                Uncommon.UncommonNative.Body.damage > 0f && Uncommon.UncommonNative.Info != null) {
                chance += Mathf.Floor(Mathf.Max(0f,
                    Uncommon.UncommonNative.Info.damage / Uncommon.UncommonNative.Body.damage * 100f - 100f)
                    / c.F("Attack Damage Interval (%)")) * c.F("Chance Gained Per Damage Interval (%)");
            }
            return Mathf.Clamp(chance, 0f, 100f);
        }
        /// <summary>
        /// The native item count arrives already converted to float and is rounded back to an int
        /// before the stack total is looked up. While inactive, the count passes through unchanged.
        /// </summary>
        private static float Loss(float count) => c.Active ?
            c.Total("Gold Loss Multiplier", Mathf.RoundToInt(count)) : count;
        /// <summary>
        /// Scans backwards, starting one short of the end so code[i + 1] is always valid, for a
        /// load of the goldOnHit field followed by conv.r4. A call to Loss goes in after the
        /// conversion. Inserting while walking backwards leaves the indices of the instructions
        /// still to be checked unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> LossIL(IEnumerable<CodeInstruction> input) {
            List<CodeInstruction> code = input.ToList();
            int found = 0;
            for (int i = code.Count - 2; i >= 0; i--) {
                if (code[i].operand is FieldInfo field && field.Name == "goldOnHit" &&
                    code[i + 1].opcode == OpCodes.Conv_R4) {
                    code.Insert(i + 2, new CodeInstruction(OpCodes.Call,
                        ReflectionTools.Method(typeof(BrittleCrown), nameof(Loss))));
                    found++;
                }
            }
            // Requiring exactly one match makes a changed native method stop the load with the
            // match count, instead of patching zero or several places.
            if (found != 1) throw new InvalidOperationException(
                "Brittle Crown gold loss anchor changed: " + found);
            return code;
        }
    }

    internal static class Corpsebloom {
        private static LunarConfig c;
        private const string Repeat = "RoR2.HealthComponent+RepeatHealComponent";
        internal static void Init() => LunarConfigSupport.Register("RepeatHeal", Configure);
        private static void Configure(LunarConfig config) {
            c = config;
            c.Pair("Healing Increase (%)", 100f, 100f,
                "Additional healing stored for later restoration.");
            c.Number("Maximum Healing Per Second (%)", 10f,
                "Maximum health restored per second with one item.");
            c.Number("Healing Rate Divisor Per Extra Stack", 1f,
                "Each extra stack adds this much to the healing-rate divisor. Vanilla: maximum rate divided by item count.");
            c.Number("Healing Interval", .2f,
                "Seconds between healing ticks.");
            Tweaks.ModCompatibility.LookingGlass.RegisterFullDescription(c.Values.Item.itemIndex);
            // Replaces the part of the native description that matches this pattern with generated
            // text. While inactive it falls back to 100%, 100% per stack, 10% and 1.
            c.ColouredText(@"Can heal for a maximum of\s+[\d.,]+%", () => {
                bool active = c.Values.Active;
                float increase = active ? c.Values.F("Healing Increase (%)") : 100f;
                float increasePerStack = active ? c.Values.F("Healing Increase (%) Per Stack") : 100f;
                float maximum = active ? c.Values.F("Maximum Healing Per Second (%)") : 10f;
                float divisor = active ? c.Values.F("Healing Rate Divisor Per Extra Stack") : 1f;

                string increaseValue = "<style=cIsHealing>" + increase.ToString("0.##") + "%</style>" +
                    (increasePerStack == 0f ? "" : " <style=cStack>(+" + increasePerStack.ToString("0.##") + "% per stack)</style>");
                return "Heal " + increaseValue + " more. <style=cIsHealth>All healing is applied over time</style>. "
                    + "Can heal for a maximum of " + maximum.ToString("0.##") + "%"
                    + (divisor == 0f ? "" : " <style=cStack>(-" + (100f - 100f / (1f + divisor)).ToString("0.##")
                        + "% per stack)</style>") + " of your health per second.";
            }, true);
            // The description is registered even when disabled; the patches below are not.
            if (!c.Values.Enabled.Value) return;

            // The Heal overload is picked by its parameter list (float, ProcChainMask, bool).
            Uncommon.UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(
                typeof(HealthComponent), nameof(HealthComponent.Heal),
                new[] { typeof(float), typeof(ProcChainMask), typeof(bool) }), null, null,
                new HarmonyMethod(typeof(Corpsebloom), nameof(Healing)));
            // The nested type is looked up by its '+'-separated runtime name; the postfix Rate is
            // attached to that type's RecalculateStats.
            Type repeatType = typeof(CharacterBody).Assembly.GetType(Repeat);
            Uncommon.UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(
                repeatType, nameof(CharacterBody.RecalculateStats)),
                null, new HarmonyMethod(typeof(Corpsebloom), nameof(Rate)));
            // Both 0.2-second literals in FixedUpdate become the interval entry, clamped to at
            // least 0.001 seconds.
            c.Values.Literal(Repeat, "FixedUpdate", .2f,
                () => Mathf.Max(.001f, c.Values.F("Healing Interval")));
            c.Values.Literal(Repeat, "FixedUpdate", .2f,
                () => Mathf.Max(.001f, c.Values.F("Healing Interval")), occurrence: 1);
        }
        /// <summary>
        /// Treats the native value as 1 plus the stack count. Native 3 gives n = 2, so with Total =
        /// 300 the result is 1 + 3 = 4. With no extra stacks, or while inactive, the native value
        /// is returned.
        /// </summary>
        private static float Multiplier(float native) {
            int n = Mathf.RoundToInt(native - 1f);
            return c.Values.Active && n > 0 ? 1f + c.Values.Total("Healing Increase (%)", n) / 100f : native;
        }
        /// <summary>
        /// After each instruction referencing a field named repeatHeal, the next conv.r4 is
        /// followed by a call to Multiplier. The flag then resets, so each anchor gets at most one
        /// insertion.
        /// </summary>
        private static IEnumerable<CodeInstruction> Healing(IEnumerable<CodeInstruction> input) {
            bool found = false;
            foreach (CodeInstruction ins in input) {
                yield return ins;
                if (ins.operand is FieldInfo field && field.Name == "repeatHeal") found = true;
                else if (found && ins.opcode == OpCodes.Conv_R4) {
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Corpsebloom), nameof(Multiplier)));
                    found = false;
                }
            }
        }
        /// <summary>
        /// Postfix that overwrites healthFractionToRestorePerSecond after the native recalculation.
        /// Example: 10% with divisor setting 1 and n = 3 gives 0.1 / (1 + 1 * 2) ≈ 0.033 per
        /// second; one stack keeps the full 0.1. The body is taken from the same GameObject as the
        /// component.
        /// </summary>
        private static void Rate(Component __instance) {
            if (!c.Values.Active) return;
            CharacterBody body = __instance.GetComponent<CharacterBody>();
            int n = c.Values.Count(body);
            if (n <= 0) return;
            float baseRate = c.Values.F("Maximum Healing Per Second (%)") / 100f;
            float divisor = 1f + c.Values.F("Healing Rate Divisor Per Extra Stack") * (n - 1);
            ReflectionTools.Field(__instance.GetType(), "healthFractionToRestorePerSecond")
                .SetValue(__instance, baseRate / divisor);
        }
    }

    internal static class DefiantGouge {
        private static Uncommon.UncommonConfig c;
        /// <summary>
        /// Holds the latest purchase outcome for each Chance Shrine. The weak table does not keep
        /// destroyed shrines alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ShrineChanceBehavior, ChanceResult> chanceResults =
            new ConditionalWeakTable<ShrineChanceBehavior, ChanceResult>();
        private static readonly FieldInfo successfulPurchases = ReflectionTools.Field(
            typeof(ShrineChanceBehavior), "successfulPurchaseCount");
        private static readonly string[] rarities = { "Common", "Uncommon", "Legendary", "Boss",
            "Lunar", "Void Common", "Void Uncommon", "Void Legendary", "Void Boss" };

        /// <summary>
        /// Who bought, whether the purchase count rose, and the frame it happened on, so Interact
        /// can match the result to the same interaction.
        /// </summary>
        private sealed class ChanceResult { internal Interactor Buyer; internal bool Success; internal int Frame; }

        /// <summary>
        /// Server-side tracker added to a spawned encounter; it drops rewards once its squad is
        /// wiped out after spawning has stopped.
        /// </summary>
        internal sealed class Encounter : MonoBehaviour {
            private CombatDirector director;
            private CombatSquad squad;
            private Bounds shrineBounds;
            private int stacks;
            /// <summary>
            /// seen prevents paying for a squad that never had a member; paid ensures rewards are
            /// dropped only once.
            /// </summary>
            private bool seen, paid;
            internal void Setup(CombatDirector d, CombatSquad s, Bounds p, int n) {
                director = d;
                squad = s;
                shrineBounds = p;
                stacks = n;
                squad.onMemberAddedServer += Added;
                squad.onDefeatedServer += Defeated;
            }
            private void Added(CharacterMaster master) { seen = true; }
            /// <summary>
            /// Pays on defeat only if the director has already been disabled, meaning spawning is
            /// over.
            /// </summary>
            private void Defeated() { if (director && !director.enabled) Pay(); }
            /// <summary>
            /// Polls as a fallback: if the squad empties after the director stops without Defeated
            /// firing again, this still pays.
            /// </summary>
            private void FixedUpdate() {
                if (NetworkServer.active && seen && director && !director.enabled && squad &&
                    squad.memberCount == 0) Pay();
            }
            /// <summary>
            /// Unsubscribes so the squad's events do not keep calling a destroyed component.
            /// </summary>
            private void OnDestroy() {
                if (squad) {
                    squad.onMemberAddedServer -= Added;
                    squad.onDefeatedServer -= Defeated;
                }
            }
            private void Pay() {
                if (paid || !seen || !NetworkServer.active || !Run.instance) return;
                paid = true;
                // One reward is guaranteed, plus extras from the per-stack chance. With 3 stacks
                // at 10%, chance 20 gives 0 sure extras and a 20% roll. With 12 stacks, 110 gives
                // 1 sure extra and a 10% roll. The loop runs extra + 1 times.
                float chance = c.F("Extra Item Chance Per Stack (%)") * Mathf.Max(0, stacks - 1);
                int extra = Mathf.FloorToInt(chance / 100f) +
                    (Run.instance.treasureRng.nextNormalizedFloat < chance % 100f / 100f ? 1 : 0);
                for (int i = 0; i <= extra; i++) Drop(shrineBounds);
            }
        }

        internal static void Init() {
            Uncommon.UncommonItemSupport.Ensure();
            c = new Uncommon.UncommonConfig("Defiant Gouge", nameof(RoR2Content.Items.MonstersOnShrineUse),
                true, "Lunar");
            c.B("Reward An Item", true,
                "Drop rewards at the shrine after all summoned enemies die. Adds its own encounter/rewards to Shrines of Combat as well. Vanilla: false.");
            c.B("Chance Shrine Requires Successful Purchase", true,
                "Only award Gouge items when that Chance Shrine use drops a reward. Failed uses still summon enemies. Vanilla: Gouge never awards items.");
            c.B("Reward Each Player", false,
                "Drop a copy of each reward per participating player.");
            c.Pair("Monster Credits", 40f, 40f,
                "Encounter credits before stage difficulty scaling. Vanilla: 40 per stack.");
            c.N("Extra Item Chance Per Stack (%)", 10f,
                "Extra reward chance per additional item. Every full 100% guarantees another reward.");
            c.N("Enemy Gold Reward (%)", 0f,
                "Gold awarded by summoned enemies, as a percentage of their normal reward. Experience is unchanged. Vanilla: 100%.");
            // Default weights line up by index with rarities and with the drop lists in Drop.
            float[] weights = { 55f, 35f, 1f, 0f, 9f, 0f, 0f, 0f, 0f };
            for (int i = 0; i < rarities.Length; i++)
                c.N(rarities[i] + " Reward Weight", weights[i], "Relative reward weight; zero excludes this rarity.");
            if (c.Enabled.Value) {
                // The native shrine-use handler is suppressed, and Interact is patched onto the
                // same method in its place.
                c.Suppress("RoR2.GlobalEventManager", nameof(GlobalEventManager.OnInteractionBegin));
                Uncommon.UncommonItemSupport.Patch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnInteractionBegin),
                    typeof(DefiantGouge), null, "Interact");
                // The prefix saves the successful-purchase count in __state; the postfix compares
                // the new count with it to see whether this purchase dropped a reward.
                Uncommon.UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(ShrineChanceBehavior),
                    nameof(ShrineChanceBehavior.AddShrineStack)), new HarmonyMethod(typeof(DefiantGouge), nameof(BeforeChancePurchase)),
                    new HarmonyMethod(typeof(DefiantGouge), nameof(AfterChancePurchase)));
            }
            Tweaks.ModCompatibility.LookingGlassStatRegistry.RegisterItem(() =>
                c.Item ? (ItemIndex)c.Item.itemIndex : ItemIndex.None, (master, stacks, text) =>
                    GougeStats(stacks),
                () => c.Active);
            c.Text(() => "<style=cIsHealth>Using a shrine summons enemies</style>"
                + (c.F("Monster Credits Per Stack") == 0f ? "." : " <style=cStack>(+" +
                    (c.F("Monster Credits") > 0f ?
                        (c.F("Monster Credits Per Stack") / c.F("Monster Credits") * 100f).ToString("0.##") +
                        "% difficulty per stack" :
                        c.F("Monster Credits Per Stack").ToString("0.##") + " monster credits per stack") +
                    ").</style>")
                + (c.B("Reward An Item") ?
                    " Defeating them all drops an <style=cIsUtility>item</style>"
                    + (c.F("Extra Item Chance Per Stack (%)") == 0f ? "" :
                        ", with a <style=cIsUtility>0%</style> <style=cStack>(+" +
                        c.F("Extra Item Chance Per Stack (%)").ToString("0.##") + "% per stack)</style> chance to drop an additional item")
                    + "."
                    : ""),
                () => c.B("Reward An Item") ? "Defeat <style=cIsHealth>enemies summoned by shrines</style> for items." :
                    "<style=cIsHealth>Using shrines summons enemies.</style>");
        }
        /// <summary>
        /// Builds stat lines from every numeric entry, skipping the ' Per Stack' companions. The
        /// extra-item chance counts only stacks beyond the first and is hidden when rewards are
        /// off. Other values of 0 or -1 are skipped, except the enemy gold reward, which is always
        /// shown.
        /// </summary>
        private static string GougeStats(int stacks) {
            string text = "";
            foreach (System.Collections.Generic.KeyValuePair<string, ConfigEntry<float>> entry in c.Numbers) {
                string key = entry.Key;
                bool itemChance = key == "Extra Item Chance Per Stack (%)";
                if (key.EndsWith(" Per Stack") || (itemChance && !c.B("Reward An Item"))) continue;
                float value = itemChance ? c.F(key) * Mathf.Max(0, stacks - 1) : c.Total(key, stacks);
                if (!itemChance && key != "Enemy Gold Reward (%)" && (value == 0f || value == -1f)) continue;
                text = Tweaks.ModCompatibility.LookingGlassStatRegistry.AddValue(text,
                    itemChance ? "Extra Item Chance" : key.Replace(" (%)", ""), value,
                    key.EndsWith(" (%)") ? "%" : "", "#E5C962");
            }
            return text;
        }

        private static void BeforeChancePurchase(ShrineChanceBehavior __instance, out int __state) {
            __state = (int)successfulPurchases.GetValue(__instance);
        }
        /// <summary>
        /// Recorded only on the server, matching where Interact runs.
        /// </summary>
        private static void AfterChancePurchase(ShrineChanceBehavior __instance, Interactor activator, int __state) {
            if (!NetworkServer.active) return;
            var result = chanceResults.GetOrCreateValue(__instance);
            result.Buyer = activator; result.Frame = Time.frameCount;
            result.Success = (int)successfulPurchases.GetValue(__instance) > __state;
        }
        /// <summary>
        /// Runs when any interaction begins; it acts only on the server, for an interactor carrying
        /// the item, on a shrine that does not disable spawning.
        /// </summary>
        private static void Interact(Interactor interactor, GameObject interactableObject) {
            if (!NetworkServer.active || !Run.instance || !interactor || !interactableObject) return;
            CharacterBody body = interactor.GetComponent<CharacterBody>();
            int stacks = c.Count(body); if (stacks == 0) return;
            PurchaseInteraction purchase = interactableObject.GetComponent<PurchaseInteraction>();
            if (!purchase || !purchase.isShrine || purchase.disableSpawnOnInteraction) return;
            bool reward = true; ShrineChanceBehavior chance = interactableObject.GetComponent<ShrineChanceBehavior>();
            if (chance) {
                // A Chance Shrine counts as rewarded only if the stored result is from this same
                // interactor, this same frame, and a successful purchase. The entry is then
                // removed so it cannot be reused for a later interaction.
                ChanceResult result; bool matched = chanceResults.TryGetValue(chance, out result) &&
                    result.Buyer == interactor && result.Frame == Time.frameCount && result.Success;
                chanceResults.Remove(chance);
                reward = !c.B("Chance Shrine Requires Successful Purchase") || matched;
            }
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/Encounters/MonstersOnShrineUseEncounter");
            if (!prefab) return;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, interactableObject.transform.position, Quaternion.identity);
            CombatDirector director = instance.GetComponent<CombatDirector>();
            CombatSquad squad = instance.GetComponent<CombatSquad>();
            if (!director || !squad) { UnityEngine.Object.Destroy(instance); return; }
            // Credits are the stacked total times the stage's entry difficulty, or the run's
            // current difficulty when there is no stage instance.
            float credits = c.Total("Monster Credits", stacks) *
                (Stage.instance ? Stage.instance.entryDifficultyCoefficient : Run.instance.difficultyCoefficient);
            DirectorCard card = director.SelectMonsterCardForCombatShrine(credits);
            // If no monster card fits the credits, the unspawned encounter is destroyed and
            // nothing is summoned.
            if (card == null) { UnityEngine.Object.Destroy(instance); return; }
            ShrineEncounterRewards.ConfigureGold(director, () => c.Active ? c.F("Enemy Gold Reward (%)") : 100f);
            if (c.B("Reward An Item") && reward) instance.AddComponent<Encounter>()
                .Setup(director, squad, ShrineEncounterRewards.BoundsFor(interactableObject), stacks);
            // The squad and single-wave setting must be in place before the object is spawned on
            // the network and activated.
            director.combatSquad = squad; director.shouldSpawnOneWave = true;
            NetworkServer.Spawn(instance); director.CombatShrineActivation(interactor, credits, card);
        }
        /// <summary>
        /// Picks one rarity by weight, leaving out rarities with weight 0 or with no items passing
        /// SpawnRequirements. It then picks one item uniformly from that list. With the per-player
        /// setting on, the same pickup is launched once per participating player (at least once),
        /// around one shared random angle.
        /// </summary>
        private static void Drop(Bounds bounds) {
            Run run = Run.instance;
            List<PickupIndex>[] tiers = { run.availableTier1DropList, run.availableTier2DropList,
                run.availableTier3DropList, run.availableBossDropList, run.availableLunarItemDropList,
                run.availableVoidTier1DropList, run.availableVoidTier2DropList, run.availableVoidTier3DropList,
                run.availableVoidBossDropList };
            var selection = new WeightedSelection<List<PickupIndex>>(8);
            for (int i = 0; i < tiers.Length; i++) {
                float weight = c.F(rarities[i] + " Reward Weight");
                if (weight <= 0f) continue;
                var choices = tiers[i].Where(p => {
                    PickupDef pickup = PickupCatalog.GetPickupDef(p);
                    ItemDef item = pickup == null ? null : ItemCatalog.GetItemDef(pickup.itemIndex);
                    return item && SpawnRequirements.ItemAllowed(item);
                }).ToList();
                if (choices.Count > 0) selection.AddChoice(choices, weight);
            }
            // If every rarity was excluded, nothing is dropped, and Pay's loop just repeats this
            // no-op.
            if (selection.Count == 0) return;
            List<PickupIndex> pool = selection.Evaluate(run.treasureRng.nextNormalizedFloat);
            var picked = new UniquePickup(pool[run.treasureRng.RangeInt(0, pool.Count)]);
            int copies = c.B("Reward Each Player") ? Mathf.Max(1, run.participatingPlayerCount) : 1;
            float angle = run.treasureRng.nextNormalizedFloat * 360f;
            ShrineEncounterRewards.PlayRewardEffect(bounds.center);
            for (int i = 0; i < copies; i++) ShrineEncounterRewards.Launch(picked, bounds, i, copies, angle);
        }
    }
}
