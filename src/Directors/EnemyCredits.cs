/*
 * Scales recurring combat director income. A Harmony postfix on the nested
 * DirectorMoneyWave.Update multiplies each returned amount by the configured multiplier while the
 * feature is enabled. IncomeMultiplier exposes the effective factor, which is 1 when the feature
 * is disabled, for other code such as the enemy gold compensation.
 */
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;

namespace Tweaks.Directors
{
    internal static class EnemyCredits
    {
        private static ConfigEntry<bool> enabled = null!;
        private static ConfigEntry<float> multiplier = null!;

        internal static void Init()
        {
            enabled = ConfigManager.BindBool("Directors - Enemy Credits", "Enabled", true, "Enable regular enemy director credit scaling.");
            multiplier = ConfigManager.Bind("Directors - Enemy Credits", "Credit Multiplier", 1.2f, new ConfigDescription(
                "Multiplies recurring combat director income. Does not multiply shrine or scripted encounter budgets. Vanilla: 1.", new AcceptableValueRange<float>(0f, 100f)));

            // The type is nested and non-public, so it is fetched by name through reflection
            // before it is patched.
            System.Type money = typeof(CombatDirector).GetNestedType("DirectorMoneyWave", BindingFlags.NonPublic);
            new Harmony("melreVex.EnemyCredits").Patch(
                AccessTools.Method(money, "Update"),
                postfix: new HarmonyMethod(typeof(EnemyCredits), nameof(After)));
        }

        internal static float IncomeMultiplier => enabled != null && ConfigManager.Get<bool>(enabled)
            ? ConfigManager.Get<float>(multiplier) : 1f;

        /// <summary>
        /// Harmony passes the original return value by ref, so it is rescaled in place; at a
        /// multiplier of 1.2, a returned 5 becomes 6.
        /// </summary>
        private static void After(ref float __result)
        {
            if (ConfigManager.Get<bool>(enabled)) __result *= ConfigManager.Get<float>(multiplier);
        }
    }
}
