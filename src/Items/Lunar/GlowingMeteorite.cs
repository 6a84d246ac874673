/*
 * Registers the Meteor equipment config and attaches the MeteorStorm networked prefab to it.
 */
using RoR2;
using UnityEngine;

namespace Tweaks.Items.Lunar {
internal static class GlowingMeteorite {
    internal static void Init() =>
        LunarConfigSupport.RegisterEquipment("Meteor", c => {
            c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/MeteorStorm"));
        });
}
}
