/*
 * Installs a transpiler on FogDamageController.MyFixedUpdate that swaps its TakeDamage call for
 * ApplyFogDamage, which decides per hit whether to forward the damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using Config;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others
{
	/// <summary>
	/// Protect player-team drones from the engine's built-in void fog. The transpiled fog pass has the
	/// single HealthComponent.TakeDamage call in FogDamageController.MyFixedUpdate; only allied
	/// drone bodies skip that call, leaving other players, neutrals and enemies unchanged.
	/// </summary>
	internal static class AlliedDroneVoidFog
	{
		private static ConfigEntry<bool> enabled;

		internal static void Init()
		{
			enabled = ConfigManager.BindBool("Other - Allied Drones", "Immune To Void Fog", true,
				"Player-team drones take no damage from native void fog. Other damage and other teams are unchanged. Vanilla: drones take half fog damage.");
			new Harmony("quameTia.sybeVia.DroneVoidFog").Patch(
				ReflectionTools.Method(typeof(FogDamageController), "MyFixedUpdate"),
				transpiler: new HarmonyMethod(typeof(AlliedDroneVoidFog), nameof(FogIL)));
		}

		/// <summary>
		/// Matches the stack shape of the instance call it replaces: the HealthComponent receiver,
		/// then the DamageInfo. The setting is read on every hit, so toggling applies without
		/// repatching, and a missing body or team component lets the damage through.
		/// </summary>
		private static void ApplyFogDamage(HealthComponent health, DamageInfo info)
		{
			if (ConfigManager.Get(enabled) && health && health.body && health.body.IsDrone &&
			    health.body.teamComponent && health.body.teamComponent.teamIndex == TeamIndex.Player)
				return;
			health.TakeDamage(info);
		}

		private static IEnumerable<CodeInstruction> FogIL(IEnumerable<CodeInstruction> input)
		{
			int found = 0;
			foreach (CodeInstruction x in input)
			{
				// Any HealthComponent method named TakeDamage counts, whether it was emitted as
				// call or callvirt; the opcode becomes call because the target is static.
				if (x.operand is MethodInfo m && m.DeclaringType == typeof(HealthComponent) && m.Name == nameof(HealthComponent.TakeDamage)) {
					x.opcode = OpCodes.Call;
					x.operand = ReflectionTools.Method(typeof(AlliedDroneVoidFog), nameof(ApplyFogDamage));
					found++;
				}
				yield return x;
			}
			// Runs only after the last instruction has been yielded. Zero matches or several
			// matches throw, failing the patch rather than rewriting the wrong calls.
			if (found != 1) throw new InvalidOperationException("Void fog damage anchor changed: " + found);
		}
	}
}
