/*
 * At game load, builds the LunarPortalOnUse settings from VanillaEquipmentDefaults and wraps them
 * in a native config with the description kept. A null result from Create skips everything.
 */
using RoR2;
using RaldaLio;

namespace Tweaks.Items.Equipment {
	internal static class VanillaEquipmentLunarPortalOnUse {
		internal static void Init() {
			RoR2Application.onLoad += Load;
		}
		private static void Load() {
			EquipmentConfig compiled = VanillaEquipmentDefaults.Create("LunarPortalOnUse");
			if (compiled == null) return;
			EquipmentNativeConfig config = new EquipmentNativeConfig(compiled.Values, compiled.Id);
			VanillaEquipmentDefaults.PreserveText(compiled, config);
		}
	}
}
