/*
 * Hex of Rain either keeps the vanilla difficulty increase, with a configurable per-stack amount,
 * or, in the rework, zeroes it. The rework applies holder damage penalties through the shared
 * pre-damage event. StatValue makes the displayed stats match the penalties actually applied.
 */
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Hex;

internal static class HexOfRain
{
    private static UncommonConfig c;

    internal static void Init()
    {
        c = HexMechanics.Create("Hex of Rain", "IncreasedDifficulty");
        c.B("Rework", true, "Replace team-wide difficulty scaling with damage penalties for the holder. False restores the configurable vanilla effect.");
        c.Pair("Damage Taken Increase (%)", 20f, 20f, "Rework: additional damage taken by the holder.");
        c.Pair("Damage Dealt Reduction (%)", 20f, 20f, "Rework: damage dealt reduction with diminishing stacking.");
        // In the rework, the two penalty keys report HexMechanics.Penalty instead of the raw
        // value.
        c.StatValue = (key, count, value) => c.B("Rework") && (key == "Damage Taken Increase (%)" || key == "Damage Dealt Reduction (%)") ? HexMechanics.Penalty(c, key, count) : value;
        c.N("Vanilla Difficulty Increase Per Stack (%)", 25f, "Vanilla: 25%. Retains vanilla multiplayer scaling.");
        // The native .25 per stack becomes 0 under the rework, removing the difficulty effect.
        c.Literal("RoR2.Run", "RecalculateDifficultyCoefficentInternal", .25f,
            () => c.B("Rework") ? 0f : c.F("Vanilla Difficulty Increase Per Stack (%)") / 100f, "IncreasedDifficulty");
        UncommonItemSupport.BeforeDamage += Damage;
        HexMechanics.Text(c,
            () => c.B("Rework") ? "Take " + HexMechanics.PenaltyText(c, "Damage Taken Increase (%)") +
                " more damage. Deal " + HexMechanics.PenaltyText(c, "Damage Dealt Reduction (%)") + " less damage." :
                "Increases <style=cDeath>difficulty</style> by " + c.V("Vanilla Difficulty Increase Per Stack (%)", "%", "cDeath") + " <style=cStack>(per stack)</style>.",
            () => c.B("Rework") ? "Take more damage and deal less damage." : "Increases difficulty.");
    }

    private static void Damage(HealthComponent victim, DamageInfo info)
    {
        // Skips rejected hits so no scaling is applied to damage that will not land.
        if (!c.Active || !c.B("Rework") || info.rejected) return;
        int victimCount = c.Count(victim.body), attackerCount = c.Count(info.attacker ? info.attacker.GetComponent<CharacterBody>() : null);
        // Both penalties multiply together. If they came to 20 and 20, a hit scales by 1.2 × 0.8 =
        // 0.96.
        info.damage *= (1f + HexMechanics.Penalty(c, "Damage Taken Increase (%)", victimCount) / 100f) *
            (1f - HexMechanics.Penalty(c, "Damage Dealt Reduction (%)", attackerCount) / 100f);
    }
}
