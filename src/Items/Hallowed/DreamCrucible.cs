/*
 * Registers Dream Crucible so Hallowed support exposes two static fields of the low-health orb
 * spawner behaviour and marks its assets.
 */
using RoR2;
using RoR2.Items;
using static Tweaks.Items.Hallowed.HallowedSupport;

namespace Tweaks.Items.Hallowed;

internal static class DreamCrucible
{
    internal static void Init()
    {
        Register("LowHealthOrbSpawner", Configure);
    }

    private static void Configure(HallowedConfig c)
    {
        // Each field is paired with the method that reads it, given as "Type|Method".
        c.StaticField("RoR2.Items.LowHealthOrbSpawnerBehavior", "baseChanceNormalized",
            new[] { "RoR2.Items.LowHealthOrbSpawnerBehavior|GetRollChanceNormalized" });
        c.StaticField("RoR2.Items.LowHealthOrbSpawnerBehavior", "intervalBetweenRestorations",
            new[] { "RoR2.Items.LowHealthOrbSpawnerBehavior|FixedUpdate" });
        c.Assets(new[] { "RoR2.Items.LowHealthOrbSpawnerBehavior" });
    }
}
