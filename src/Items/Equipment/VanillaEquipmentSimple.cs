/*
 * Sets up two plain equipment configs on game load, each stopping when
 * VanillaEquipmentDefaults.Create returns null and ending by preserving the description text
 * against configured values.
 */
using RoR2;
using UnityEngine;

namespace Tweaks.Items.Equipment
{
    internal static class VanillaEquipmentFruit
    {
        internal static void Init() => RoR2Application.onLoad += Load;
        private static void Load()
        {
            EquipmentConfig config = VanillaEquipmentDefaults.Create("Fruit"); if (config == null) return;
            EquipmentNativeConfig native = new EquipmentNativeConfig(config.Values, config.Id);
            // The vanilla 0.50 fraction is shown as 50 through the unit of 100.
            VanillaEquipmentDefaults.Number(config, "Healing (%)", 50, "Healing based on maximum health.", "FireFruit", .50f, 100f);
            VanillaEquipmentDefaults.PreserveText(config, native);
        }
    }

    internal static class VanillaEquipmentDeathProjectile
    {
        internal static void Init() => RoR2Application.onLoad += Load;
        private static void Load()
        {
            EquipmentConfig config = VanillaEquipmentDefaults.Create("DeathProjectile"); if (config == null) return;
            EquipmentNativeConfig native = new EquipmentNativeConfig(config.Values, config.Id);
            // The projectile prefab and any projectile prefabs it references are scanned for
            // configurable fields.
            native.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/DeathProjectile"));
            VanillaEquipmentDefaults.PreserveText(config, native);
        }
    }
}
