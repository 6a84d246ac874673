/*
 * Adjusts knockback-fin behaviour. A Harmony postfix on KnockbackFinUtil.GetCooldown supplies the
 * configured cooldown. Field bindings tie the impulse multipliers and per-juggle damage in
 * KnockbackFinUtil to settings, and the StunDuration field of each matching HealthComponent method
 * to the Stun Duration setting. The config is then handed to BreachingFinSupport.
 */
using RoR2;
using System;
using System.Reflection;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
	internal static class BreachingFin {
		private static UncommonConfig c;
		internal static void Init() {
			c = new UncommonConfig("Breaching Fin", "KnockBackHitEnemies", false, "02 Uncommon");
			c.Pair("Cooldown", 15f, 0f, "Seconds to recharge. Vanilla: 15, no effective stacking.");
			c.Pair("Maximum Juggles", 2f, 1f, "Maximum consecutive launches. Vanilla: 2 +1 per stack.");
			c.Pair("Bonus Damage Per Juggle (%)", 10f, 0f, "Additional damage against juggled enemies. Vanilla: 10% per juggle.");
			c.N("Stun Duration", 3.2f, "Launch stun duration. Vanilla: 3.2 seconds.", 0, 100000);
			c.N("Launch Force Multiplier", 14f, "Victim mass multiplier for launch impulse. Vanilla: 14.", 0, 100000);
			c.N("Boss Force Multiplier", 0.45f, "Launch-force multiplier against bosses. Vanilla: 0.45.", 0, 100000);
			c.N("Champion Force Multiplier", 0.65f, "Launch-force multiplier against champions. Vanilla: 0.65.", 0, 100000);
			if (c.Enabled.Value) {
				// The GetCooldown patch is installed only when the item is enabled. Cooldown below
				// runs after the original method and can overwrite its result.
				UncommonItemSupport.Patch(typeof (KnockbackFinUtil), "GetCooldown", typeof (BreachingFin), null, "Cooldown");
			}
			c.Field("RoR2.KnockbackFinUtil", "CalculateImpulseForce", "victimMassMultiplier", () => c.F("Launch Force Multiplier"));
			c.Field("RoR2.KnockbackFinUtil", "CalculateImpulseForce", "bossImpulseModifier", () => c.F("Boss Force Multiplier"));
			c.Field("RoR2.KnockbackFinUtil", "CalculateImpulseForce", "championImpulseModifier", () => c.F("Champion Force Multiplier"));
			// The item count is raised to at least 1 so the base bonus applies even when Source
			// holds none. Division by 100 turns a setting of 10 into 0.1.
			c.Field("RoR2.KnockbackFinUtil", "ModifyDamageInfo", "damageAddPerJuggle", () => c.Total("Bonus Damage Per Juggle (%)", Mathf.Max(1, c.Count(UncommonNative.Source))) / 100);
			// Methods are matched by substring, so every instance or static non-public
			// HealthComponent method whose name contains g__DoJuggle gets the binding.
			if (c.Enabled.Value)
				foreach (var method in typeof (HealthComponent).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static))
					if (method.Name.Contains("g__DoJuggle")) c.Field("RoR2.HealthComponent", method.Name, "StunDuration", () => c.F("Stun Duration"));
			BreachingFinSupport.Register(c);
			c.Text(() => "Hits <style=cIsUtility>launch enemies</style>, allowing up to " + c.V("Maximum Juggles", "", "cIsUtility") + " juggles. Each juggle increases damage taken by " + c.V("Bonus Damage Per Juggle (%)", "%", "cIsDamage") + ". Recharges in " + c.V("Cooldown", "s", "cIsUtility") + ".",
				() => "Hits <style=cIsUtility>launch enemies</style>. Juggled enemies take more damage.");
		}
		/// <summary>
		/// With zero stacks or an inactive config, the original cooldown is left untouched.
		/// Otherwise the total is clamped so it can't go negative.
		/// </summary>
		private static void Cooldown(int stacks, ref float __result) { if (c.Active && stacks > 0) __result = Mathf.Max(0f, c.Total("Cooldown", stacks)); }
	}
}
