/*
 * Configures the Bandolier tweak with two settings, binds the 0.33 constant in
 * RoR2.GlobalEventManager.OnCharacterDeath to the Chance Exponent setting, registers with
 * AmmoPackSupport, and builds full and short item text from the current setting values.
 */
using UnityEngine;

namespace Tweaks.Items.Uncommon {
	internal static class Bandolier {
		private static UncommonConfig c;
		internal static void Init() {
			c = new UncommonConfig("Bandolier", "Bandolier", false, "02 Uncommon");
			c.N("Chance Exponent", 0.33f, "Drop chance is 100 * (1 - 1 / (item count + 1)^exponent). Vanilla: 0.33.", 0, 100000);
			c.N("Cooldown Restored (%)", 100f, "Fraction of each skill's recharge restored by an ammo pack. Vanilla: 100%.", 0f, 100f);
			// A delegate is passed instead of a value, so Chance Exponent is read whenever the
			// delegate is invoked rather than once here.
			c.Literal("RoR2.GlobalEventManager", "OnCharacterDeath", 0.33f, () => c.F("Chance Exponent"), "Bandolier", 0, 45);
			AmmoPackSupport.Register(c);
			c.Text(() => "Kills have a chance to drop an <style=cIsUtility>ammo pack</style> that restores " + c.V("Cooldown Restored (%)", "%", "cIsUtility") + " of skill cooldowns.",
				() => "Chance on kill to drop an <style=cIsUtility>ammo pack</style> that restores skill cooldowns.");
		}
	}
}
