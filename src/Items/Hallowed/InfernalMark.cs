/*
 * Registers config for the item with internal name "CausticPheromones". Five float literals in its
 * damage handler become config entries, the second and third literal 5 getting their own keys
 * through occurrence 1 and 2. The behaviour's static prefab fields and the aura prefab, loaded
 * through Addressables, have their component fields bound as well.
 */
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Hallowed
{
    internal static class InfernalMark
    {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
        internal static void Init() => HallowedSupport.Register("CausticPheromones", Configure);
        private static void Configure(HallowedConfig c)
        {
            var a = c.Values;
            c.Literal("RoR2.Items.CausticPheromonesBehavior", "OnServerDamageDealt", 75f, "Maximum Trigger Chance (%)", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.CausticPheromonesBehavior", "OnServerDamageDealt", 5f, "Exhaustion Duration", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.CausticPheromonesBehavior", "OnServerDamageDealt", 10f, "Hits To Activate", 1f, 0, null, int.MaxValue);
            c.Literal("RoR2.Items.CausticPheromonesBehavior", "OnServerDamageDealt", 5f, "On Server Damage Dealt - PheromoneExhaustionDuration 2", 1f, 1, null, int.MaxValue);
            c.Literal("RoR2.Items.CausticPheromonesBehavior", "OnServerDamageDealt", 5f, "On Server Damage Dealt - PheromoneExhaustionDuration 3", 1f, 2, null, int.MaxValue);
            c.Assets("RoR2.Items.CausticPheromonesBehavior");
            // The load may complete after the item's Load pass. Prefab runs only if loading
            // succeeds, and handles config saving itself.
            UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/CasuticPheromones/CausticPheromonesAura.prefab").Completed += op => { if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded) c.Prefab(op.Result); };
        }
    }
}
