/*
 * Makes the game's boss-tier items take their numbers from their UncommonConfig entries, using
 * Harmony prefixes, postfixes, finalizers and IL transpilers on game methods. Most transpilers
 * find an anchor, such as a field reference, a local store or a constant, and splice in a call
 * that takes the value already on the stack and returns a replacement; several of them throw when
 * the anchor is gone. The replacement methods read the owner's stack count and the config's Total
 * when they run and fall back to the vanilla value when the count is zero. Two thread-static
 * fields carry the urn being ticked and the hit being processed from a prefix into nested calls,
 * and finalizers restore them. Mycelium Cap walks projectile prefabs at load, registers a set of
 * config keys for each one, and applies those keys when instances start.
 */
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using RaldaLio;
using Tweaks.Items.Uncommon;
using Tweaks.Others;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Math = System.Math;

namespace Tweaks.Items.Boss
{
	internal static class BossItemSupport
	{
		/// <summary>
		/// These guard flags let CapacityBonuses and Summons patch only once. Pearl and
		/// OptionalPearl can both reach CapacityBonuses without stacking a second transpiler.
		/// </summary>
		private static bool capacityInstalled, summons;
		/// <summary>
		/// Set by UrnBefore for the length of a Tick call so the Heal prefix can tell urn healing
		/// from other healing. It is per thread, so other threads see their own value.
		/// </summary>
		[ThreadStatic] private static SiphonNearbyController healingUrn;
		/// <summary>
		/// Holds the DamageInfo whose ProcessHitEnemy call is running on this thread. SpleenDot
		/// reads it to learn whether a bleed came from a critical hit.
		/// </summary>
		[ThreadStatic] private static DamageInfo spleenHit;
		/// <summary>
		/// Name of the landing projectile prefab. It stays null until ConfigureMush runs or when
		/// the prefab can't be resolved, and it drives both the label choice and the landing-damage
		/// scaling.
		/// </summary>
		private static string mushRootName;

		internal static UncommonConfig Config(string name, string item, bool enabled = true)
		{
			UncommonItemSupport.Ensure();
			return new UncommonConfig(name, item, enabled, "04 Boss");
		}

		/// <summary>
		/// Looks up ShieldMechanics.HealingHealth by reflection on every call and invokes it
		/// statically with hc. When the method isn't found it uses fullHealth. The cast requires
		/// the method to return a float.
		/// </summary>
		internal static float HealingMaximum(HealthComponent hc)
		{
			MethodInfo method = ReflectionTools.Method(typeof(ShieldMechanics), "HealingHealth");
			return method != null ? (float)method.Invoke(null, new object[] { hc }) : hc.fullHealth;
		}

		#region Empathy Cores
		internal static void Cores() => UncommonItemSupport.Harmony.Patch(
			ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), null, null,
			new HarmonyMethod(typeof(BossItemSupport), nameof(CoresIL)));

		/// <summary>
		/// Finds the first instruction that references the TeamSizeDamageBonus field and takes the
		/// first local stored within the next nine instructions as the item-count local. It then
		/// scans backwards for the last 1.0 constant that has a load of that local among the five
		/// instructions before it, and follows it with CoresDamage(constant, this).
		/// </summary>
		private static IEnumerable<CodeInstruction> CoresIL(IEnumerable<CodeInstruction> input)
		{
			List<CodeInstruction> code = input.ToList();
			int local = -1;
			int start = code.FindIndex(i => i.operand is FieldInfo field && field.Name == nameof(RoR2Content.Items.TeamSizeDamageBonus));
			// The start >= 0 test keeps the loop from running when the field isn't found, which
			// leaves local at -1.
			for (int i = start + 1; start >= 0 && i < Math.Min(start + 10, code.Count); i++)
				if (Local(code[i], true) >= 0) { local = Local(code[i], true); break; }
			bool done = false;
			for (int i = code.Count - 1; i >= 0; i--)
			{
				if (!code[i].LoadsConstant(1d)) continue;
				// This is a window of up to five instructions ending just before i. For example, i
				// = 20 checks indices 15 to 19, and i = 3 checks indices 0 to 2.
				if (!code.Skip(Math.Max(0, i - 5)).Take(Math.Min(i, 5)).Any(v => Local(v, false) == local)) continue;
				code.InsertRange(i + 1, new[]
				{
					new CodeInstruction(OpCodes.Ldarg_0),
					new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(CoresDamage)))
				});
				done = true;
				break;
			}
			// Throwing makes the patch fail loudly instead of quietly keeping the vanilla
			// coefficient.
			if (!done) throw new InvalidOperationException("Empathy Cores damage coefficient not found.");
			return code;
		}

		/// <summary>
		/// Divides the configured total by the stack count, so a later multiply by the count gives
		/// back the total. For example, count 2 with a Total of 150 returns 0.75. A body without an
		/// inventory counts as 0 and keeps the vanilla value.
		/// </summary>
		private static float CoresDamage(float vanilla, CharacterBody b)
		{
			UncommonConfig config = EmpathyCores.c;
			int count = b.inventory ? b.inventory.GetItemCountEffective(RoR2Content.Items.TeamSizeDamageBonus) : 0;
			return config.Active && count > 0 ? config.Total("Damage Per Ally (%)", count) / (100 * count) : vanilla;
		}
		#endregion

		#region Capacity bonuses
		internal static void OptionalPearl() => CapacityBonuses();

		internal static void CapacityBonuses()
		{
			if (capacityInstalled) return;
			capacityInstalled = true;
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), null, null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(CapacityIL)));
		}

		/// <summary>
		/// Runs inside RecalculateStats just before maxBarrier is computed, so health changes made
		/// here also reach barrier. The pearl step treats health as already raised 10% per pearl of
		/// either kind and rescales it to the configured sum. For example, 1 Irradiant (inactive)
		/// plus 2 plain with a Total of 30 gives multiplier 1.3 and increased 1.4, so Scale
		/// receives about 7.69%.
		/// </summary>
		private static void CapacityStats(CharacterBody body)
		{
			if (!body.inventory) return;
			int shiny = body.inventory.GetItemCountEffective(RoR2Content.Items.ShinyPearl);
			int pearl = body.inventory.GetItemCountEffective(RoR2Content.Items.Pearl);
			UncommonConfig irradiant = IrradiantPearl.c, plain = Boss.Pearl.c;
			bool irradiantActive = irradiant != null && irradiant.Active && shiny > 0;
			bool plainActive = plain != null && plain.Active && pearl > 0;
			if (irradiantActive || plainActive)
			{
				float multiplier = 1 + .10f * (shiny + pearl);
				float increased = 1 + (irradiantActive ? irradiant.Total("Stat Increase (%)", shiny) / 100 : .10f * shiny) + (plainActive ? plain.Total("Maximum Health (%)", pearl) / 100 : .10f * pearl);
				UncommonItemSupport.Scale(body, "maxHealth", 100 * (increased / multiplier - 1));
			}

			// Titanic Knurl's percentage is passed to Scale separately, after any pearl
			// adjustment.
			UncommonConfig knurl = TitanicKnurl.c;
			int count = knurl == null ? 0 : knurl.Count(body);
			if (count > 0) UncommonItemSupport.Scale(body, "maxHealth", knurl.Total("Maximum Health (%)", count));
		}

		/// <summary>
		/// Matches the sequence ldarg.0, ldarg.0, get_maxHealth, ldarg.0, get_maxShield, add,
		/// set_maxBarrier. It inserts ldarg.0 and a call to CapacityStats before the first ldarg.0,
		/// and exactly one match is required.
		/// </summary>
		private static IEnumerable<CodeInstruction> CapacityIL(IEnumerable<CodeInstruction> input)
		{
			List<CodeInstruction> code = input.ToList();
			int inserted = 0;
			// Starting at 6 keeps i - 6 a valid index.
			for (int i = 6; i < code.Count; i++)
			{
				if (!(code[i].operand is MethodInfo method && method.DeclaringType == typeof(CharacterBody) && method.Name == "set_maxBarrier")) continue;
				int load = i - 6;
				if (code[i - 1].opcode != OpCodes.Add || !(code[i - 2].operand is MethodInfo shield) || shield.Name != "get_maxShield" || !(code[i - 4].operand is MethodInfo health) || health.Name != "get_maxHealth" || code[i - 3].opcode != OpCodes.Ldarg_0 || code[i - 5].opcode != OpCodes.Ldarg_0 || code[i - 6].opcode != OpCodes.Ldarg_0) continue;
				CodeInstruction body = new CodeInstruction(OpCodes.Ldarg_0);
				// The labels and exception blocks move onto the new first instruction so that
				// branches into the sequence also run CapacityStats.
				body.labels.AddRange(code[load].labels); code[load].labels.Clear();
				body.blocks.AddRange(code[load].blocks); code[load].blocks.Clear();
				code.InsertRange(load, new[]
				{
					body,
					new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(CapacityStats)))
				});
				inserted++;
				// The two inserted instructions push set_maxBarrier two places later, so this
				// skips past them.
				i += 2;
			}
			if (inserted != 1) throw new InvalidOperationException("Boss item capacity anchor changed: " + inserted);
			return code;
		}
		#endregion

		#region Defense Nucleus and Queen's Gland
		internal static void Summons()
		{
			if (summons) return;
			summons = true;
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(ProjectileManager), nameof(ProjectileManager.FireProjectile), new[] { typeof(FireProjectileInfo) }),
				prefix: new HarmonyMethod(typeof(BossItemSupport), nameof(ConstructChance)));
			UncommonItemSupport.Patch(typeof(CharacterMaster), nameof(CharacterMaster.GetDeployableSameSlotLimit), typeof(BossItemSupport), null, nameof(Limit));
			UncommonItemSupport.Patch(typeof(CharacterMaster), nameof(CharacterMaster.IsDeployableLimited), typeof(BossItemSupport), null, nameof(Limited));
			UncommonItemSupport.Patch(typeof(CharacterMaster), nameof(CharacterMaster.AddDeployable), typeof(BossItemSupport), nameof(Deploy), null);
			UncommonItemSupport.Patch(typeof(BeetleGlandBodyBehavior), "FixedUpdate", typeof(BossItemSupport), nameof(GuardTick), nameof(GuardEnd));
		}

		/// <summary>
		/// Prefix on FireProjectile, where returning false stops the projectile. Only prefabs whose
		/// names start with MinorConstructOnKillProjectile are affected. An owner with no stacks
		/// fires as usual; otherwise a roll against the summon chance decides.
		/// </summary>
		private static bool ConstructChance(FireProjectileInfo fireProjectileInfo)
		{
			UncommonConfig config = DefenseNucleus.c;
			if (config == null || !fireProjectileInfo.projectilePrefab || !fireProjectileInfo.projectilePrefab.name.StartsWith("MinorConstructOnKillProjectile", StringComparison.Ordinal)) return true;
			CharacterBody body = fireProjectileInfo.owner ? fireProjectileInfo.owner.GetComponent<CharacterBody>() : null;
			int count = config.Count(body);
			return count == 0 || UncommonItemSupport.Roll(config.Total("Summon Chance (%)", count), body);
		}

		/// <summary>
		/// Slots other than these two map to null, and OwnerCount turns null into 0, so the
		/// deployable patches do nothing for them.
		/// </summary>
		private static UncommonConfig SummonConfig(DeployableSlot slot) => slot == DeployableSlot.MinorConstructOnKill ? DefenseNucleus.c : slot == DeployableSlot.BeetleGuardAlly ? QueensGland.c : null;

		/// <summary>
		/// Counts the config's item in the master's inventory. It returns 0 when the config is null
		/// or inactive, or when the master or inventory is missing.
		/// </summary>
		private static int OwnerCount(UncommonConfig c, CharacterMaster m) => c != null && c.Active && m && m.inventory ? m.inventory.GetItemCountEffective(c.Item) : 0;

		/// <summary>
		/// Postfix that replaces the per-slot limit with the rounded configured maximum, clamped at
		/// 0. The Swarms artifact doubles only the guard limit. For example, a Total of 2.6 rounds
		/// to 3, or 6 with Swarms.
		/// </summary>
		private static void Limit(CharacterMaster __instance, DeployableSlot slot, ref int __result)
		{
			UncommonConfig c = SummonConfig(slot);
			int owners = OwnerCount(c, __instance);
			if (owners == 0) return;
			int mode = RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.swarmsArtifactDef) && slot == DeployableSlot.BeetleGuardAlly ? 2 : 1;
			__result = Mathf.Max(0, Mathf.RoundToInt(c.Total(slot == DeployableSlot.BeetleGuardAlly ? "Maximum Guards" : "Maximum Constructs", owners))) * mode;
		}

		/// <summary>
		/// With Replace Oldest on, this reports the construct slot as unlimited whenever its limit
		/// is positive. The limit comes from GetDeployableSameSlotLimit, so it has already passed
		/// through Limit.
		/// </summary>
		private static void Limited(CharacterMaster __instance, DeployableSlot slot, ref bool __result)
		{
			if (slot == DeployableSlot.MinorConstructOnKill && OwnerCount(DefenseNucleus.c, __instance) > 0 && DefenseNucleus.c.B("Replace Oldest") && __instance.GetDeployableSameSlotLimit(slot) > 0) __result = false;
		}

		/// <summary>
		/// Converts a percentage into permanent stacks at 10% each and adds or removes only the
		/// difference, so repeated calls settle on the target instead of piling up. For example,
		/// 47% gives round(4.7) = 5 stacks, and a negative percentage gives 0.
		/// </summary>
		private static void SetBoost(Inventory inv, ItemDef item, float percent)
		{
			int current = inv.GetItemCountPermanent(item.itemIndex);
			int target = Mathf.Max(0, Mathf.RoundToInt(percent / 10));
			if (target > current) inv.GiveItemPermanent(item, target - current);
			else if (current > target) inv.RemoveItemPermanent(item, current - target);
		}

		/// <summary>
		/// Prefix on AddDeployable that runs on the server only and buffs summons from these two
		/// slots by the owner's stack count. Constructs also get the Mechanical flag, both now and
		/// on every later body start, and are killed when undeployed. The body is then recalculated
		/// and healed to its new maximum.
		/// </summary>
		private static void Deploy(CharacterMaster __instance, Deployable deployable, DeployableSlot slot)
		{
			if (!NetworkServer.active || !deployable) return;
			UncommonConfig c = SummonConfig(slot);
			int owners = OwnerCount(c, __instance);
			if (owners == 0) return;
			CharacterMaster summon = deployable.GetComponent<CharacterMaster>();
			if (!summon || !summon.inventory) return;
			SetBoost(summon.inventory, RoR2Content.Items.BoostDamage, c.Total("Damage Bonus (%)", owners));
			SetBoost(summon.inventory, RoR2Content.Items.BoostHp, c.Total("Health Bonus (%)", owners));
			CharacterBody body = summon.GetBody();
			if (slot == DeployableSlot.MinorConstructOnKill)
			{
				if (body && c.B("Mechanical")) body.bodyFlags |= CharacterBody.BodyFlags.Mechanical;
				// The closure checks Active and Mechanical each time a body starts, so a config
				// change later still takes effect. A new listener is added on every Deploy.
				summon.onBodyStart += b => { if (c.Active && c.B("Mechanical")) b.bodyFlags |= CharacterBody.BodyFlags.Mechanical; };
				// onUndeploy can be null, so an event is created before the listener is attached.
				if (deployable.onUndeploy == null) deployable.onUndeploy = new UnityEvent();
				deployable.onUndeploy.AddListener(() => { if (summon) summon.TrueKill(); });
			}
			if (body)
			{
				body.RecalculateStats();
				// Without this step the summon would keep the health it had before the HP boost
				// raised its maximum.
				if (body.healthComponent) body.healthComponent.Networkhealth = body.maxHealth;
			}
		}

		/// <summary>
		/// Carries the original stack value and guard count from GuardTick to GuardEnd within one
		/// FixedUpdate.
		/// </summary>
		private struct GuardState { internal int Stack, Count; }

		/// <summary>
		/// Prefix that records the state, then, while Queen's Gland is active, sets stack to the
		/// configured guard limit for the length of the vanilla FixedUpdate.
		/// </summary>
		private static void GuardTick(BeetleGlandBodyBehavior __instance, out GuardState __state)
		{
			__state = new GuardState
			{
				Stack = __instance.stack,
				Count = __instance.body && __instance.body.master ? __instance.body.master.GetDeployableCount(DeployableSlot.BeetleGuardAlly) : 0
			};
			UncommonConfig c = QueensGland.c;
			if (c == null || !c.Active || !__instance.body || !__instance.body.master) return;
			__instance.stack = __instance.body.master.GetDeployableSameSlotLimit(DeployableSlot.BeetleGuardAlly);
		}

		/// <summary>
		/// Resolved once when the class loads. If it is null, GuardEnd leaves the cooldown alone.
		/// </summary>
		private static readonly FieldInfo guardTimer = ReflectionTools.Field(typeof(BeetleGlandBodyBehavior), "guardResummonCooldown");

		/// <summary>
		/// Restores the real stack. If the guard count rose during this tick, meaning a guard was
		/// just summoned, it sets the resummon cooldown to Respawn Delay.
		/// </summary>
		private static void GuardEnd(BeetleGlandBodyBehavior __instance, GuardState __state)
		{
			__instance.stack = __state.Stack;
			if (QueensGland.c != null && QueensGland.c.Active && guardTimer != null && __instance.body && __instance.body.master && __instance.body.master.GetDeployableCount(DeployableSlot.BeetleGuardAlly) > __state.Count)
				guardTimer.SetValue(__instance, QueensGland.c.F("Respawn Delay"));
		}
		#endregion

		#region Halcyon Seed
		internal static void Titan()
		{
			MethodInfo spawn = ReflectionTools.Method(typeof(GoldTitanManager), nameof(GoldTitanManager.TryStartChannelingTitansServer));
			UncommonItemSupport.Harmony.Patch(spawn, null, null, new HarmonyMethod(typeof(BossItemSupport), nameof(TitanIL)));
		}

		/// <summary>
		/// After every ldc.r4 0.5 it inserts TitanExponent. After every Mathf.Pow call it pushes a
		/// flag and calls TitanPower. The flag is 0 for Pow calls before the first 0.5 has been
		/// seen (health) and 1 afterwards (damage). No match raises no error.
		/// </summary>
		private static IEnumerable<CodeInstruction> TitanIL(IEnumerable<CodeInstruction> input)
		{
			bool found = false;
			foreach (CodeInstruction i in input)
			{
				yield return i;
				if (i.opcode == OpCodes.Ldc_R4 && i.LoadsConstant(.5))
				{
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(TitanExponent)));
					found = true;
				}
				if (i.opcode == OpCodes.Call && i.operand is MethodInfo m && m.DeclaringType == typeof(Mathf) && m.Name == "Pow")
				{
					yield return new CodeInstruction(OpCodes.Ldc_I4, found ? 1 : 0);
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(TitanPower)));
				}
			}
		}

		/// <summary>
		/// An exponent of 1 makes Pow return its base unchanged, so TitanPower receives the raw
		/// base.
		/// </summary>
		private static float TitanExponent(float vanilla) => HalcyonSeed.c.Active ? 1 : vanilla;

		/// <summary>
		/// Rounds the Pow result to a count of at least 1 and returns 1 + Total/100. For example,
		/// 2.4 rounds to 2, and a Damage Bonus Total of 50 then gives 1.5.
		/// </summary>
		private static float TitanPower(float value, int damage)
		{
			UncommonConfig config = HalcyonSeed.c;
			return !config.Active ? value : 1 + config.Total(damage == 1 ? "Damage Bonus (%)" : "Health Bonus (%)", Mathf.Max(1, Mathf.RoundToInt(value))) / 100;
		}
		#endregion

		#region Mired Urn
		internal static void Urn()
		{
			UncommonItemSupport.Patch(typeof(SiphonOnLowHealthItemBodyBehavior), "FixedUpdate", typeof(BossItemSupport), null, nameof(UrnTick));
			UncommonItemSupport.Patch(typeof(SiphonNearbyController), "FixedUpdate", typeof(BossItemSupport), nameof(UrnController));
			Harmony h = UncommonItemSupport.Harmony;
			MethodInfo tick = ReflectionTools.Method(typeof(SiphonNearbyController), "Tick");
			HarmonyMethod before = new HarmonyMethod(typeof(BossItemSupport), nameof(UrnBefore));
			HarmonyMethod after = new HarmonyMethod(typeof(BossItemSupport), nameof(UrnAfter));
			// Tick gets a prefix, a transpiler and a finalizer. The finalizer restores healingUrn
			// even when Tick throws.
			h.Patch(tick, before, null, new HarmonyMethod(typeof(BossItemSupport), nameof(UrnIL)), after);
			UncommonItemSupport.Patch(typeof(HealthComponent), nameof(HealthComponent.Heal), typeof(BossItemSupport), nameof(UrnHealing));
		}

		/// <summary>
		/// Always returns MiredUrn.c. n is the attached body's stack count, but only for
		/// controllers whose names start with SiphonNearbyBodyAttachment and that have a
		/// NetworkedBodyAttachment; otherwise it is 0.
		/// </summary>
		private static UncommonConfig UrnConfig(SiphonNearbyController ctrl, out int n)
		{
			NetworkedBodyAttachment attachment = ctrl.GetComponent<NetworkedBodyAttachment>();
			UncommonConfig c = MiredUrn.c;
			n = c != null && ctrl.name.StartsWith("SiphonNearbyBodyAttachment", StringComparison.Ordinal) && attachment ? c.Count(attachment.attachedBody) : 0;
			return c;
		}

		/// <summary>
		/// Postfix that reads the controller field by reflection on every tick. It sets maxTargets
		/// to the rounded configured count while the body is alive and 0 once it is dead, and
		/// leaves it unchanged when the stack count is 0.
		/// </summary>
		private static void UrnTick(SiphonOnLowHealthItemBodyBehavior __instance)
		{
			FieldInfo field = ReflectionTools.Field(__instance.GetType(), "siphonNearbyController");
			SiphonNearbyController controller = field?.GetValue(__instance) as SiphonNearbyController;
			int count = MiredUrn.c.Count(__instance.body);
			if (controller && count > 0)
				controller.NetworkmaxTargets = __instance.body.healthComponent.alive ? Mathf.Max(0, Mathf.RoundToInt(MiredUrn.c.Total("Maximum Targets", count))) : 0;
		}

		/// <summary>
		/// The interval is clamped to at least 0.01 s. The per-second coefficient is the per-tick
		/// percentage spread over one interval. For example, 0.5 s at 40% per tick gives tickRate 2
		/// and a coefficient of 0.8, which is 0.4 per tick.
		/// </summary>
		private static void UrnController(SiphonNearbyController __instance)
		{
			UrnConfig(__instance, out int n);
			if (n == 0) return;
			UncommonConfig c = MiredUrn.c;
			float interval = Mathf.Max(.01f, c.Total("Damage Interval", n));
			__instance.tickRate = 1 / interval;
			__instance.damagePerSecondCoefficient = c.Total("Damage Per Tick (%)", n) / (100 * interval);
			__instance.Networkradius = c.Total("Radius", n);
		}
		/// <summary>
		/// Receives the value that Tick is about to store into procCoefficient.
		/// </summary>
		private static float UrnProc(float vanilla, SiphonNearbyController ctrl) { UrnConfig(ctrl, out int n); return n > 0 ? MiredUrn.c.Total("Proc Coefficient", n) : vanilla; }
		/// <summary>
		/// Saving the previous value in __state keeps nested or re-entered Ticks correct.
		/// </summary>
		private static void UrnBefore(SiphonNearbyController __instance, out SiphonNearbyController __state)
		{
			__state = healingUrn;
			healingUrn = __instance;
		}
		/// <summary>
		/// Returning __exception unchanged lets any error from Tick propagate after the field is
		/// restored.
		/// </summary>
		private static Exception UrnAfter(SiphonNearbyController __state, Exception __exception)
		{
			healingUrn = __state;
			return __exception;
		}
		/// <summary>
		/// Prefix on Heal that acts only while an urn Tick is running on this thread and the healed
		/// component belongs to the urn's own body.
		/// </summary>
		private static void UrnHealing(HealthComponent __instance, ref float amount)
		{
			if (!healingUrn) return;
			NetworkedBodyAttachment attachment = healingUrn.GetComponent<NetworkedBodyAttachment>();
			if (attachment && attachment.attachedBody && attachment.attachedBody.healthComponent == __instance) amount = UrnHeal(amount, healingUrn);
		}
		/// <summary>
		/// For example, healing 100 with a Total of 25 gives 25.
		/// </summary>
		private static float UrnHeal(float amount, SiphonNearbyController ctrl) { UrnConfig(ctrl, out int n); return n > 0 ? amount * MiredUrn.c.Total("Healing From Damage (%)", n) / 100 : amount; }

		/// <summary>
		/// Before every store to a field named procCoefficient it pushes this and calls UrnProc,
		/// which replaces the value about to be stored.
		/// </summary>
		private static IEnumerable<CodeInstruction> UrnIL(IEnumerable<CodeInstruction> input)
		{
			foreach (CodeInstruction i in input)
			{
				if (i.opcode == OpCodes.Stfld && i.operand is FieldInfo f && f.Name == "procCoefficient")
				{
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(UrnProc)));
				}
				yield return i;
			}
		}
		#endregion

		#region Molten Perforator
		internal static void Molten() => UncommonItemSupport.Harmony.Patch(
			ReflectionTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy)), null, null,
			new HarmonyMethod(typeof(BossItemSupport), nameof(MoltenIL)));

		/// <summary>
		/// After the first reference to FireballsOnHit, the first instruction that loads an integer
		/// 3 is followed by the damageInfo argument and a call to MoltenCount. A float 3 from
		/// ldc.r4 is skipped. The throw happens when Harmony reaches the end of the iterator.
		/// </summary>
		private static IEnumerable<CodeInstruction> MoltenIL(IEnumerable<CodeInstruction> input)
		{
			bool active = false, found = false;
			foreach (CodeInstruction i in input)
			{
				if (i.operand is FieldInfo f && f.Name == "FireballsOnHit") active = true;
				yield return i;
				if (active && !found && i.opcode != OpCodes.Ldc_R4 && i.LoadsConstant(3))
				{
					yield return new CodeInstruction(OpCodes.Ldarg_1);
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(MoltenCount)));
					found = true;
				}
			}
			if (!found) throw new InvalidOperationException("Molten Perforator fireball count not found.");
		}

		private static int MoltenCount(int vanilla, DamageInfo info)
		{
			UncommonConfig c = MoltenPerforator.c;
			int n = info.attacker ? c.Count(info.attacker.GetComponent<CharacterBody>()) : 0;
			// The result has a floor of 1, so a configured 0 still fires one fireball.
			return n > 0 ? Mathf.Max(1, Mathf.RoundToInt(c.Total("Fireballs", n))) : vanilla;
		}
		#endregion

		#region Shatterspleen
		internal static void Spleen()
		{
			UncommonItemSupport.Patch(typeof(DelayBlast), "FixedUpdate", typeof(BossItemSupport), nameof(SpleenStart), null);
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), null, null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(SpleenCritIL)));
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy)),
				new HarmonyMethod(typeof(BossItemSupport), nameof(SpleenBefore)), null, null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(SpleenAfter)));
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(DotController), nameof(DotController.InflictDot), new[] { typeof(InflictDotInfo).MakeByRefType() }),
				prefix: new HarmonyMethod(typeof(BossItemSupport), nameof(SpleenDot)));
		}

		/// <summary>
		/// Same save-and-restore pattern as the urn: the previous hit goes into __state and
		/// SpleenAfter restores it.
		/// </summary>
		private static void SpleenBefore(DamageInfo damageInfo, out DamageInfo __state)
		{
			__state = spleenHit;
			spleenHit = damageInfo;
		}

		private static Exception SpleenAfter(DamageInfo __state, Exception __exception)
		{
			spleenHit = __state;
			return __exception;
		}

		/// <summary>
		/// Intercepts only Bleed inflicted by the attacker of the current critical hit, where that
		/// hit isn't itself DoT damage; everything else passes through. A failed roll returns
		/// false, which cancels the bleed. The damage multiplier is scaled by Total/80, so 160
		/// doubles it. A result with zero duration or zero multiplier is also cancelled.
		/// </summary>
		private static bool SpleenDot(ref InflictDotInfo inflictDotInfo)
		{
			DamageInfo hit = spleenHit;
			UncommonConfig config = Shatterspleen.c;
			if (hit == null || !hit.crit || inflictDotInfo.dotIndex != DotController.DotIndex.Bleed || inflictDotInfo.attackerObject != hit.attacker || (ulong)(hit.damageType & DamageType.DoT) != 0) return true;
			CharacterBody attacker = hit.attacker ? hit.attacker.GetComponent<CharacterBody>() : null;
			int count = config.Count(attacker);
			if (count == 0) return true;
			if (!UncommonItemSupport.Roll(config.Total("Bleed Chance On Critical Hit (%)", count), attacker)) return false;
			inflictDotInfo.duration = config.Total("Bleed Duration", count) * hit.procCoefficient;
			inflictDotInfo.damageMultiplier *= config.Total("Bleed Damage Per Second (%)", count) / 80;
			return inflictDotInfo.duration > 0 && inflictDotInfo.damageMultiplier > 0;
		}

		/// <summary>
		/// Finds the local that stores the BleedOnHitAndExplode count. At the first load of that
		/// local that has a 5.0 constant within the next ten instructions, it inserts SpleenCrit(5,
		/// this) after the constant.
		/// </summary>
		private static IEnumerable<CodeInstruction> SpleenCritIL(IEnumerable<CodeInstruction> input)
		{
			List<CodeInstruction> code = input.ToList(); int local = -1;
			int start = code.FindIndex(i => i.operand is FieldInfo field && field.Name == nameof(RoR2Content.Items.BleedOnHitAndExplode));
			for (int i = start + 1; start >= 0 && i < Math.Min(start + 10, code.Count); i++)
				if (Local(code[i], true) >= 0) { local = Local(code[i], true); break; }
			bool found = false;
			for (int i = 0; i < code.Count; i++)
			{
				if (Local(code[i], false) != local) continue;
				// The count argument keeps the search range inside the list near the end of the
				// method.
				int five = code.FindIndex(i + 1, Math.Min(10, code.Count - i - 1), v => v.LoadsConstant(5d));
				if (five < 0) continue;
				code.InsertRange(five + 1, new[]
				{
					new CodeInstruction(OpCodes.Ldarg_0),
					new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(SpleenCrit)))
				});
				found = true;
				break;
			}
			if (!found) throw new InvalidOperationException("Shatterspleen critical chance not found.");
			return code;
		}

		private static float SpleenCrit(float vanilla, CharacterBody b)
		{
			UncommonConfig config = Shatterspleen.c;
			int count = config.Count(b);
			// The returned value replaces the 5 outright as a percentage; it is not added on top
			// of it.
			return count > 0 ? config.Total("Critical Chance (%)", count) : vanilla;
		}

		/// <summary>
		/// Prefix on DelayBlast.FixedUpdate, so it sets the proc coefficient again on every tick.
		/// Only objects named BleedOnHitAndExplodeDelay are affected.
		/// </summary>
		private static void SpleenStart(DelayBlast __instance)
		{
			UncommonConfig config = Shatterspleen.c;
			CharacterBody b = __instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null;
			int count = config.Count(b);
			if (count > 0 && __instance.name.StartsWith("BleedOnHitAndExplodeDelay", StringComparison.Ordinal)) __instance.procCoefficient = config.Total("Proc Coefficient", count);
		}
		#endregion

		#region Irradiant Pearl
		internal static void Pearl()
		{
			CapacityBonuses();
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), null, null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(PearlIL)));
			// Priority.Last makes PearlAfter run after other postfixes, so it scales armor and
			// regen after they are set.
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)), null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(PearlAfter)) { priority = Priority.Last });
		}

		/// <summary>
		/// Returns the local index for every ldloc or stloc form, short and long, and -1 for
		/// anything else. The operand can be a LocalBuilder, a LocalVariableInfo or a plain number.
		/// </summary>
		private static int Local(CodeInstruction i, bool store)
		{
			if (i.opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
			if (i.opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
			if (i.opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
			if (i.opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
			if (i.opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) && i.opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
			return i.operand is LocalBuilder b ? b.LocalIndex : i.operand is LocalVariableInfo v ? v.LocalIndex : Convert.ToInt32(i.operand);
		}

		/// <summary>
		/// Finds the ShinyPearl count local and then walks backwards over every load of it that is
		/// followed by conv.r4. It inserts a mode and a call to PearlCount after each one. Walking
		/// backwards keeps the inserts from shifting sites not yet visited. Mode 2 means a 0.1
		/// constant comes just before the load; mode 1 means a 0.1 comes two after with a mul five
		/// after; mode 0 means neither.
		/// </summary>
		private static IEnumerable<CodeInstruction> PearlIL(IEnumerable<CodeInstruction> input)
		{
			List<CodeInstruction> code = input.ToList(); int local = -1;
			int start = code.FindIndex(i => i.operand is FieldInfo f && f.Name == nameof(RoR2Content.Items.ShinyPearl));
			for (int i = start + 1; start >= 0 && i < Math.Min(start + 10, code.Count); i++)
				if (Local(code[i], true) >= 0) { local = Local(code[i], true); break; }
			if (local < 0) throw new InvalidOperationException("Irradiant Pearl item-count local not found.");
			for (int i = code.Count - 2; i >= 0; i--)
			{
				if (Local(code[i], false) != local || code[i + 1].opcode != OpCodes.Conv_R4) continue;
				int mode = i >= 1 && code[i - 1].LoadsConstant(.10f) ? 2 :
					i + 6 < code.Count && code[i + 2].LoadsConstant(.10f) && code[i + 5].opcode == OpCodes.Mul ? 1 : 0;
				code.InsertRange(i + 2, new[]
				{
					new CodeInstruction(OpCodes.Ldc_I4, mode),
					new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(PearlCount)))
				});
			}
			return code;
		}

		/// <summary>
		/// Returns a substitute count equal to Total/10, so a vanilla 10% per count becomes the
		/// configured percentage; for example, a Total of 25 gives 2.5. Modes 1 and 2 return 0 when
		/// their option is on, and PearlStats then scales the final stat instead.
		/// </summary>
		private static float PearlCount(float count, int mode)
		{
			UncommonConfig c = IrradiantPearl.c;
			if (!c.Active) return count;
			if (mode == 1 && c.B("Percentage Regeneration") || mode == 2 && c.B("Multiply Actual Armour")) return 0;
			return c.Total("Stat Increase (%)", Mathf.RoundToInt(count)) / 10;
		}

		private static void PearlAfter(CharacterBody __instance) { PearlStats(__instance); }

		/// <summary>
		/// Scales armor, and scales regen when it is positive or when Multiply Negative
		/// Regeneration allows it, each by the configured percentage.
		/// </summary>
		private static void PearlStats(CharacterBody b)
		{
			UncommonConfig c = IrradiantPearl.c;
			int n = c.Count(b);
			if (n == 0) return;
			float ratio = c.Total("Stat Increase (%)", n) / 100;
			if (c.B("Multiply Actual Armour")) UncommonItemSupport.Scale(b, "armor", ratio * 100);
			if (c.B("Percentage Regeneration") && (b.regen > 0 || c.B("Multiply Negative Regeneration"))) UncommonItemSupport.Scale(b, "regen", ratio * 100);
		}
		#endregion

		#region Mycelium Cap
		/// <summary>
		/// Maps prefab names to whether the prefab is a cloud, meaning it has a ProjectileDotZone.
		/// </summary>
		private static readonly Dictionary<string, bool> mushPrefabs = new Dictionary<string, bool>();
		/// <summary>
		/// Maps prefab names to their config key prefix.
		/// </summary>
		private static readonly Dictionary<string, string> mushLabels = new Dictionary<string, string>();
		/// <summary>
		/// Counts how many prefabs share each root label so that later ones get numbered.
		/// </summary>
		private static readonly Dictionary<string, int> mushLabelCounts = new Dictionary<string, int>();
		/// <summary>
		/// Marks instances whose landing damage was already scaled. The weak table lets entries go
		/// when the controller is collected.
		/// </summary>
		private static readonly ConditionalWeakTable<ProjectileController, object> scaledMush = new ConditionalWeakTable<ProjectileController, object>();

		/// <summary>
		/// Discovery waits for onLoad so the prefabs exist by then.
		/// </summary>
		internal static void Mycelium()
		{
			UncommonItemSupport.Patch(typeof(ProjectileController), "Start", typeof(BossItemSupport), nameof(MushProjectile), null);
			UncommonItemSupport.Patch(typeof(ProjectileDotZone), "Start", typeof(BossItemSupport), nameof(MushZone), null);
			RoR2Application.onLoad += ConfigureMush;
		}

		/// <summary>
		/// Each prefab name gets a fixed label the first time it is seen. The first prefab under a
		/// root gets the bare name and later ones get a number. For example, two clouds become
		/// "Spore Cloud - " and "Spore Cloud 2 - ".
		/// </summary>
		private static string MushLabel(GameObject prefab, bool cloud)
		{
			if (mushLabels.TryGetValue(prefab.name, out string label)) return label;
			string root = cloud ? "Spore Cloud" : prefab.name == mushRootName ? "Landing Projectile" : "Spore Projectile";
			mushLabelCounts.TryGetValue(root, out int count);
			mushLabelCounts[root] = ++count;
			label = root + (count == 1 ? "" : " " + count) + " - ";
			mushLabels[prefab.name] = label;
			return label;
		}

		/// <summary>
		/// Does nothing when the config is inactive at load. The splat field may hold a GameObject
		/// or a wrapper with an implicit conversion to one. mushRootName has to be set before
		/// DiscoverMush, because the labels depend on it.
		/// </summary>
		private static void ConfigureMush()
		{
			UncommonConfig config = MyceliumCap.c;
			if (!config.Active) return;
			Type state = typeof(EntityState).Assembly.GetType("EntityStates.MushShot.MushShotFall");
			if (state == null) { Log.Warning("Mycelium Cap: landing state not found."); return; }
			UncommonItemSupport.Harmony.Patch(
				ReflectionTools.Method(state, "DoStompExplosionAuthority"), null, null,
				new HarmonyMethod(typeof(BossItemSupport), nameof(MushCountIL)));
			object splat = ReflectionTools.Field(state, "mushShotSplatPrefab").GetValue(null);
			MethodInfo conversion = splat.GetType().GetMethods(BindingFlags.Public | BindingFlags.Static)
				.FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == typeof(GameObject));
			GameObject root = splat as GameObject ?? conversion?.Invoke(null, new[] { splat }) as GameObject;
			mushRootName = root ? root.name : null;
			DiscoverMush(root, new HashSet<GameObject>());
			Log.Info("Mycelium Cap: configured " + mushPrefabs.Count + " projectile prefabs.");
		}

		/// <summary>
		/// After every load of the static projectileCount, it pushes the state and calls MushCount,
		/// which replaces the count for this state instance.
		/// </summary>
		private static IEnumerable<CodeInstruction> MushCountIL(IEnumerable<CodeInstruction> input)
		{
			foreach (CodeInstruction i in input)
			{
				yield return i;
				if (i.opcode == OpCodes.Ldsfld && i.operand is FieldInfo field && field.Name == "projectileCount")
				{
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(BossItemSupport), nameof(MushCount)));
				}
			}
		}

		/// <summary>
		/// Reads the state's body field by reflection. A missing field leaves body as null, which
		/// is passed to Count.
		/// </summary>
		private static int MushCount(int vanilla, EntityState state)
		{
			UncommonConfig c = MyceliumCap.c;
			FieldInfo field = ReflectionTools.Field(state.GetType(), "body");
			CharacterBody body = field?.GetValue(state) as CharacterBody;
			int count = c.Count(body);
			return count > 0 ? Mathf.Max(1, Mathf.RoundToInt(c.Total("Spore Projectiles", count))) : vanilla;
		}

		/// <summary>
		/// Walks depth first from the root through every GameObject field on its MonoBehaviours,
		/// skipping fields whose names contain effect or ghost. The visited set stops cycles. Only
		/// prefabs with a ProjectileController are recorded, and the discovery order sets the label
		/// numbering.
		/// </summary>
		private static void DiscoverMush(GameObject prefab, HashSet<GameObject> visited)
		{
			if (!prefab || !visited.Add(prefab)) return;
			bool zone = prefab.GetComponent<ProjectileDotZone>();
			if (prefab.GetComponent<ProjectileController>())
			{
				mushPrefabs[prefab.name] = zone;
				BindMushValues(prefab, zone);
			}
			foreach (Component component in prefab.GetComponents<Component>())
			{
				if (!component || !(component is MonoBehaviour)) continue;
				foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (field.Name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
						field.Name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0) continue;
					if (field.FieldType == typeof(GameObject)) DiscoverMush(field.GetValue(component) as GameObject, visited);
				}
			}
		}

		/// <summary>
		/// Prefix on ProjectileDotZone.Start. It never scales landing damage, since that belongs to
		/// the ProjectileController path.
		/// </summary>
		private static void MushZone(ProjectileDotZone __instance)
		{
			ProjectileController controller = __instance.GetComponent<ProjectileController>();
			if (controller) ApplyMush(controller, false);
		}

		/// <summary>
		/// Registers config keys under the prefab's label and seeds each one from the prefab's
		/// current values. Interval is stored in seconds as the inverse of resetFrequency, so a
		/// frequency of 4 becomes 0.25.
		/// </summary>
		private static void BindMushValues(GameObject prefab, bool cloud)
		{
			UncommonConfig c = MyceliumCap.c;
			string l = MushLabel(prefab, cloud);
			ProjectileDotZone zone = prefab.GetComponent<ProjectileDotZone>();
			ProjectileSimple simple = prefab.GetComponent<ProjectileSimple>();
			ProjectileImpactExplosion explode = prefab.GetComponent<ProjectileImpactExplosion>();
			if (zone)
			{
				c.Pair(l + "Damage Multiplier (%)", zone.damageCoefficient * 100, 0, "Damage multiplier per cloud tick. Vanilla: " + zone.damageCoefficient * 100 + "%.");
				c.Pair(l + "Interval", 1 / Mathf.Max(.01f, zone.resetFrequency), 0, "Cloud tick interval in seconds, read from the vanilla prefab.");
				c.Pair(l + "Cloud Lifetime", zone.lifetime, 0, "Cloud lifetime in seconds. Vanilla: " + zone.lifetime + ".");
			}
			if (simple)
			{
				c.Pair(l + "Speed", simple.desiredForwardSpeed, 0, "Projectile speed, read from the vanilla prefab.");
				c.Pair(l + "Projectile Lifetime", simple.lifetime, 0, "Projectile lifetime, read from the vanilla prefab.");
			}
			if (explode)
			{
				c.Pair(l + "Explosion Radius", explode.blastRadius, 0, "Explosion radius in metres, read from the vanilla prefab.");
				c.Pair(l + "Explosion Damage Multiplier (%)", explode.blastDamageCoefficient * 100, 0, "Explosion damage multiplier, read from the vanilla prefab.");
			}
			SphereCollider sphere = prefab.GetComponentInChildren<SphereCollider>();
			if (zone && sphere) c.Pair(l + "Radius", sphere.radius, 0, "Local cloud hitbox radius, read from the vanilla prefab.");
		}

		private static void MushProjectile(ProjectileController __instance) { ApplyMush(__instance, true); }

		/// <summary>
		/// Strips "(Clone)" to match instance names to prefab names. Proc coefficient applies to
		/// every recorded prefab. The other values apply only where their keys were registered.
		/// Landing damage is divided by 1000 + 200 × (count − 1), only once per instance and only
		/// from MushProjectile. For example, count 1 with a Total of 500 gives ×0.5.
		/// </summary>
		private static void ApplyMush(ProjectileController __instance, bool scaleDamage)
		{
			UncommonConfig c = MyceliumCap.c;
			CharacterBody body = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
			int count = c.Count(body);
			if (count == 0) return;
			string key = __instance.name.Replace("(Clone)", ""); bool cloud;
			if (!mushPrefabs.TryGetValue(key, out cloud)) return;
			__instance.procCoefficient = c.Total(cloud ? "Cloud Proc Coefficient" : "Spore Proc Coefficient", count);
			string l; if (!mushLabels.TryGetValue(key, out l)) return;
			ProjectileDotZone zone = __instance.GetComponent<ProjectileDotZone>();
			if (zone && c.Numbers.ContainsKey(l + "Interval"))
			{
				// The overlap proc coefficient is forced to 1, and the controller's
				// procCoefficient set above carries the configured value.
				zone.overlapProcCoefficient = 1;
				zone.damageCoefficient = c.Total(l + "Damage Multiplier (%)", count) / 100;
				zone.resetFrequency = 1 / Mathf.Max(.01f, c.Total(l + "Interval", count));
				zone.lifetime = c.Total(l + "Cloud Lifetime", count);
				SphereCollider sphere = zone.GetComponentInChildren<SphereCollider>();
				if (sphere && c.Numbers.ContainsKey(l + "Radius")) sphere.radius = c.Total(l + "Radius", count);
			}
			ProjectileSimple simple = __instance.GetComponent<ProjectileSimple>();
			if (simple && c.Numbers.ContainsKey(l + "Speed"))
			{
				simple.desiredForwardSpeed = c.Total(l + "Speed", count);
				simple.lifetime = c.Total(l + "Projectile Lifetime", count);
			}
			ProjectileImpactExplosion explode = __instance.GetComponent<ProjectileImpactExplosion>();
			if (explode && c.Numbers.ContainsKey(l + "Explosion Radius"))
			{
				explode.blastRadius = c.Total(l + "Explosion Radius", count);
				explode.blastDamageCoefficient = c.Total(l + "Explosion Damage Multiplier (%)", count) / 100;
			}
			if (key == mushRootName && scaleDamage && !scaledMush.TryGetValue(__instance, out _))
			{
				scaledMush.Add(__instance, new object());
				ProjectileDamage damage = __instance.GetComponent<ProjectileDamage>();
				if (damage) damage.damage *= c.Total("Landing Damage (%)", count) / (1000 + 200 * (count - 1));
			}
		}
		#endregion
	}
}
