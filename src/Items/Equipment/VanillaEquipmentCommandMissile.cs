/*
 * On game load, creates configuration for the missile equipment, exposes Missiles and Damage (%)
 * through VanillaEquipmentDefaults.Number and keeps the game's text. It stops if creation returns
 * null.
 */
using RoR2;

namespace Tweaks.Items.Equipment;

/// <summary>Disposable Missile Launcher: exposes missile count and damage while retaining the vanilla operation.</summary>
internal static class VanillaEquipmentCommandMissile
{
    internal static void Init() => RoR2Application.onLoad += Load;

    private static void Load()
    {
        EquipmentConfig c = VanillaEquipmentDefaults.Create("CommandMissile");
        if (c == null) return;
        var native = new EquipmentNativeConfig(c.Values, c.Id);
        VanillaEquipmentDefaults.Number(c, "Missiles", 12, "Missiles launched per use.", "FireCommandMissile", 12, 1);
        // Each default equals the native number times the last argument: 12 × 1 and 3 × 100.
        VanillaEquipmentDefaults.Number(c, "Damage (%)", 300, "Damage per missile.", "FireMissile", 3, 100);
        VanillaEquipmentDefaults.PreserveText(c, native);
    }
}
