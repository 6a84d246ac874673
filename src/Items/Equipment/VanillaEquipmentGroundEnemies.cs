/*
 * At game load, builds the GroundEnemies settings from VanillaEquipmentDefaults and attaches the
 * GroundEnemiesZone prefab to a native config over the same values. It keeps the description, and
 * does nothing if Create returns null.
 */
using RoR2;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Equipment {
	internal static class VanillaEquipmentGroundEnemies {
		internal static void Init() {
			RoR2Application.onLoad += Load;
		}
		private static void Load() {
			EquipmentConfig compiled = VanillaEquipmentDefaults.Create("GroundEnemies");
			if (compiled == null) return;
			EquipmentNativeConfig config = new EquipmentNativeConfig(compiled.Values, compiled.Id);
			config.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/GroundEnemiesZone"));
			VanillaEquipmentDefaults.PreserveText(compiled, config);
		}
	}
}
