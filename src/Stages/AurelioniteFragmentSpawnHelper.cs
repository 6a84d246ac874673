/*
 * Spawns a Halcyon shrine reward at a configured stage position, either as loose dropped items or
 * as one item-choice pickup. Bind creates the placement settings plus a level mode and three
 * weights. Register hands Spawn to StageFeatureSpawnHelper as the scene callback. Spawn picks a
 * level with ChooseLevel, then reads the shrine prefab's reward tables through PrefabField; the
 * level sets both how many items appear and which tier table they come from.
 */
using RoR2;
using BepInEx.Configuration;
using UnityEngine;
using Config;
namespace Tweaks.Stages;
internal static class AurelioniteFragmentSpawnHelper
{
    internal sealed class Settings
    {
        internal StageFeatureSpawnHelper.Settings Spawn;
        internal ConfigEntry<LevelMode> Mode;
        internal ConfigEntry<float> Level1Weight, Level2Weight, Level3Weight;
    }
    internal enum LevelMode { Level1, Level2, Level3, Random, WeightedRandom }
    internal static Settings Bind(string section, string sceneName, string name, float x, float y, float z)
        => new() { Spawn = StageFeatureSpawnHelper.Bind(section, sceneName, name, x, y, z, 0, 1, 1.5f), Mode = ConfigManager.Bind(section, "Fragment Level", LevelMode.WeightedRandom, "Level1: choose 1 of 3 items. Level2: choose 2 of 4. Level3: choose 3 of 5. Random: equal chances. WeightedRandom: use the three configurable weights."), Level1Weight = Weight(section, "Level 1 Weight", 60f), Level2Weight = Weight(section, "Level 2 Weight", 30f), Level3Weight = Weight(section, "Level 3 Weight", 10f) };
    static ConfigEntry<float> Weight(string section, string key, float value) => ConfigManager.Bind(section, key, value, new ConfigDescription("Relative weight in WeightedRandom mode; zero excludes this level. If all weights are zero, use level 1.", new AcceptableValueRange<float>(0, 100000)));
    /// <summary>
    /// The callback ignores its first argument and uses only the shared settings and the generator
    /// it is given.
    /// </summary>
    internal static void Register(Settings settings) => StageFeatureSpawnHelper.Register(settings.Spawn, (spawn, rng) => Spawn(settings, rng));
    static int ChooseLevel(Settings settings, Xoroshiro128Plus rng)
    {
        // Fixed modes return without reading the weights; RangeInt excludes its upper bound, so
        // Random yields 1, 2 or 3.
        switch (ConfigManager.Get(settings.Mode)) { case LevelMode.Level1: return 1; case LevelMode.Level2: return 2; case LevelMode.Level3: return 3; case LevelMode.Random: return rng.RangeInt(1, 4); }
        // Negative weights count as zero, and a zero or NaN total falls back to level 1 instead of
        // rolling over an empty range.
        float w1 = Mathf.Max(0, ConfigManager.Get(settings.Level1Weight)), w2 = Mathf.Max(0, ConfigManager.Get(settings.Level2Weight)), w3 = Mathf.Max(0, ConfigManager.Get(settings.Level3Weight)), total = w1 + w2 + w3; if (total <= 0 || float.IsNaN(total)) return 1;
        float roll = rng.nextNormalizedFloat * total;
        // With the default 60/30/10 the total is 100, so a roll of 75 is not below 60 but is below
        // 90, giving level 2.
        return roll < w1 ? 1 : roll < w1 + w2 ? 2 : 3;
    }
    static T PrefabField<T>(RoR2.HalcyoniteShrineInteractable shrine, string fieldName)
    {
        var field = HarmonyLib.AccessTools.Field(typeof(RoR2.HalcyoniteShrineInteractable), fieldName);
        // Reads the field by name from the prefab's component; a missing field or a value of
        // another type throws rather than yielding a default.
        if (field == null || field.GetValue(shrine) is not T value) throw new System.InvalidOperationException("Halcyon reward field missing: " + fieldName);
        return value;
    }

    internal static void Spawn(Settings settings, Xoroshiro128Plus rng)
    {
        // Does nothing when the DLC2 expansion is off for the run.
        if (!StageFeatureSpawnHelper.ExpansionEnabled("RoR2/DLC2/Common/DLC2.asset")) return;
        GameObject prefab = StageFeatureSpawnHelper.LoadPrefab("RoR2/DLC2/ShrineHalcyonite.prefab");
        var shrine = prefab.GetComponent<RoR2.HalcyoniteShrineInteractable>();
        if (!shrine) throw new System.InvalidOperationException("Halcyon prefab lacks its reward configuration.");
        int level = ChooseLevel(settings, rng);
        StageFeatureSpawnHelper.GetPlacement(settings.Spawn, out Vector3 position, out Quaternion rotation);
        if (RoR2.RunArtifactManager.instance && RoR2.RunArtifactManager.instance.IsArtifactEnabled(RoR2.RoR2Content.Artifacts.Command))
        {
            // Command mode drops one item per level, all drawn from that level's tier table.
            RoR2.PickupDropTable table = PrefabField<RoR2.PickupDropTable>(shrine, $"halcyoniteDropTableTier{level}");
            for (int i = 0; i < level; i++)
            {
                var info = new RoR2.GenericPickupController.CreatePickupInfo { pickup = table.GeneratePickup(rng), position = position, rotation = rotation };
                // Spreads the droplets evenly around the vertical axis, so level 3 launches the
                // same outward-and-up impulse at 0, 120 and 240 degrees.
                float angle = i * 360f / level;
                Vector3 impulse = Quaternion.AngleAxis(angle, Vector3.up) * new Vector3(2f, 6f, 0);
                RoR2.PickupDropletController.CreatePickupDroplet(info, position, impulse);
            }
        }
        else
        {
            GameObject reward = PrefabField<GameObject>(shrine, "rewardPickupPrefab");
            // Skips the spawn, and its log line, when the reward prefab is not allowed.
            if (!StageFeatureSpawnHelper.PrefabAllowed(reward)) return;
            // Builds one choice pickup that shows the prefab's display tier and offers level + 2
            // options (3, 4 or 5), using the level's tier table with the tier-2 table passed as
            // the extra table.
            var info = new RoR2.GenericPickupController.CreatePickupInfo
            {
                pickup = new RoR2.UniquePickup(RoR2.PickupCatalog.FindPickupIndex(PrefabField<RoR2.ItemTier>(shrine, "rewardDisplayTier"))),
                pickerOptions = RoR2.PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm(level + 2, PrefabField<RoR2.PickupDropTable>(shrine, $"halcyoniteDropTableTier{level}"), PrefabField<RoR2.PickupDropTable>(shrine, "halcyoniteDropTableTier2"), rng),
                prefabOverride = reward,
                position = position,
                rotation = rotation
            };
            RoR2.GenericPickupController.CreatePickup(ref info);
        }
        RaldaLio.Log.Info($"Stage feature spawned {settings.Spawn.Name} (level {level}) at {position}");
    }
}
