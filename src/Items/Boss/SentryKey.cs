/*
 * Makes Sentry Key's movement speed bonus configurable by replacing the native .15 in
 * RecalculateStats with the percentage divided by 100, so the default 15 gives 0.15. The config
 * stays in a local captured by the lambdas.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class SentryKey
    {
        internal static void Init()
        {
            UncommonConfig c = BossItemSupport.Config("Sentry Key", "PowerPyramid", false);
            c.N("Movement Speed Bonus (%)", 15, "Movement speed granted by each active Sentry Key buff. Vanilla: 15%.", 0, 100000);
            c.Literal("RoR2.CharacterBody", "RecalculateStats", .15f, () => c.F("Movement Speed Bonus (%)") / 100f, "PowerPyramidBuff", 0, int.MaxValue);
            c.Text(() => "Increase <style=cIsUtility>movement speed</style> by " + c.V("Movement Speed Bonus (%)", "%", "cIsUtility") + ".", () => "Increase movement speed.");
        }
    }
}
