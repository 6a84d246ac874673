/*
 * Registers config for the item with internal name "SprintDamage", binding only the component
 * fields of prefabs held in its behaviour's static GameObject fields.
 */
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Hallowed
{
    internal static class RitualHelmet
    {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
        internal static void Init() => HallowedSupport.Register("SprintDamage", Configure);
        private static void Configure(HallowedConfig c)
        {
            var a = c.Values;
            c.Assets("RoR2.Items.SprintDamageBodyBehavior");
        }
    }
}
