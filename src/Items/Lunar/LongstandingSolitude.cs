/*
 * Makes Longstanding Solitude turn a holder's gold into team experience and grant free purchases
 * on level up. Convert, hooked on GiveMoneyWithOnLevelUpFreeUnlock, works on the server. It scales
 * each payment by the current level's XP span and a chest cost computed once per stage, keeping
 * per-master leftovers in a weak table. Grant, hooked on AddFreeChestBuff, adds one FreeUnlocks
 * stack per item, optionally capped. ConversionStats reports the net gold-cost change to the stat
 * registry.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Lunar {
internal static class LongstandingSolitude {
    private static UncommonConfig c;
    /// <summary>
    /// The table is keyed weakly by master, so a master's state goes away with it and needs no
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<CharacterMaster, State> states = new ConditionalWeakTable<CharacterMaster, State>();
    /// <summary>
    /// Remainder carries fractional XP between payments. PendingGold banks gold that arrived
    /// without a body or run. Cost is the chest cost cached for Stage, and a Stage of −1 forces the
    /// first computation.
    /// </summary>
    private sealed class State { internal double Remainder; internal double PendingGold; internal int Cost = 0; internal int Stage = -1; }
    internal static void Init() {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Longstanding Solitude", "OnLevelUpFreeUnlock", true, "Lunar");
        c.N("Maximum Free Purchases Per Level", -1f, "Maximum free purchases granted per level, with one purchase per item stack. -1 removes the stacking cap; it does not grant unlimited purchases. Vanilla: capped at 3.", -1f, 100000f);
        c.N("Experience Per Chest Cost (%)", 12f, "Gold equal to one difficulty-scaled small chest grants this percentage of the XP needed for the next level. This replaces normal gold income, not enemy XP. Vanilla: 12%.", 0f, 100000f);
        c.N("Base Chest Gold Cost", 25f, "Base gold cost used to scale the gold-to-XP conversion. Vanilla: 25.", 1f, 100000f);
        c.N("Extra Experience Per Stack (%)", 0f, "Percentage bonus to gold-converted XP per additional item. Vanilla: 1.25 percentage points added to the base conversion rate.", 0f, 100000f);
        c.N("Maximum Extra Experience (%)", 0f, "Cap on the stacking XP bonus. 0 is unlimited. Vanilla caps the conversion calculation at 8 items.", 0f, 100000f);
        c.N("Gold Cost Increase Per Stack (%)", 25f, "Increase the gold needed for the same converted XP per extra item. Only affects this holder's conversion, not the team's XP curve. Vanilla: 0%.", 0f, 100000f);
        if (c.Enabled.Value) {
            UncommonItemSupport.Patch(typeof(CharacterMaster), "GiveMoneyWithOnLevelUpFreeUnlock", typeof(LongstandingSolitude), nameof(Convert));
            UncommonItemSupport.Patch(typeof(CharacterBody), "AddFreeChestBuff", typeof(LongstandingSolitude), nameof(Grant));
        }
        c.ShowStat = _ => false;
        ModCompatibility.LookingGlassStatRegistry.RegisterItem(
            () => c.Item ? c.Item.itemIndex : RoR2.ItemIndex.None,
            (master, n, text) => ConversionStats(n),
            () => c.Active);
        c.Text(Description, () => "Gain free purchases on level up... <style=cIsHealth>but convert all gold into experience.</style>");
    }
    private static string ConversionStats(int count) {
        float extra = c.F("Extra Experience Per Stack (%)") * Math.Max(0, count - 1);
        float maximum = c.F("Maximum Extra Experience (%)");
        if (maximum > 0f) extra = Mathf.Min(extra, maximum);
        // This is the net gold needed per XP. For example, 3 stacks with a 25% cost increase and
        // no extra XP give 1.5 / 1 = 1.5, shown as +50%.
        float goldMultiplier = (1f + c.F("Gold Cost Increase Per Stack (%)") * Math.Max(0, count - 1) / 100f) /
                               (1f + extra / 100f);
        return ModCompatibility.LookingGlassStatRegistry.AddValue("",
            "Gold Required For Experience", (goldMultiplier - 1f) * 100f, "%", "#E5C962",
            goldMultiplier >= 1f ? "+" : "");
    }
    private static bool Convert(CharacterMaster __instance, uint amount) {
        // While BazaarGold blocks gold, no XP is given and the original payment is skipped.
        if (Tweaks.Bazaar.BazaarGold.BlocksGold) return false;
        int count = c.Active && __instance.inventory ? __instance.inventory.GetItemCountEffective(c.Item) : 0;
        // Clients and non-holders fall through to the original gold payment.
        if (!NetworkServer.active || count == 0) return true;
        CharacterBody body = __instance.GetBody();
        State state = states.GetOrCreateValue(__instance);
        if (!body || !Run.instance || !TeamManager.instance) {
            // Without a body, run or team manager, the gold is banked and still withheld from the
            // original. The next converted payment adds it in.
            state.PendingGold += amount;
            return false;
        }
        if (state.Stage != Run.instance.stageClearCount) {
            state.Stage = Run.instance.stageClearCount;
            // The chest cost is recomputed once per cleared-stage count and kept at least 1, so
            // the divisor below can't be zero.
            state.Cost = Mathf.Max(1, Run.instance.GetDifficultyScaledCost(Mathf.RoundToInt(c.F("Base Chest Gold Cost"))));
        }
        uint level = (uint)Mathf.Max(1, Mathf.FloorToInt(body.level));
        ulong span = TeamManager.GetExperienceForLevel(level + 1) - TeamManager.GetExperienceForLevel(level);
        float extra = c.F("Extra Experience Per Stack (%)") * (count - 1);
        float maximum = c.F("Maximum Extra Experience (%)");
        if (maximum > 0f) extra = Mathf.Min(extra, maximum);
        // This is the XP given per gold. With a 100-XP level span, 12%, one stack and a chest cost
        // of 25, it is 100 × 0.12 / 25 = 0.48, so 25 gold yields 12 XP.
        double multiplier = span * (c.F("Experience Per Chest Cost (%)") / 100.0) *
                            (1.0 + extra / 100.0) / (state.Cost *
                            (1.0 + c.F("Gold Cost Increase Per Stack (%)") * (count - 1) / 100.0));
        double exact = (amount + state.PendingGold) * multiplier + state.Remainder;
        state.PendingGold = 0.0;
        // Only whole XP is awarded. The rest, including a negative total that was floored to 0, is
        // kept in Remainder.
        ulong whole = (ulong)Math.Min(Math.Floor(Math.Max(0d, exact)), ulong.MaxValue);
        state.Remainder = exact - whole;
        if (whole != 0) TeamManager.instance.GiveTeamExperience(__instance.teamIndex, whole);
        return false;
    }
    /// <summary>One grant per stack, optionally capped at the configured number.</summary>
    internal static int PurchasesGranted(int stacks, int cap) =>
        cap < 0 ? Math.Max(0, stacks) : Math.Min(Math.Max(0, stacks), cap);

    /// <summary>
    /// The first stack's cost increase is shown as a fixed 0%, which matches the count − 1 used in
    /// the conversion.
    /// </summary>
    private static string Description() {
        return "On level up gain <style=cIsUtility>a free unlock</style> for the next purchase <style=cStack>(+1 per stack)</style>, but <style=cIsHealth>all gold is converted</style> to <style=cIsUtility>experience</style>." + (c.F("Gold Cost Increase Per Stack (%)")==0f?"":" <style=cIsHealth>Increases the gold required</style> to gain experience by <style=cIsHealth>0%</style> <style=cStack>(+" + c.F("Gold Cost Increase Per Stack (%)").ToString("0.##") + "% per stack)</style>.");
    }
    private static bool Grant(CharacterBody __instance) {
        int count = c.Count(__instance);
        if (!NetworkServer.active || count == 0) return true;
        // A cap below zero means uncapped; 5 stacks with a cap of 3 grant 3.
        int granted = PurchasesGranted(count, Mathf.RoundToInt(c.F("Maximum Free Purchases Per Level")));
        if (granted > 0) {
            // Adds to the existing buff count and the master's tracked free unlocks. For holders
            // the original is skipped even when the cap grants nothing.
            __instance.SetBuffCount(DLC2Content.Buffs.FreeUnlocks.buffIndex, __instance.GetBuffCount(DLC2Content.Buffs.FreeUnlocks) + granted);
            if (__instance.master) __instance.master.trackedFreeUnlocks += (uint)granted;
        }
        return false;
    }
}
}
