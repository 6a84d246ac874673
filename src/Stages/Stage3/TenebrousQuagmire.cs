/*
 * Spawns a Hallowed Shrine base on the "mire" scene when "DLC4" is enabled. Before spawning, it
 * checks through reflection that the base's HallowingShrineSplitBase component lists hand prefabs
 * and that none are missing.
 */
using HarmonyLib;

namespace Tweaks.Stages.Stage3
{
    internal static class TenebrousQuagmire
    {
        internal static void Init()
        {
            var shrine = StageFeatureSpawnHelper.Bind("Stages - Stage 3 - Tenebrous Quagmire - Hallowed Shrine", "mire", "Hallowed Shrine", -209.77f, 29.86f, 210.25f, 0.73f, -0.68f, 0f);
            StageFeatureSpawnHelper.Register(shrine, (spawn, rng) =>
            {
                if (!SpawnRequirements.ExpansionEnabled("DLC4")) return;
                var prefab = StageInteractableAssets.Interactable("Hallow", "HallowingShrineSplitBase");
                // Looked up by name in the RoR2 assembly; if absent, the component and nodes end
                // up null and the check below throws.
                var scriptType = typeof(RoR2.Run).Assembly.GetType("HallowingShrineSplitBase");
                var component = scriptType == null ? null : prefab.GetComponent(scriptType);
                var nodes = component == null ? null : AccessTools.Field(scriptType, "NodePrefabsToSpawn")?.GetValue(component) as UnityEngine.GameObject[];
                if (nodes == null || nodes.Length == 0) throw new System.InvalidOperationException("Hallowed Shrine base is missing its hand prefabs.");
                // A destroyed or unassigned entry fails the check before anything spawns.
                foreach (var node in nodes) if (!node) throw new System.InvalidOperationException("Hallowed Shrine base contains a missing hand prefab.");
                StageFeatureSpawnHelper.Spawn(spawn, prefab);
            });
        }
    }
}
