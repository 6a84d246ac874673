/*
 * Adds up to three cloaked chests to a stage-3 scene at spots chosen at random from a fixed list.
 * Register binds an enable switch, three chance settings and one placement per given position. It
 * then registers a scene callback that rolls the chances, shuffles the spots and spawns that many
 * chests.
 */
using UnityEngine;
using Config;
namespace Tweaks.Stages;
internal static class CloakedChestSpawnHelper
{
    internal static void Register(string scene, string title, params Vector3[] positions)
    {
        string section = $"Stages - Stage 3 - {title} - Cloaked Chests";
        var enabled = ConfigManager.BindBool(section, "Enabled", true, "Add cloaked chests at randomly selected locations.");
        var chances = new[] { StageFeatureSpawnHelper.Percent(section, "First Chest Chance (%)", 100, "Independent chance to add one chest."), StageFeatureSpawnHelper.Percent(section, "Second Chest Chance (%)", 60, "Independent chance to add another chest, even if the first roll fails."), StageFeatureSpawnHelper.Percent(section, "Third Chest Chance (%)", 30, "Independent chance to add another chest, even if earlier rolls fail.") };
        var locations = new System.Collections.Generic.List<StageFeatureSpawnHelper.Settings>();
        // Positions are lettered in order, so index 0 becomes Location A and index 1 becomes
        // Location B.
        for (int i = 0; i < positions.Length; i++) locations.Add(Stage3SpawnHelper.Location($"{section} - Location {(char)('A' + i)}", scene, $"{title} Cloaked Chest {(char)('A' + i)}", positions[i]));
        StageFeatureSpawnHelper.RegisterScene(scene, title + " cloaked chests", rng =>
        {
            if (!ConfigManager.Get(enabled) || !SpawnRequirements.ExpansionEnabled("DLC2")) return;
            // Each roll counts on its own; results of hit, miss, hit give a count of 2.
            int count = 0; foreach (var chance in chances) if (StageFeatureSpawnHelper.Roll(ConfigManager.Get(chance), rng)) count++;
            if (count == 0) return;
            // Shuffles a copy, so the registered order stays fixed across calls and no spot is
            // used twice in one call.
            var choices = new System.Collections.Generic.List<StageFeatureSpawnHelper.Settings>(locations);
            Stage3SpawnHelper.Shuffle(choices, rng);
            var prefab = StageInteractableAssets.Card("Stealthed", "RoR2.ChestBehavior").prefab;
            // The chest count is also capped by the number of locations.
            for (int i = 0; i < count && i < choices.Count; i++) StageFeatureSpawnHelper.Spawn(choices[i], prefab, instance => { instance.name += "_Stealthed"; Stage3SpawnHelper.ScaleCost(instance, 1); });
        });
    }
}
