/*
 * Reworks Chance Shrine item rewards by wrapping ShrineChanceBehavior.AddShrineStack. Before
 * pushes a Purchase record for a qualifying buyer. Droplet, patched onto
 * PickupDropletController.CreatePickupDroplet, records the first valid pickup dropped during the
 * call. Finish, a finalizer, pops the record and spawns the extra rewards. Records are chained
 * through a thread-static stack so nested purchases restore correctly.
 */
using RoR2;
using System;
using System.Reflection.Emit;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
	internal static class ChanceDoll {
		private static UncommonConfig c;
		/// <summary>
		/// One frame of a per-thread stack. Previous links to the frame that was current before
		/// this purchase began.
		/// </summary>
		private sealed class Purchase {
			internal Purchase Previous;
			internal ShrineChanceBehavior Shrine;
			internal CharacterBody Body;
			internal UniquePickup Reward;
			internal PickupDropTable Table;
			internal bool HasReward;
		}
		/// <summary>
		/// The top of the purchase stack. It is null when no qualifying purchase is in progress on
		/// this thread.
		/// </summary>
		[ThreadStatic] private static Purchase current;
		internal static void Init() {
			c = new UncommonConfig("Chance Doll", "ExtraShrineItem", true, "02 Uncommon");
			c.B("Rework", true, "Successful Chance Shrines may drop additional items instead of upgrading the reward.");
			c.Pair("Trigger Chance (%)", 20f, 20f, "Chance per successful purchase. Vanilla: 40 +10 per extra stack.");
			c.Pair("Extra Items", 1f, 0f, "Extra rewards per successful roll. Vanilla: no extra rewards.");
			c.B("Convert Excess Chance To Extra Rewards", true, "Every full 100% guarantees an extra reward roll, with the remainder rolled normally.");
			c.B("Extra Items Are Copies", true, "Copy the shrine's original reward. If false, roll each additional reward independently using the shrine's current item and equipment odds.");
			// The vanilla AddShrineStack behaviour is suppressed only while Rework is on.
			c.Suppress("RoR2.ShrineChanceBehavior", "AddShrineStack", () => c.B("Rework"));
			const int max = 45;
			// The 30 constant receives base minus per-stack, and the 10 constant receives
			// per-stack. With the defaults of 20 and 20, these become 0 and 20.
			c.Literal("RoR2.ShrineChanceBehavior", "AddShrineStack", 30f, () => c.F("Trigger Chance (%)") - c.F("Trigger Chance (%) Per Stack"), "ExtraShrineItem", 0, max);
			c.Literal("RoR2.ShrineChanceBehavior", "AddShrineStack", 10f, () => c.F("Trigger Chance (%) Per Stack"), "ExtraShrineItem", 0, max);
			if (c.Enabled.Value) {
				UncommonItemSupport.Patch(typeof (ShrineChanceBehavior), "AddShrineStack", typeof (ChanceDoll), "Before");
				var original = ReflectionTools.Method(typeof (ShrineChanceBehavior), "AddShrineStack");
				// A finalizer runs even when AddShrineStack throws, so current is always restored.
				UncommonItemSupport.Harmony.Patch(original, finalizer: new HarmonyLib.HarmonyMethod(typeof (ChanceDoll), "Finish"));
				Tweaks.Items.Common.CommonItemSupport.Patch(UncommonItemSupport.Harmony, typeof (PickupDropletController), "CreatePickupDroplet", typeof (ChanceDoll), "Droplet",
					parameters: new[] { typeof (GenericPickupController.CreatePickupInfo), typeof (Vector3), typeof (Vector3) });
			}
			c.ShowStat = key => c.B("Rework") || !key.StartsWith("Extra Items");
			c.Text(() => c.B("Rework")
				? "Successful <style=cIsUtility>Shrines of Chance</style> have a " + c.V("Trigger Chance (%)", "%", "cIsUtility") + " chance to drop " + c.V("Extra Items", "", "cIsUtility") + " additional " + (c.B("Extra Items Are Copies") ? "copies of the reward" : "rewards") + "." + (c.B("Convert Excess Chance To Extra Rewards") ? " Excess chance grants additional rewards." : "")
				: "Successful <style=cIsUtility>Shrines of Chance</style> have a " + c.V("Trigger Chance (%)", "%", "cIsUtility") + " chance to upgrade the reward.",
				() => c.B("Rework")
				? "Chance Shrines can drop <style=cIsUtility>extra rewards</style>."
				: "Chance Shrines can grant <style=cIsUtility>better rewards</style>.");
		}
		/// <summary>
		/// The previous top is saved in __state. A new frame is pushed only for a server-side
		/// purchase by a holder with Rework on. Otherwise current stays equal to __state, and
		/// Finish treats that as nothing to do.
		/// </summary>
		private static void Before(ShrineChanceBehavior __instance, Interactor activator, out Purchase __state) {
			__state = current;
			var body = activator ? activator.GetComponent<CharacterBody>() : null;
			if (c.Count(body) > 0 && c.B("Rework") && UnityEngine.Networking.NetworkServer.active) current = new Purchase { Previous = current, Shrine = __instance, Body = body };
		}
		/// <summary>
		/// Only the first valid pickup per purchase is kept. An invalid one leaves HasReward false,
		/// so a later drop can still be recorded. The drop table is captured from the shrine at the
		/// moment of the drop.
		/// </summary>
		private static void Droplet(GenericPickupController.CreatePickupInfo pickupInfo) {
			var reward = pickupInfo.pickup;
			if (current != null && !current.HasReward) { current.Table = current.Shrine.dropTable; current.Reward = reward; current.HasReward = reward.isValid; }
		}
		/// <summary>
		/// current is restored before extras are spawned, so the droplets created below are never
		/// recorded into the purchase being finished. The original exception, or null, is returned
		/// unchanged.
		/// </summary>
		private static Exception Finish(Purchase __state, Exception __exception) {
			var purchase = current;
			current = __state;
			if (__exception != null || purchase == null || purchase == __state || !purchase.HasReward) return __exception;
			int count = c.Count(purchase.Body); float chance = c.Total("Trigger Chance (%)", count);
			// With conversion on, only the part above a whole 100 is rolled. A total of 250 rolls
			// 50%, while without conversion it would be capped at 100%.
			float singleRollChance = c.B("Convert Excess Chance To Extra Rewards") ? chance % 100f : Mathf.Min(chance, 100f);
			int rolls = UncommonCalculations.ExtraRewardRolls(chance, c.B("Convert Excess Chance To Extra Rewards"), UncommonItemSupport.Roll(singleRollChance, purchase.Body));
			// The floored Extra Items total is multiplied by the roll count. For example, 1 item
			// with 3 rolls gives 3 extras, and a negative total gives none.
			int extra = Mathf.Max(0, Mathf.FloorToInt(c.Total("Extra Items", count))) * rolls;
			// A separate generator is seeded from the run's treasure RNG, so independent rerolls
			// draw from that stream.
			var random = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
			for (int i = 0; i < extra; i++) {
				var pickup = purchase.Reward;
				// When extras are not copies, a fresh pickup is generated from the captured table.
				// If there is no table, the original reward is reused.
				if (!c.B("Extra Items Are Copies") && purchase.Table) pickup = purchase.Table.GeneratePickup(random);
				if (!pickup.isValid) continue;
				// Extras fan out 12 degrees apart, centred on the drop origin's forward direction.
				// With 3 extras the angles are -12, 0 and 12.
				float spread = (i - (extra - 1) * 0.5f) * 12f;
				var velocity = Quaternion.AngleAxis(spread, Vector3.up) * purchase.Shrine.dropletOrigin.forward * 20f;
				PickupDropletController.CreatePickupDroplet(pickup, purchase.Shrine.dropletOrigin.position, velocity, c.B("Extra Items Are Copies"));
			}
			return __exception;
		}
	}
}
