/*
 * Exposes Helfire Tincture tuning. It binds the 12-second duration literal in
 * EquipmentSlot.FireBurnNearby, then the radius, burn, self-damage and damage-multiplier fields on
 * the HelfireController prefab.
 */
using RoR2;
using UnityEngine;
namespace Tweaks.Items.Lunar {
internal static class HelfireTincture {
    internal static void Init() => LunarConfigSupport.RegisterEquipment("BurnNearby", Configure);
    private static void Configure(LunarConfig c) {
        c.Literal("RoR2.EquipmentSlot", "FireBurnNearby", 12f, "Duration");
        GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/HelfireController");
        // If the prefab fails to load, only the duration literal is bound, since every field
        // binding below needs the controller.
        if (!prefab) return;
        HelfireController controller = prefab.GetComponent<HelfireController>();
        c.PrefabField(controller, "baseRadius", "Radius");
        c.PrefabField(controller, "dotDuration", "Burn Duration");
        c.PrefabField(controller, "interval", "Burn Application Interval");
        c.PrefabField(controller, "healthFractionPerSecond", "Self Damage Per Second (%)", 100f);
        c.PrefabField(controller, "allyDamageScalar", "Ally Damage Multiplier");
        c.PrefabField(controller, "enemyDamageScalar", "Enemy Damage Multiplier");
    }
}
}
