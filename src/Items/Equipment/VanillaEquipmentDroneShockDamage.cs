using RoR2;

namespace Tweaks.Items.Equipment;

/// <summary>Drone shock damage: registers native configuration while retaining the vanilla operation.</summary>
internal static class VanillaEquipmentDroneShockDamage
{
    internal static void Init() => RoR2Application.onLoad += Load;

    private static void Load()
    {
        EquipmentConfig c = VanillaEquipmentDefaults.Create("DroneShockDamage");
        // Create returns null when the equipment is unavailable, so nothing is registered.
        if (c == null) return;
        var native = new EquipmentNativeConfig(c.Values, c.Id);
        VanillaEquipmentDefaults.PreserveText(c, native);
    }
}
