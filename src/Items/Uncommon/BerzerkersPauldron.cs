/*
 * Replaces the vanilla multi-kill trigger (AddMultiKill is suppressed) with its own Frenzy buff,
 * driven by two handlers subscribed to UncommonItemSupport events. Kill keeps a per-attacker queue
 * of kill times. Once enough kills chain within the window, it empties the queue and grants or
 * refreshes frenzy stacks up to a cap. Stats reads the current frenzy stack count and scales
 * attack speed, movement speed and damage by the per-stack totals times that count. Both handlers
 * return early for bodies without the item.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
	internal static class BerzerkersPauldron {
		private static UncommonConfig c;
		private static BuffDef frenzy;
		internal static void Init() {
			c = new UncommonConfig("Berzerker's Pauldron", "WarCryOnMultiKill", true, "02 Uncommon");
			c.N("Kills Required", 2f, "Enemies required to trigger. Vanilla: 4.", 1, 100000);
			c.N("Kill Window", 1f, "Seconds between consecutive qualifying kills. Vanilla: 1.", 0.01f, 100000);
			c.Pair("Frenzy Duration", 6f, 0f, "Seconds of frenzy. Vanilla: 6 +4 per stack.");
			c.Pair("Movement Speed (%)", 15f, 0f, "Movement speed per frenzy stack. Vanilla: 50%.");
			c.Pair("Attack Speed (%)", 30f, 0f, "Attack speed per frenzy stack. Vanilla: 100%.");
			c.Pair("Damage (%)", 0f, 0f, "Damage per frenzy stack. Vanilla: 0%.");
			c.B("Retrigger Refreshes Duration", true, "Retriggering refreshes the remaining duration of existing frenzy stacks.");
			c.B("Buff Stacks", true, "Retriggering adds another frenzy stack, up to the configured limit.");
			c.Pair("Maximum Buff Stacks", 3f, 2f, "Maximum simultaneous frenzy stacks. Vanilla: 1.");
			frenzy = UncommonItemSupport.Buff("Frenzy", false, () => RoR2Content.Buffs.WarCryBuff, () => "Each stack increases attack speed by " + c.V("Attack Speed (%)", "%", "cIsDamage") + " and movement speed by " + c.V("Movement Speed (%)", "%", "cIsDamage") + ".");
			c.Suppress("RoR2.CharacterBody", "AddMultiKill");
			UncommonItemSupport.Ensure();
			UncommonItemSupport.Kill += Kill;
			UncommonItemSupport.Stats += Stats;
			// Kill Window is hidden when Kills Required is 1 or less, because a single kill has no
			// window to measure.
			c.ShowStat = key => !key.StartsWith("Kill Window") || c.F("Kills Required") > 1;
			c.Text(() => "Killing " + (c.F("Kills Required") == 1 ? "an enemy" : c.V("Kills Required", "", "cIsUtility") + " enemies within " + c.V("Kill Window", "s", "cIsUtility")) + " grants <style=cIsDamage>frenzy</style> for " + c.V("Frenzy Duration", "s", "cIsUtility") + ", increasing attack speed by " + c.V("Attack Speed (%)", "%", "cIsDamage") + " and movement speed by " + c.V("Movement Speed (%)", "%", "cIsDamage") + (c.F("Damage (%)") != 0f ? ", and damage by " + c.V("Damage (%)", "%", "cIsDamage") : "") + "." + (c.B("Buff Stacks") ? " Stacks up to " + c.V("Maximum Buff Stacks", "", "cIsUtility") + " times." : ""),
				() => "Rapid kills grant <style=cIsDamage>frenzy</style>, increasing attack and movement speed.");
		}
		/// <summary>
		/// Entries are keyed weakly by body, so state for a destroyed body can be collected without
		/// explicit cleanup.
		/// </summary>
		private static readonly ConditionalWeakTable<CharacterBody, State> states = new ConditionalWeakTable<CharacterBody, State>();
		private static void Kill(DamageReport r) {
			var b = r.attackerBody;
			int count = c.Count(b);
			if (count == 0) return;
			var s = states.GetOrCreateValue(b);
			float now = Time.fixedTime;
			// The window is measured from the most recent kill, not the first. With a window of 1
			// and 3 required, kills at 0.0, 0.8 and 1.5 trigger. A gap longer than the window
			// empties the queue before the new kill is added, so that kill starts a fresh chain.
			if (s.Kills.Count > 0 && now - Last(s.Kills) > c.F("Kill Window")) s.Kills.Clear();
			s.Kills.Enqueue(now);
			// Rounding up means a fractional requirement such as 2.5 needs 3 kills.
			if (s.Kills.Count < Mathf.CeilToInt(c.F("Kills Required"))) return;
			s.Kills.Clear();
			int stacks = b.GetBuffCount(frenzy);
			// With stacking off, the cap is 1. Otherwise the total is floored but never below 1,
			// so 4.7 gives 4 and 0.5 gives 1.
			int maximum = c.B("Buff Stacks") ? Mathf.Max(1, Mathf.FloorToInt(c.Total("Maximum Buff Stacks", count))) : 1;
			// Existing timed frenzy is cleared and re-added with a fresh full duration, clipped to
			// the cap. With 2 stacks and a cap of 3, both are renewed and the line below adds a
			// third. With 3 stacks, all are renewed and none is added. If the cap has dropped
			// below the current stacks, this also trims them.
			if (c.B("Retrigger Refreshes Duration")) {
				b.ClearTimedBuffs(frenzy);
				for (int i = 0; i < Mathf.Min(stacks, maximum); i++) b.AddTimedBuff(frenzy, c.Total("Frenzy Duration", count));
			}
			if (stacks < maximum) b.AddTimedBuff(frenzy, c.Total("Frenzy Duration", count));
		}
		/// <summary>
		/// Queue only exposes its oldest element, so the newest is found by walking the whole
		/// queue. The result is 0 for an empty queue, but the caller checks Count first.
		/// </summary>
		private static float Last(Queue<float> q) {
			float result = 0;
			foreach (float item in q) result = item;
			return result;
		}
		/// <summary>
		/// The item total is multiplied by the frenzy stack count. For example, a 30 attack-speed
		/// total with 3 stacks passes 90 to Scale.
		/// </summary>
		private static void Stats(CharacterBody b) {
			int count = c.Count(b), stacks = b.GetBuffCount(frenzy);
			if (count == 0 || stacks == 0) return;
			UncommonItemSupport.Scale(b, "attackSpeed", c.Total("Attack Speed (%)", count) * stacks);
			UncommonItemSupport.Scale(b, "moveSpeed", c.Total("Movement Speed (%)", count) * stacks);
			UncommonItemSupport.Scale(b, "damage", c.Total("Damage (%)", count) * stacks);
		}
		private sealed class State { internal readonly Queue<float> Kills = new Queue<float>(); }
	}
}
