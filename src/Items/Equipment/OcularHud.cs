/*
 * Makes the Ocular HUD crit buff configurable. Optionally, the part of its granted crit chance
 * above 100% is turned into crit damage. The chance and duration rewrite native constants, and the
 * conversion runs in a handler added to UncommonItemSupport.Stats.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class OcularHud {
		private static EquipmentConfig config;
		internal static void Init() {
			config = new EquipmentConfig("Ocular HUD", "CritOnUse", true);
			config.N("Critical Strike Chance (%)", 100, "Critical chance granted while active. Vanilla: 100%.");
			config.N("Buff Duration", 8, "Buff duration in seconds. Vanilla: 8.");
			config.Flag("Convert Excess Critical Chance", true, "Convert the critical chance granted by this buff which exceeds 100% into critical strike damage.");
			config.N("Conversion Ratio", 1, "Critical damage percentage points per excess critical chance percentage point. Default: 1:1.");
			config.Literal("FireCritOnUse", 8, "Buff Duration", 1, 0);
			// Replaces the constant 100 in RecalculateStats, registered with FullCrit, with the
			// chance setting.
			config.Values.Literal("RoR2.CharacterBody", "RecalculateStats", 100, () => config.F("Critical Strike Chance (%)"), "FullCrit");
			UncommonItemSupport.Ensure();
			UncommonItemSupport.Stats += Stats;
			config.Text(() => "Gain " + config.V("Critical Strike Chance (%)", "%", "cIsDamage") + " <style=cIsDamage>Critical Strike Chance</style> for " + config.V("Buff Duration", " seconds", "cIsUtility") + "." + (config.B("Convert Excess Critical Chance") ? " Excess critical strike chance from this effect increases <style=cIsDamage>critical strike damage</style>" + (config.F("Conversion Ratio") == 1 ? " at a <style=cIsDamage>1:1</style> ratio." : " by <style=cIsDamage>" + config.F("Conversion Ratio") + "%</style> per <style=cIsDamage>1%</style> excess chance.") : ""), () => "Gain Critical Strike Chance." + (config.B("Convert Excess Critical Chance") ? " Excess chance increases critical strike damage." : ""));
		}
		private static void Stats(CharacterBody b) {
			if (!config.Active || !config.B("Convert Excess Critical Chance") || !b.HasBuff(RoR2Content.Buffs.FullCrit)) return;
			if (b.inventory && b.inventory.GetItemCountPermanent(DLC1Content.Items.ConvertCritChanceToCritDamage.itemIndex) > 0) return;
			float granted = config.F("Critical Strike Chance (%)");
			// Only chance above 100 converts, and never more than the buff granted. Example: crit
			// 150 with 100 granted gives an excess of 50, so at ratio 1 critMultiplier rises by
			// 0.5 and crit falls to 100. With crit 250, the excess is capped at 100, leaving crit
			// at 150.
			float excess = Mathf.Min(granted, Mathf.Max(0, b.crit - 100));
			UncommonItemSupport.Add(b, "critMultiplier", excess * config.F("Conversion Ratio") / 100);
			UncommonItemSupport.Add(b, "crit", -excess);
		}
	}
}
