/*
 * Reconfigures Tri-Tip Dagger bleed. Its chance is rewritten through a shared count rule in
 * CharacterBody.RecalculateStats, and its duration and damage are rescaled when the bleed is
 * inflicted. A prefix and finalizer around GlobalEventManager.ProcessHitEnemy set a thread-static
 * flag saying whether this hit's bleed comes from the dagger. They restore the previous value
 * afterwards, so nested hits unwind correctly. The DotController.InflictDot prefix changes only
 * bleed DoTs inflicted while that flag is set.
 */
using System;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Common {
	internal static class TriTipDagger {
		private static VanillaCommonConfig settings;
		private static ConfigEntry<float> chance, chanceStack, duration, damage, damageStack;
		/// <summary>
		/// Per-thread flag that is meaningful only while ProcessHitEnemy runs on that thread.
		/// </summary>
		[ThreadStatic] private static bool ownBleed;

		internal static void Init() {
			settings = new VanillaCommonConfig("Tri-Tip Dagger");
			chance = settings.Number("Bleed Chance (%)", 10, "First-stack bleed chance, multiplied by the triggering proc coefficient. Vanilla: 10%.");
			chanceStack = settings.Number("Bleed Chance Per Stack (%)", 10, "Additional bleed chance per item stack. Vanilla: 10%.");
			duration = settings.Number("Bleed Duration", 3, "Bleed duration before triggering proc-coefficient scaling. Vanilla: 3.");
			damage = settings.Number("Bleed Damage Per Second (%)", 80, "Base damage per second before bleed modifiers. Vanilla: 80%.");
			damageStack = settings.Number("Bleed Damage Per Second Per Stack (%)", 0, "Additional bleed damage per second per extra item. Vanilla: 0%.");
			// Registers the chance rule against the vanilla constant 10. Count itself does nothing
			// when the item is disabled.
			settings.Count("RoR2.CharacterBody", "RecalculateStats", "BleedOnHit", 10, chance, chanceStack);
			if (!settings.Enabled.Value) return;
			Harmony harmony = CommonItemSupport.Harmony("TriTipDagger");
			// Before is the prefix and Finish the finalizer, so the flag is restored even if the
			// hit processing throws.
			harmony.Patch(Method(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy)),
				new HarmonyMethod(typeof(TriTipDagger), nameof(Before)), null, null,
				new HarmonyMethod(typeof(TriTipDagger), nameof(Finish)));
			// The by-ref parameter type picks the InflictDot overload that takes InflictDotInfo by
			// reference, so the changes below write into the caller's struct.
			CommonItemSupport.Patch(harmony, typeof(DotController), nameof(DotController.InflictDot),
				typeof(TriTipDagger), nameof(Dot), null, null, new[] { typeof(InflictDotInfo).MakeByRefType() });
			settings.Describe("ITEM_BLEEDONHIT_DESC", () =>
				"Gain a <style=cIsDamage>" + ConfigManager.Get(chance) + "%</style> <style=cStack>(+" +
				ConfigManager.Get(chanceStack) + "% per stack)</style> chance on hit to <style=cIsDamage>bleed</style> for <style=cIsUtility>" +
			    ConfigManager.Get(duration) + " seconds</style> at <style=cIsDamage>" + ConfigManager.Get(damage) +
			    "%</style> <style=cStack>(+" + ConfigManager.Get(damageStack) + "% per stack)</style> base damage per second.");
		}

		private static void Before(DamageInfo damageInfo, out bool __state) {
			// Saves the outer value so that a hit processed inside this one cannot leave the flag
			// wrong.
			__state = ownBleed;
			CharacterBody b = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
			// Hits that bleed through their damage type, or through a crit while the attacker
			// holds BleedOnHitAndExplode, are excluded and keep vanilla bleed.
			bool innateBleed = (ulong)(damageInfo.damageType & DamageType.BleedOnHit) != 0 ||
				(b && CommonItemSupport.Count(b, RoR2Content.Items.BleedOnHitAndExplode) > 0 && damageInfo.crit);
			ownBleed = settings.Active && b && CommonItemSupport.Count(b, RoR2Content.Items.BleedOnHit) > 0 && !innateBleed;
		}

		private static Exception Finish(bool __state, Exception __exception) {
			// Returning the exception unchanged lets Harmony rethrow it; the finalizer only
			// restores the flag.
			ownBleed = __state;
			return __exception;
		}

		private static void Dot(ref InflictDotInfo inflictDotInfo) {
			if (!ownBleed || inflictDotInfo.dotIndex != DotController.DotIndex.Bleed || !inflictDotInfo.attackerObject) return;
			int count = CommonItemSupport.Count(inflictDotInfo.attackerObject.GetComponent<CharacterBody>(), RoR2Content.Items.BleedOnHit);
			// Ratio against the vanilla 3 seconds: a setting of 6 doubles the duration, and 3
			// leaves it unchanged.
			inflictDotInfo.duration *= ConfigManager.Get(duration) / 3f;
			// Divided by the vanilla 80%, so a Linear result of 120 multiplies the bleed damage by
			// 1.5.
			inflictDotInfo.damageMultiplier *= CommonItemSupport.Linear(count, ConfigManager.Get(damage), ConfigManager.Get(damageStack)) / 80f;
		}
	}
}
