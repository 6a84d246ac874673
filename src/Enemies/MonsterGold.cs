/*
 * Rescales the gold reward on each body's DeathRewards when the body starts on the server, outside
 * Simulacrum. The reward is multiplied by an overall factor and can be held at the stage-entry
 * difficulty. It can also be divided by the enemy credit multiplier and reduced by an inflation
 * curve. Fractions are carried across kills in a run-wide bank. Hooks are installed only if
 * Enabled is true at startup.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Config;
using Tweaks.Directors;

namespace Tweaks.Enemies
{
    internal static class MonsterGold
    {
        private const string Section = "Enemies - Gold";
        private static ConfigEntry<bool> enabled = null!, lockToEntry = null!, compensateCredits = null!, compensateStage1 = null!;
        private static ConfigEntry<float> inflation = null!, overall = null!;
        /// <summary>
        /// Holds the fractional gold left after flooring; it is shared by all kills and cleared at
        /// each run start.
        /// </summary>
        private static float goldBank;
        private static GameModeIndex simulacrum = GameModeIndex.Invalid;
        private static bool simulacrumResolved;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool(Section, "Enabled", true, "Rescale gold dropped by enemies when killed. Vanilla: false.");
            overall = ConfigManager.Bind(Section, "Overall Gold Multiplier", 0.85f, new ConfigDescription(
                "Multiplies all enemy kill gold. Vanilla: 1.", new AcceptableValueRange<float>(0f, 10f)));
            lockToEntry = ConfigManager.BindBool(Section, "Lock Gold To Stage Entry Difficulty", true,
                "Enemy gold stays at the difficulty you entered the stage with, like chest prices. Vanilla: false.");
            inflation = ConfigManager.Bind(Section, "Inflation Coefficient", 0.2f, new ConfigDescription(
                "How quickly enemy gold falls behind as difficulty rises. 0 disables this scaling. Gold at the start of a run is unaffected. RiskyMod: 0.2.",
                new AcceptableValueRange<float>(0f, 5f)));
            compensateCredits = ConfigManager.BindBool(Section, "Compensate For Enemy Credits", true,
                "Divide enemy gold by the Directors - Enemy Credits multiplier, so its extra enemies do not add extra gold. Vanilla: false.");
            compensateStage1 = ConfigManager.BindBool(Section, "Compensate On Stage 1", true,
                "Also apply the enemy credits compensation on the first stage. RiskyMod: false.");
            if (!enabled.Value) return;

            Run.onRunStartGlobal += _ => goldBank = 0f;
            new Harmony("quameTia.sybeVia.Enemies.MonsterGold").Patch(
                original: RaldaLio.ReflectionTools.Method(typeof(CharacterBody), "Start"),
                postfix: new HarmonyMethod(typeof(MonsterGold), nameof(AfterBodyStart)));
        }

        private static bool InSimulacrum(Run run)
        {
            if (!simulacrumResolved)
            {
                simulacrumResolved = true;
                // Looked up once and cached; if the mode is not found, InSimulacrum returns false
                // for every run.
                simulacrum = GameModeCatalog.FindGameModeIndex("InfiniteTowerRun");
            }
            return simulacrum != GameModeIndex.Invalid && run.gameModeIndex == simulacrum;
        }

        private static void AfterBodyStart(CharacterBody __instance)
        {
            Run run = Run.instance;
            if (!NetworkServer.active || !run || !ConfigManager.Get<bool>(enabled) || InSimulacrum(run)) return;
            DeathRewards? rewards = __instance.GetComponent<DeathRewards>();
            // Bodies that give no gold keep giving none.
            if (!rewards || rewards.goldReward == 0U) return;

            float current = Mathf.Max(0.0001f, run.difficultyCoefficient);
            float entry = ConfigManager.Get<bool>(lockToEntry) && Stage.instance ? Stage.instance.entryDifficultyCoefficient : current;
            float value = rewards.goldReward * ConfigManager.Get<float>(overall);
            // For example, an entry difficulty of 2 and a current difficulty of 3 give a factor of
            // 2/3, undoing the rise since stage entry.
            if (ConfigManager.Get<bool>(lockToEntry) && Stage.instance) value *= entry / current;
            // The first stage is skipped unless its option is on; a credit multiplier of 1.2 turns
            // 10 gold into about 8.33.
            if (ConfigManager.Get<bool>(compensateCredits) && (ConfigManager.Get<bool>(compensateStage1) || run.stageClearCount > 0))
                value /= Mathf.Max(0.01f, EnemyCredits.IncomeMultiplier);
            float inflationCoefficient = ConfigManager.Get<float>(inflation);
            if (inflationCoefficient > 0f)
            {
                float at = Mathf.Max(0.0001f, entry);
                // Equals 1 at difficulty 1; with a coefficient of 0.2 and difficulty 16, it is 1.2
                // × 2 / 4.2 ≈ 0.57.
                value *= (1f + inflationCoefficient) * Mathf.Pow(at, 0.25f) / (1f + inflationCoefficient * at);
            }
            float rounded = Mathf.Floor(value);
            goldBank += value - rounded;
            // At most one whole unit is released per kill; three kills worth 12.4 each pay 12, 12,
            // then 13, leaving 0.2 in the bank.
            if (goldBank >= 1f) { goldBank -= 1f; rounded += 1f; }
            // Every rescaled reward is at least 1 gold.
            rewards.goldReward = (uint)Mathf.Max(1f, rounded);
        }
    }
}
