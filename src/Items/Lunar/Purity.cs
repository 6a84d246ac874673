/*
 * Replaces Purity's vanilla cooldown and luck effects with configurable amounts by patching
 * CharacterBody.RecalculateStats. The transpiler inserts a call before each write to a skill's
 * flat cooldown reduction and to the master's luck. AdjustCooldown and AdjustLuck then receive the
 * value about to be stored, remove Purity's built-in share and add the configured totals. The
 * transpiler sets StatsPatched, and Active depends on it, so the adjustments, text and stat
 * display stay inert if the expected writes are not found. While the Benthic Bloom swap is on, the
 * cooldown part uses Benthic Bloom stacks and wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RaldaLio;
using Tweaks.ModCompatibility;
using Tweaks.Items.Void;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Lunar
{
    internal static class Purity
    {
        private const string CooldownKey = "Cooldown Reduction (s)";
        private const string LuckKey = "Luck";
        private static UncommonConfig settings;
        internal static bool StatsPatched { get; private set; }
        /// <summary>
        /// The swap and the item's own setting only count once the IL rewrite has succeeded;
        /// otherwise the native values pass through unchanged.
        /// </summary>
        private static bool Active => StatsPatched && (BenthicBloom.SwapActive || settings.Active);

        internal static void Init()
        {
            settings = new UncommonConfig("Purity", "LunarBadLuck", true, "Lunar");
            settings.Pair(CooldownKey, -2f, -1f, "Flat skill cooldown change in seconds. Negative values reduce cooldowns. Vanilla: -2s, -1s per stack.", -100000f);
            settings.Pair(LuckKey, -1f, -1f, "Luck change. Negative luck favours unfavourable outcomes. Vanilla: -1, -1 per stack.", -100000f);
            UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
                transpiler: new HarmonyMethod(typeof(Purity), nameof(RecalculateStatsIL)));
            // Description and pickup text switch the cooldown half to Benthic Bloom's wording
            // during the swap, while the luck half always describes Purity.
            BenthicBloom.RegisterText(settings, () => Active, () => (BenthicBloom.SwapActive ? BenthicBloom.UpgradeDescription() : CooldownDescription()) + " " + LuckDescription(),
                () => (BenthicBloom.SwapActive ? BenthicBloom.UpgradePickup() : CooldownPickup()) + " " + LuckPickup());
            // The item index resolves lazily and falls back to -1 while the item definition is
            // unavailable. The stat line appends the luck total for the given stack count to the
            // cooldown entry.
            LookingGlassStatRegistry.RegisterItem(() => (ItemIndex)(RoR2Content.Items.LunarBadLuck ? (int)RoR2Content.Items.LunarBadLuck.itemIndex : -1), (_, stacks, text) =>
            {
                string cooldown = BenthicBloom.SwapActive ? BenthicBloom.UpgradeStat(stacks) : CooldownStat(stacks);
                return LookingGlassStatRegistry.AddValue(cooldown, LuckKey, settings.Total(LuckKey, stacks), "", "#E58262");
            }, () => Active);
        }

        /// <summary>
        /// The "Reduce" wording with negated, positive numbers is used only when both the base and
        /// the per-stack values are non-positive; the defaults -2 and -1 read "by 2s (+1s per
        /// stack)". Any positive part falls back to the generic signed value.
        /// </summary>
        internal static string CooldownDescription()
        {
            float value = settings.F(CooldownKey), extra = settings.F("Cooldown Reduction (s) Per Stack");
            return value <= 0f && extra <= 0f
                ? "Reduce <style=cIsUtility>skill cooldowns</style> by <style=cIsUtility>" + Number(-value) + "s</style>" + StackText(-extra, "s") + "."
                : "Change <style=cIsUtility>skill cooldowns</style> by " + settings.V(CooldownKey, "s", "cIsUtility") + ".";
        }
        /// <summary>
        /// Unlike the cooldown text, the unlucky wording needs a strictly negative base; a zero
        /// base with a negative per-stack value gets the generic text, coloured cIsUtility.
        /// </summary>
        private static string LuckDescription()
        {
            float value = settings.F(LuckKey), extra = settings.F("Luck Per Stack");
            return value < 0f && extra <= 0f
                ? "All random effects are rolled <style=cDeath>+" + Number(-value) + "</style>" + StackText(-extra, "") + " times for an <style=cDeath>unfavourable outcome</style>."
                : "Change your luck by " + settings.V(LuckKey, "", value < 0f ? "cDeath" : "cIsUtility") + ".";
        }
        /// <summary>
        /// Invariant culture keeps the decimal point fixed, and at most two decimals are shown, so
        /// 1.5 prints as 1.5 and 2 as 2.
        /// </summary>
        private static string Number(float value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        private static string StackText(float extra, string unit) => extra > 0f ? " <style=cStack>(+" + Number(extra) + unit + " per stack)</style>" : "";
        internal static string CooldownPickup() => settings.F(CooldownKey) <= 0f && settings.F("Cooldown Reduction (s) Per Stack") <= 0f ? "Reduce skill cooldowns." : "Change skill cooldowns.";
        private static string LuckPickup() => settings.F(LuckKey) < 0f && settings.F("Luck Per Stack") <= 0f ? "<style=cDeath>Become unlucky</style>." : "Change your luck.";
        internal static string CooldownStat(int stacks) => LookingGlassStatRegistry.AddValue("", "Flat Skill Cooldown Change", settings.Total(CooldownKey, stacks), "s", "#91C8DD");

        /// <summary>
        /// Works on the value about to be stored in flatCooldownReduction. It subtracts stacks + 1
        /// (3 for two Purity stacks, nothing with none), then subtracts the configured total.
        /// During the swap the configured total follows the Benthic Bloom count, while the removed
        /// share still follows the Purity count.
        /// </summary>
        private static float AdjustCooldown(float nativeReduction, CharacterBody body)
        {
            if (!Active || !body.inventory) return nativeReduction;
            int native = body.inventory.GetItemCountEffective(RoR2Content.Items.LunarBadLuck);
            int void_ = BenthicBloom.SwapActive ? body.inventory.GetItemCountEffective(DLC1Content.Items.CloverVoid) : native;
            return nativeReduction - (native > 0 ? native + 1f : 0f) - settings.Total(CooldownKey, void_);
        }
        /// <summary>
        /// Adds one luck back per Purity stack, undoing the native penalty, then applies the
        /// configured total for the same count.
        /// </summary>
        private static float AdjustLuck(float nativeLuck, CharacterBody body)
        {
            if (!Active || !body.inventory) return nativeLuck;
            int native = body.inventory.GetItemCountEffective(RoR2Content.Items.LunarBadLuck);
            return nativeLuck + native + settings.Total(LuckKey, native);
        }

        /// <summary>
        /// At each rewritten setter call, the target object and the value are already on the stack.
        /// Pushing the body and calling the adjuster replaces that value before the setter consumes
        /// it.
        /// </summary>
        private static IEnumerable<CodeInstruction> RecalculateStatsIL(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = input.ToList();
            MethodInfo cooldownSetter = AccessTools.PropertySetter(typeof(GenericSkill), nameof(GenericSkill.flatCooldownReduction));
            MethodInfo luckSetter = AccessTools.PropertySetter(typeof(CharacterMaster), nameof(CharacterMaster.luck));
            // The method is only rewritten if it has exactly four cooldown writes and one luck
            // write; any other count leaves it unpatched and Active false.
            StatsPatched = cooldownSetter != null && luckSetter != null
                && code.Count(i => i.Calls(cooldownSetter)) == 4 && code.Count(i => i.Calls(luckSetter)) == 1;
            if (!StatsPatched)
            {
                Log.Warning("Purity: native cooldown or luck assignments could not be verified. Purity settings and the Benthic Bloom swap are disabled.");
                return code;
            }
            List<CodeInstruction> output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in code)
            {
                bool cooldown = instruction.Calls(cooldownSetter);
                if (cooldown || instruction.Calls(luckSetter))
                {
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the inserted load so that branches which targeted the setter
                    // still pass through the adjustment.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    output.AddRange(new[] { load, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Purity), cooldown ? nameof(AdjustCooldown) : nameof(AdjustLuck))) });
                }
                output.Add(instruction);
            }
            return output;
        }
    }
}
