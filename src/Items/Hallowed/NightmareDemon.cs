/*
 * Registers config for the item with internal name "DreamDemon". Four literals in its damage
 * handler become config entries, and static prefab fields of the behaviour and of the projectile
 * controller types are scanned.
 */
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Hallowed
{
    internal static class NightmareDemon
    {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
        internal static void Init() => HallowedSupport.Register("DreamDemon", Configure);
        private static void Configure(HallowedConfig c)
        {
            var a = c.Values;
            c.Literal("RoR2.Items.DreamDemonBehavior", "OnServerDamageDealt", 20f, "Trigger Chance (%)", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.DreamDemonBehavior", "OnServerDamageDealt", 0.5f, "Projectile Spawn Offset", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.DreamDemonBehavior", "OnServerDamageDealt", 6f, "Damage Coefficient Per Stack", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.DreamDemonBehavior", "OnServerDamageDealt", 5f, "Projectile Speed", 1f, 0, null, int.MaxValue);
            // Type names that are not found in the game assembly are skipped by Assets.
            c.Assets("RoR2.Items.DreamDemonBehavior", "RoR2.Projectile.DreamDemonProjectileController", "RoR2.Projectile.DreamDemonProjectileController+GrowthThresholdInfo", "RoR2.Projectile.DreamDemonProjectileController+OnTargetTakeDamageServerListener");
        }
    }
}
