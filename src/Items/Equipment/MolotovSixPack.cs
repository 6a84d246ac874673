/*
 * Makes the molotov equipment's bottle count, explosion and burning area configurable. At load,
 * Scan walks the cluster projectile prefab and its child prefabs, recording their names and
 * registering settings with the prefabs' values as defaults. Start and Zone then match spawned
 * projectiles and dot zones against those names and write the settings onto them, so other
 * projectiles are left alone.
 */
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class MolotovSixPack {
		private static EquipmentConfig config;
		/// <summary>
		/// Holds the prefab names reached by Scan, compared ordinally. Ours checks spawned
		/// instances against this set.
		/// </summary>
		private static readonly HashSet<string> projectiles = new HashSet<string>(StringComparer.Ordinal);
		internal static void Init() {
			config = new EquipmentConfig("Molotov (6-Pack)", "Molotov");
			config.N("Damage (%)", 500, "Explosion damage per bottle. Default corrects the native damage to match the description.");
			config.N("Burning Area Damage (%)", 200, "Burning area damage per second.");
			RoR2Application.onLoad += () => Scan(LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MolotovClusterProjectile"));
			config.Patch(typeof(ProjectileController), "Start", typeof(MolotovSixPack), "Start");
			config.Patch(typeof(ProjectileDotZone), "Start", typeof(MolotovSixPack), "Zone");
			config.Text(() => "Throw " + config.V("Bottles", "", "cIsDamage") + " flaming molotovs that ignite enemies for " + config.V("Damage (%)", "%", "cIsDamage") + " base damage. Each molotov leaves a burning area for " + config.V("Burning Area Damage (%)", "%", "cIsDamage") + " damage per second.", () => "Throw flaming molotovs that ignite enemies and leave burning areas.");
		}
		private static void Scan(GameObject p) {
			// A name already in the set ends the walk, so a prefab reached twice, or a child chain
			// that loops back, is scanned only once.
			if (!p || !projectiles.Add(p.name)) return;
			ProjectileExplosion e = p.GetComponent<ProjectileExplosion>();
			ProjectileFireChildren f = p.GetComponent<ProjectileFireChildren>();
			ProjectileDotZone dot = p.GetComponent<ProjectileDotZone>();
			ProjectileController c = p.GetComponent<ProjectileController>();
			if (p.name == "MolotovClusterProjectile") {
				// The default is the explosion's children count, else the fire-children count,
				// else 6.
				config.N("Bottles", e ? e.childrenCount : f ? f.count : 6, "Bottles thrown per activation. Vanilla: 6.", 1, 100000f);
			}
			if (e) {
				if (e is ProjectileImpactExplosion impact) {
					string name = p.name == "MolotovClusterProjectile" ? "Cluster Lifetime" : "Bottle Lifetime";
					// ContainsKey keeps the first prefab's value when several projectiles map to
					// the same setting name.
					if (!config.Values.Numbers.ContainsKey(name)) config.N(name, impact.lifetime, "Projectile lifetime in seconds. Default read from native prefab.", 0.01f);
				}
				if (e.blastDamageCoefficient > 0 && !config.Values.Numbers.ContainsKey("Explosion Radius")) {
					config.N("Explosion Radius", e.blastRadius, "Bottle explosion radius, in metres. Default read from native prefab.");
					// The default is the product of the two coefficients, so 1 and 0.5 give 0.5.
					// Start later sets the blast factor to 1, so the setting alone applies.
					config.N("Proc Coefficient", c ? c.procCoefficient * e.blastProcCoefficient : 1, "Bottle explosion proc coefficient. Default read from native prefab.");
				}
				Scan(e.childrenProjectilePrefab);
			}
			if (f) Scan(f.childProjectilePrefab);
			if (dot && !config.Values.Numbers.ContainsKey("Burning Area Duration")) {
				config.N("Burning Area Duration", dot.lifetime, "Seconds the burning area remains. Default read from native prefab.");
				// Converts a frequency to seconds, so a resetFrequency of 2 gives 0.5. Max keeps a
				// zero frequency from dividing by zero and gives 100 instead.
				config.N("Burning Area Interval", 1 / Mathf.Max(0.01f, dot.resetFrequency), "Seconds between burning area damage ticks. Default read from native prefab.", 0.01f);
				config.N("Burning Area Proc Coefficient", (c ? c.procCoefficient : 1) * dot.overlapProcCoefficient, "Proc coefficient per burning area hit. Default read from native prefab.");
			}
		}
		private static bool Ours(Component p) {
			// Spawned instances carry the 7-character (Clone) suffix after the prefab name, so it
			// is stripped before the lookup.
			string n = p.name.EndsWith("(Clone)", StringComparison.Ordinal) ? p.name.Substring(0, p.name.Length - 7) : p.name;
			return projectiles.Contains(n);
		}
		private static void Start(ProjectileController __instance) {
			if (!config.Active || !Ours(__instance)) return;
			ProjectileExplosion e = __instance.GetComponent<ProjectileExplosion>();
			ProjectileFireChildren f = __instance.GetComponent<ProjectileFireChildren>();
			if (e) {
				if (e is ProjectileImpactExplosion impact) {
					string name = __instance.name.StartsWith("MolotovClusterProjectile", StringComparison.Ordinal) ? "Cluster Lifetime" : "Bottle Lifetime";
					if (config.Values.Numbers.ContainsKey(name)) impact.lifetime = config.F(name);
				}
				// A children coefficient of 1 passes the parent's damage on unscaled, so only each
				// bottle's own damage setting applies.
				e.childrenDamageCoefficient = 1;
				if (__instance.name.StartsWith("MolotovClusterProjectile", StringComparison.Ordinal)) e.childrenCount = Mathf.RoundToInt(config.F("Bottles"));
				if (e.blastDamageCoefficient > 0) {
					// 500% becomes a coefficient of 5.
					e.blastDamageCoefficient = config.F("Damage (%)") / 100;
					e.blastRadius = config.F("Explosion Radius");
					e.blastProcCoefficient = 1;
					__instance.procCoefficient = config.F("Proc Coefficient");
				}
			}
			if (f) {
				f.childDamageCoefficient = 1;
				f.childProcCoefficient = 1;
				if (__instance.name.StartsWith("MolotovClusterProjectile", StringComparison.Ordinal)) f.count = Mathf.RoundToInt(config.F("Bottles"));
			}
		}
		private static void Zone(ProjectileDotZone __instance) {
			// Does nothing unless Scan found a dot zone and registered the burning settings.
			if (!(config.Active && Ours(__instance)) || !config.Values.Numbers.ContainsKey("Burning Area Duration")) return;
			ProjectileController c = __instance.GetComponent<ProjectileController>();
			if (c) c.procCoefficient = 1;
			float interval = config.F("Burning Area Interval");
			// An interval of 0.5 gives a resetFrequency of 2, and fireFrequency is raised to at
			// least that. Damage per tick is scaled by the interval: 200% at 0.5 s gives 1.0 per
			// tick, and two ticks a second give 200% per second.
			__instance.resetFrequency = 1 / interval;
			__instance.fireFrequency = Mathf.Max(__instance.fireFrequency, 1 / interval);
			__instance.damageCoefficient = config.F("Burning Area Damage (%)") / 100 * interval;
			__instance.lifetime = config.F("Burning Area Duration");
			__instance.overlapProcCoefficient = config.F("Burning Area Proc Coefficient");
		}
	}
}
