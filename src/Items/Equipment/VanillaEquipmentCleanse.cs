/*
 * Once the game has loaded, creates Cleanse's configuration, wraps its values in a native
 * configuration and keeps the game's own text. Nothing happens when no configuration is returned.
 */
using RoR2;

namespace Tweaks.Items.Equipment;

/// <summary>Cleanse: registers native configuration while retaining the vanilla operation.</summary>
internal static class VanillaEquipmentCleanse
{
    internal static void Init() => RoR2Application.onLoad += Load;

    private static void Load()
    {
        EquipmentConfig c = VanillaEquipmentDefaults.Create("Cleanse");
        if (c == null) return;
        var native = new EquipmentNativeConfig(c.Values, c.Id);
        VanillaEquipmentDefaults.PreserveText(c, native);
    }
}
