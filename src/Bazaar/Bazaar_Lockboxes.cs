/*
 * Adds extra interactables to the normal Bazaar on the server: up to three lockboxes, any of which
 * may become void lockboxes, and up to three Lunar Pods priced at one lunar coin. Each class binds
 * slot settings through BazaarSpawnHelper in Init and registers an AfterStageStart hook by name;
 * the hook acts once per Stage instance and defers spawning to the next frame through a coroutine.
 * Every slot is rolled on its own, and a lockbox slot without a pose is placed at a base position
 * plus a per-index step.
 */
using BepInEx.Configuration;
using Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    internal static class Lockboxes
    {
        private const string NormalPath = "RoR2/Base/TreasureCache/Lockbox.prefab";
        private const string VoidPath = "RoR2/DLC1/TreasureCacheVoid/LockboxVoid.prefab";
        /// <summary>
        /// One settings entry per lockbox slot; the length, 3, caps how many can spawn.
        /// </summary>
        private static readonly BazaarSpawnHelper.Settings[] slots = new BazaarSpawnHelper.Settings[3];
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> positionX, positionY, positionZ, forwardX, forwardY, forwardZ;
        private static ConfigEntry<int> maxLockboxes;
        private static ConfigEntry<float> voidChance, stepX, stepY, stepZ;
        /// <summary>
        /// Remembers the Stage already handled so a repeated hook call for the same stage does not
        /// spawn twice.
        /// </summary>
        private static Stage lastStage;

        internal static void Init()
        {
            var section = "Bazaar - 05 Extra Interactables - 04 Lockboxes";
            enabled = ConfigManager.BindBool(section, "Enabled", true,
                "Enable lockbox spawns in the normal Bazaar.");
            // The retired single chance, 50 when never set, is migrated into each slot's own
            // Chance below.
            float originalChance = ConfigManager.ReadRetiredValue(section, "Spawn Chance (%)", 50f);
            positionX = ConfigManager.Bind(section, "Position X", -101f,
                "Used by lockbox slots with a blank Spawn Pose.");
            positionY = ConfigManager.Bind(section, "Position Y", -29f,
                "Used by lockbox slots with a blank Spawn Pose.");
            positionZ = ConfigManager.Bind(section, "Position Z", -61f,
                "Used by lockbox slots with a blank Spawn Pose.");
            forwardX = ConfigManager.Bind(section, "Forward X", 0.41f,
                "Used by lockbox slots with a blank Spawn Pose.");
            forwardY = ConfigManager.Bind(section, "Forward Y", 0f,
                "Used by lockbox slots with a blank Spawn Pose.");
            forwardZ = ConfigManager.Bind(section, "Forward Z", 0.9f,
                "Used by lockbox slots with a blank Spawn Pose.");
            maxLockboxes = ConfigManager.Bind(section, "Maximum Lockboxes", 3,
                "Number of independent lockbox positions to roll, 0-3.");
            voidChance = ConfigManager.Bind(section, "Void Replacement Chance (0-100%)", 25f,
                "Chance each spawned lockbox becomes a void lockbox (0-100%).");
            stepX = ConfigManager.Bind(section, "Position Step X", 5f,
                "X shift between successive lockboxes.");
            stepY = ConfigManager.Bind(section, "Position Step Y", 0f,
                "Y shift between successive lockboxes (default 0).");
            stepZ = ConfigManager.Bind(section, "Position Step Z", -3f,
                "Z shift between successive lockboxes (default -3).");
            var primarySpawnPoses = new[]
            {
                "-100.876762, -23, -58.439846, 5.00000143, 45, 5.00000048",
                "-96.11697, -22.75, -61.69719, 10, 40, 5.00000048",
                "-91.79322, -22.6035976, -64.767, 5.00000143, 45, 5.000001"
            };
            // Slot i defaults to (-101 + 5i, -29, -61 - 3i), the same as the global base plus i
            // steps; the third slot defaults to the void prefab.
            for (int i = 0; i < slots.Length; i++)
            {
                var name = $"Lockbox {i + 1}";
                slots[i] = BazaarSpawnHelper.Bind($"{section} - {name}", name,
                    i == 2 ? VoidPath : NormalPath, 50f,
                    -101f + 5f * i, -29f, -61f - 3f * i, 0.41f, 0f, 0.9f, false, true, 0f,
                    primarySpawnPoses[i], name);
                ConfigManager.UseMigratedValue(slots[i].Chance, originalChance);
            }
            BazaarSpawnHelper.Register(typeof(Lockboxes), nameof(Lockboxes), "AfterStageStart");
        }

        private static void AfterStageStart(Stage __instance)
        {
            // Only the server spawns, only in the Bazaar and once per Stage; the spawn itself runs
            // from a coroutine on the stage via SpawnNextFrame.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, SpawnAll));
        }

        private static void SpawnAll()
        {
            bool alternateMode = BazaarAlternateMode.Active;
            if (!alternateMode && !enabled.Get()) return;
            // Alternate mode ignores Enabled and Maximum Lockboxes and uses every slot; otherwise
            // the maximum is clamped, so 5 gives 3 and -1 gives 0.
            int count = alternateMode ? slots.Length : Mathf.Clamp(maxLockboxes.Get(), 0, slots.Length);
            for (int index = 0; index < count; index++)
            {
                var settings = slots[index];
                if (!BazaarSpawnHelper.Roll(settings)) continue;
                bool voidAllowed = SpawnRequirements.AddressAllowed(VoidPath);
                // In alternate mode a void slot is skipped when the void address is not allowed,
                // while normal slots still spawn.
                if (alternateMode && settings.Path == VoidPath && !voidAllowed) continue;
                // Alternate mode follows the slot's path; otherwise the chance is clamped, so 25
                // means Random.value * 100 < 25, about one in four. A disallowed void address
                // always gives a normal lockbox.
                bool useVoid = voidAllowed && (alternateMode
                    ? settings.Path == VoidPath
                    : Random.value * 100f < Mathf.Clamp(voidChance.Get(), 0f, 100f));
                var position = settings.Position;
                var forward = settings.Forward;
                // Without a pose, index 2 with default settings lands at (-101, -29, -61) + 2 *
                // (5, 0, -3) = (-91, -29, -67).
                if (!settings.TryGetPose(out _))
                {
                    position = new Vector3(positionX.Get(), positionY.Get(), positionZ.Get()) +
                               index * new Vector3(stepX.Get(), stepY.Get(), stepZ.Get());
                    forward = new Vector3(forwardX.Get(), forwardY.Get(), forwardZ.Get());
                }
                // Void lockboxes get (Void) appended to the slot name.
                BazaarSpawnHelper.Spawn(settings, useVoid ? VoidPath : NormalPath,
                    settings.Name + (useVoid ? " (Void)" : ""), position, forward);
            }
        }
    }

    internal static class LunarBud
    {
        private static BazaarSpawnHelper.Settings settings;
        private static BazaarSpawnHelper.Settings second;
        private static BazaarSpawnHelper.Settings third;
        private static Stage lastStage;

        internal static void Init()
        {
            settings = BazaarSpawnHelper.Bind(
                "Bazaar - 05 Extra Interactables - 06 Lunar Pod",
                "06 Lunar Pod", "RoR2/Base/LunarChest/LunarChest.prefab", 80,
                -12.1f, 17.2f, -59.9f, -0.89f, 0f, 0.45f, true, true, 0f,
                "-70.30086, -24.17496, -27.5368366, 9.10516, 191.835388, 355.084778");
            // The second and third pods reuse the first pod's prefab path and are bound through
            // BindFormerUnlockOnly instead of a full section.
            second = BazaarSpawnHelper.BindFormerUnlockOnly("Lunar Pod 2", settings.Path,
                -71.66f, -24.59f, -41.3f, -0.89f, 0f, 0.45f,
                "-70.88565, -24.55618, -30.7341862, 2.13443414E-07, 331.822, 5");
            third = BazaarSpawnHelper.BindFormerUnlockOnly("Lunar Pod 3", settings.Path,
                -74.14f, -24.62f, -44.52f, -0.89f, 0f, 0.45f,
                "-73.26327, -25.3397751, -32.77632, 10.000001, 241.821991, 9.999999");
            BazaarSpawnHelper.Register(typeof(LunarBud), nameof(LunarBud), "AfterStageStart");
        }

        private static void AfterStageStart(Stage __instance)
        {
            // Same guard as the lockboxes: server only, Bazaar only, once per Stage, spawning on
            // the next frame.
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || __instance == lastStage) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                // Each pod rolls independently, so anywhere from none to all three may appear.
                Spawn(settings);
                Spawn(second);
                Spawn(third);
            }));
        }

        private static void Spawn(BazaarSpawnHelper.Settings settings)
        {
            if (!BazaarSpawnHelper.Roll(settings)) return;
            BazaarSpawnHelper.Spawn(settings, settings.Path, settings.Name,
                settings.Position, settings.Forward,
                instance =>
                {
                    var purchase = instance.GetComponent<PurchaseInteraction>();
                    // Throws when the spawned object has no PurchaseInteraction, since the price
                    // and listener below need it.
                    if (purchase == null) throw new System.InvalidOperationException("Lunar Pod prefab lacks PurchaseInteraction.");
                    // Sets the price to one lunar coin, whatever the prefab holds.
                    purchase.costType = CostTypeIndex.LunarCoin;
                    purchase.cost = 1;
                    // The event is created when null so AddListener has an object; each server
                    // purchase then calls Newt.CommentOnLunarPurchase.
                    if (purchase.onDetailedPurchaseServer == null) purchase.onDetailedPurchaseServer = new DetailedPurchaseEvent();
                    purchase.onDetailedPurchaseServer.AddListener((context, results) => Newt.CommentOnLunarPurchase());
                });
        }
    }
}
