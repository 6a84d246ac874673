/*
 * Changes how Prison Matrix grants armour. The native 1.5 multiplier in RecalculateStats becomes
 * 1, and a stats hook scales armour by the configured percentage instead while PowerCubeBuff is
 * active.
 */
using RoR2;
using RoR2.CharacterAI;
using Tweaks.Items.Uncommon;
using UnityEngine;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class PrisonMatrix
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Prison Matrix", "PowerCube", true);
            c.Pair("Armour Bonus (%)", 50, 0, "Armour increase while the item buff is active. Vanilla increases only base armour by 50%.");
            c.Literal("RoR2.CharacterBody", "RecalculateStats", 1.5f, () => 1, "PowerCubeBuff", 0, int.MaxValue);
            UncommonItemSupport.Ensure();
            UncommonItemSupport.Stats += Stats;
            c.Text(() => "Increase <style=cIsUtility>armour</style> by " + c.V("Armour Bonus (%)", "%", "cIsUtility") + ".", () => "Increase armour.");
        }

        private static void Stats(CharacterBody body)
        {
            // Scaling happens only when the config is active, the body exists and it carries the
            // buff.
            if (c.Active && body && body.HasBuff(DLC3Content.Buffs.PowerCubeBuff)) UncommonItemSupport.Scale(body, "armor", c.F("Armour Bonus (%)"));
        }
    }
}
