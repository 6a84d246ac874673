/*
 * At game load, wraps the PassiveHealing settings in a native config and adds an Activation
 * Healing (%) number defaulting to 10, registered with FirePassiveHealing. It keeps the
 * description, and stops early when Create returns null.
 */
using RoR2;
using RaldaLio;

namespace Tweaks.Items.Equipment {
	internal static class VanillaEquipmentPassiveHealing {
		internal static void Init() {
			RoR2Application.onLoad += Load;
		}
		private static void Load() {
			EquipmentConfig compiled = VanillaEquipmentDefaults.Create("PassiveHealing");
			if (compiled == null) return;
			EquipmentNativeConfig config = new EquipmentNativeConfig(compiled.Values, compiled.Id);
			VanillaEquipmentDefaults.Number(compiled, "Activation Healing (%)", 10, "Healing on activation.", "FirePassiveHealing", 0.1f, 100);
			VanillaEquipmentDefaults.PreserveText(compiled, config);
		}
	}
}
