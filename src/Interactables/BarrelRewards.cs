/*
 * Sets gold and experience rewards for small barrels and for stalks when each spawns, scaling a
 * configured base by the run's difficulty. A postfix on BarrelInteraction.Start classifies the
 * object by name, picks the matching Settings and overwrites goldReward and expReward. Objects
 * that match neither pattern keep their values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Config;
using System;
using RoR2;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tweaks.Interactables
{
    internal static class BarrelRewards
    {
        private static Settings barrels;
        private static Settings stalks;

        internal enum RewardScaling
        {
            SmallChestCost,
            Linear
        }

        internal static void Init()
        {
            // Barrels default to 8 gold and 4 XP, and stalks to 25 gold and no XP. Each Settings
            // binds its own config section.
            barrels = new Settings(
                "Barrels",
                8,
                4
            );
            stalks = new Settings(
                "Stalks",
                25,
                0
            );

            var harmony = new Harmony("melreVex.BarrelRewards");
            harmony.Patch(
                original: AccessTools.Method(typeof(BarrelInteraction), nameof(BarrelInteraction.Start)),
                postfix: new HarmonyMethod(typeof(BarrelRewards), nameof(After))
            );
        }

        private static void After(BarrelInteraction __instance)
        {
            string identity = $"{__instance.name} {__instance.displayNameToken}";
            // Matching is case-insensitive over both the object name and its display token, so
            // "VoidCoinBarrel" or "stalk" in either part counts as a stalk. Plain barrels must
            // have a name starting with "Barrel1".
            bool stalk = identity.IndexOf("VoidCoinBarrel", StringComparison.OrdinalIgnoreCase) >= 0
                || identity.IndexOf("stalk", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!stalk && !__instance.name.StartsWith("Barrel1", StringComparison.OrdinalIgnoreCase))
                return;
            Settings settings = stalk ? stalks : barrels;
            // Without a run there is no difficulty coefficient, so the rewards are left as they
            // are.
            if (!ConfigManager.Get(settings.Enabled) || !Run.instance)
                return;

            var difficulty = Run.instance.difficultyCoefficient;
            // This applies only to SmallChestCost with Multiplayer Scaling off. With one
            // participant, 0.7 + 0.3 and 1^0.2 are both 1, so the coefficient comes back
            // unchanged. With four participants, no cleared stages and a coefficient of 2.5, it
            // becomes 1 + (2.5 − 1.9) / 4^0.2 ≈ 1.45.
            if (ConfigManager.Get(settings.Scaling) == RewardScaling.SmallChestCost
                && !ConfigManager.Get(settings.Multiplayer))
            {
                var participants = Math.Max(1, Run.instance.participatingPlayerCount);
                var escalation = Mathf.Pow(1.15f, Run.instance.effectiveStageClearCount);
                difficulty = escalation * (1f + ((difficulty / escalation) - (0.7f + participants * 0.3f)) / Mathf.Pow(participants, 0.2f));
            }
            // SmallChestCost raises the coefficient to the power 1.25, while Linear uses it
            // directly and ignores Multiplayer Scaling. For example, 8 gold at coefficient 2 gives
            // floor(8 × 2.378) = 19.
            var scaled = ConfigManager.Get(settings.Scaling) == RewardScaling.SmallChestCost
                ? Mathf.Pow(difficulty, 1.25f) : difficulty;
            // Results are floored and capped at the target type's maximum before the cast.
            __instance.goldReward = (int)Math.Min(int.MaxValue, Math.Floor(ConfigManager.Get(settings.Gold) * (double)scaled));
            __instance.expReward = (uint)Math.Min(uint.MaxValue, Math.Floor(ConfigManager.Get(settings.XP) * (double)scaled));
        }

        /// <summary>
        /// Holds one object type's entries, all under "Interactables - " plus its name. Base gold
        /// and XP are limited to 0 through 1,000,000.
        /// </summary>
        private sealed class Settings
        {
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<bool> Multiplayer;
            internal ConfigEntry<int> Gold;
            internal ConfigEntry<int> XP;
            internal ConfigEntry<RewardScaling> Scaling;

            internal Settings(string name, int gold, int xp)
            {
                Enabled = ConfigManager.BindBool("Interactables - " + name, "Enabled", true, "Enable configurable rewards.");
                Gold = ConfigManager.Bind("Interactables - " + name, "Gold", gold, new ConfigDescription("Base gold reward before difficulty scaling.", new AcceptableValueRange<int>(0, 1000000)));
                XP = ConfigManager.Bind("Interactables - " + name, "XP", xp, new ConfigDescription("Base experience reward before difficulty scaling.", new AcceptableValueRange<int>(0, 1000000)));
                Scaling = ConfigManager.Bind("Interactables - " + name, "Scaling", RewardScaling.SmallChestCost, "SmallChestCost scales rewards like the cost of a small chest. Linear uses vanilla difficulty-coefficient scaling.");
                Multiplayer = ConfigManager.BindBool("Interactables - " + name, "Multiplayer Scaling", true, "Include multiplayer difficulty scaling when using SmallChestCost. Vanilla linear scaling always includes multiplayer difficulty.");
            }
        }
    }
}
