/*
 * Replaces the vanilla on-hit slow, which is suppressed in ProcessHitEnemy, with a custom
 * Chronobauble Slow debuff. Hit applies it to victims. Stats lowers movement and attack speed
 * according to how many slow stacks a body carries.
 */
using RoR2;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
	internal static class Chronobauble {
		private static UncommonConfig c;
		private static BuffDef slow;
		internal static void Init() {
			c = new UncommonConfig("Chronobauble", "SlowOnHit", true, "02 Uncommon");
			c.Pair("Movement Speed Reduction (%)", 60f, 0f, "Movement speed reduction. Vanilla: 60%.");
			c.Pair("Attack Speed Reduction (%)", 20f, 0f, "Attack speed reduction. Vanilla: 0%.");
			c.Pair("Duration", 2f, 2f, "Seconds of slow. Vanilla: 2 +2 per stack.");
			c.Pair("Trigger Chance (%)", 100f, 0f, "Chance on hit. Vanilla: 100%.");
			c.Suppress("RoR2.GlobalEventManager", "ProcessHitEnemy");
			slow = UncommonItemSupport.Buff("Chronobauble Slow", true, () => RoR2Content.Buffs.Slow60, () => "Reduced <style=cIsUtility>movement and attack speed</style>.");
			UncommonItemSupport.Ensure();
			UncommonItemSupport.Hit += Hit;
			UncommonItemSupport.Stats += Stats;
			c.Text(() => "Hits <style=cIsUtility>slow</style> enemies by " + c.V("Movement Speed Reduction (%)", "%", "cIsUtility") + " and reduce their attack speed by " + c.V("Attack Speed Reduction (%)", "%", "cIsUtility") + " for " + c.V("Duration", "s", "cIsUtility") + ".",
				() => "Hits <style=cIsUtility>slow movement and attack speed</style>.");
		}
		private static void Hit(DamageReport r) {
			int count = c.Count(r.attackerBody);
			// A hit is ignored without a victim body, with a zero or negative proc coefficient, or
			// when the chance roll fails.
			if (count == 0 || !r.victimBody || r.damageInfo.procCoefficient <= 0f || !UncommonItemSupport.Roll(c.Total("Trigger Chance (%)", count), r.attackerBody)) return;
			// Existing slow is cleared first, so the victim ends up with exactly one stack per
			// attacker item, each with the full duration.
			r.victimBody.ClearTimedBuffs(slow);
			for (int i = 0; i < count; i++) r.victimBody.AddTimedBuff(slow, c.Total("Duration", count));
		}
		private static void Stats(CharacterBody b) {
			// The totals below are computed from the victim's slow stack count, not from any item
			// count.
			int stacks = b.GetBuffCount(slow);
			if (stacks == 0 || !c.Active) return;
			// Each reduction is clamped to 0–100 and negated. A 60 total passes -60, and values
			// outside the range can neither exceed a full stop nor become a boost.
			UncommonItemSupport.Scale(b, "moveSpeed", -Mathf.Clamp(c.Total("Movement Speed Reduction (%)", stacks), 0f, 100f));
			UncommonItemSupport.Scale(b, "attackSpeed", -Mathf.Clamp(c.Total("Attack Speed Reduction (%)", stacks), 0f, 100f));
		}
	}
}
