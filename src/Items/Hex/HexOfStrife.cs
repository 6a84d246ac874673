/*
 * Hex of Strife either scales the teleporter's extra boss stacks or, in the rework, sets them to
 * zero. The rework then applies holder penalties against bosses through the shared pre-damage
 * event. Mountain runs on each teleporter recalculation, and Damage adjusts every non-rejected
 * hit.
 */
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Hex;

internal static class HexOfStrife
{
    private static UncommonConfig c;

    internal static void Init()
    {
        c = HexMechanics.Create("Hex of Strife", "HexMountain");
        c.B("Rework", true, "Replace harder teleporter bosses with holder-only penalties against bosses. False restores the configurable vanilla effect.");
        c.Pair("Damage Taken From Bosses Increase (%)", 30f, 30f, "Rework: additional incoming boss damage.");
        c.Pair("Damage Dealt To Bosses Reduction (%)", 30f, 30f, "Rework: outgoing boss damage reduction with diminishing stacking.");
        c.StatValue = (key, count, value) => c.B("Rework") && (key == "Damage Taken From Bosses Increase (%)" || key == "Damage Dealt To Bosses Reduction (%)") ?
            HexMechanics.Penalty(c, key, count) : value;
        c.N("Vanilla Mountain Stacks Per Item", 1f, "Vanilla: 1 extra boss difficulty stack per item.");
        HexMechanics.Patch(typeof(TeleporterInteraction), "RecalculateHexMountainCount", typeof(HexOfStrife), null, nameof(Mountain));
        UncommonItemSupport.BeforeDamage += Damage;
        HexMechanics.Text(c,
            () => c.B("Rework") ? "Take " + HexMechanics.PenaltyText(c, "Damage Taken From Bosses Increase (%)") + " more damage from bosses. Deal " +
              HexMechanics.PenaltyText(c, "Damage Dealt To Bosses Reduction (%)") + " less damage to bosses." :
              "Increases teleporter boss difficulty by " + c.V("Vanilla Mountain Stacks Per Item", "", "cDeath") + " <style=cStack>(per stack)</style>.",
            () => c.B("Rework") ? "Take more damage from bosses and deal less damage to them." : "Increases teleporter boss difficulty.");
    }

    private static void Mountain(TeleporterInteraction __instance)
    {
        // Rescales the stack count computed by the native recalculation. Mathf.RoundToInt rounds
        // halves to even, so 3 × 1.5 = 4.5 becomes 4.
        if (c.Active) __instance.hexBonusStacks = c.B("Rework") ? 0 : Mathf.RoundToInt(__instance.hexBonusStacks * c.F("Vanilla Mountain Stacks Per Item"));
    }

    /// <summary>
    /// Champions count as bosses too.
    /// </summary>
    private static bool Boss(CharacterBody b) => b && (b.isBoss || b.isChampion);
    private static void Damage(HealthComponent victim, DamageInfo info)
    {
        if (!c.Active || !c.B("Rework") || info.rejected) return;
        CharacterBody attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        // When a boss hits a boss, both lines can apply to the same hit.
        if (Boss(attacker)) info.damage *= 1f + HexMechanics.Penalty(c, "Damage Taken From Bosses Increase (%)", c.Count(victim.body)) / 100f;
        if (Boss(victim.body)) info.damage *= 1f - HexMechanics.Penalty(c, "Damage Dealt To Bosses Reduction (%)", c.Count(attacker)) / 100f;
    }
}
