/*
 * Exposes the Hex of Pain health curse amount, applied in stat recalculation, as a percentage
 * setting.
 */
using RoR2;

namespace Tweaks.Items.Hex;

internal static class HexOfPain
{
    internal static void Init() => HexConfigSupport.Register("HexCurse", Configure);

    private static void Configure(HexConfig c) => c.Count("RoR2.CharacterBody", "RecalculateStats", "HexCurse", .3f, "Health Curse (%)", 100f);
}
