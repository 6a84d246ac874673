/*
 * Binds the numeric constants in RoR2.Items.DroneDynamiteBehaviour (damage, per-stack damage,
 * cooldown, both search intervals) and the capsule radius in IsEnemyNearby to settings. It
 * registers the dynamite projectile once the game has loaded, and supplies the item text.
 */
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Uncommon {
	internal static class BoxOfDynamite {
		private static UncommonConfig c;
		internal static void Init() {
			c = new UncommonConfig("Box of Dynamite", "DronesDropDynamite", true, "02 Uncommon");
			c.Pair("Damage (%)", 240f, 120f, "Dynamite base damage. Vanilla: 240 +85 per stack.");
			c.N("Cooldown", 10f, "Seconds between dynamite drops. Vanilla: 10.", 0, 100000);
			c.N("Search Interval", 0.25f, "Seconds between enemy searches. Vanilla: 0.25.", 0.02f, 100000);
			c.N("Search Radius", 2.5f, "Enemy-search capsule radius. Vanilla: 2.5 metres.", 0, 100000);
			c.Pair("Proc Coefficient", 1f, 0f, "Dynamite proc coefficient. Vanilla: 1.");
			// Every binding below uses this window, in contrast to the 45 used by other items.
			const int max = int.MaxValue;
			// Settings are stored as percentages but the constants are fractions, so both damage
			// values are divided by 100. For example, 240 becomes 2.4.
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "FixedUpdate", 2.4f, () => c.F("Damage (%)") / 100f, occurrence: 0, window: max);
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "FixedUpdate", 0.85f, () => c.F("Damage (%) Per Stack") / 100f, occurrence: 0, window: max);
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "FixedUpdate", 10f, () => c.F("Cooldown"), occurrence: 0, window: max);
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "FixedUpdate", 0.25f, () => c.F("Search Interval"), occurrence: 0, window: max);
			// The second 0.25 constant in the method is bound too (occurrence 1). Both entries read Search
			// Interval.
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "FixedUpdate", 0.25f, () => c.F("Search Interval"), occurrence: 1, window: max);
			c.Literal("RoR2.Items.DroneDynamiteBehaviour", "IsEnemyNearby", 2.5f, () => c.F("Search Radius"), occurrence: 0, window: max);
			// CharacterBody.CommonAssets.droneDynamiteProjectile is read only when onLoad fires,
			// not during Init.
			RoR2Application.onLoad += () => UncommonProjectiles.RegisterLoaded(c, CharacterBody.CommonAssets.droneDynamiteProjectile, "DroneDynamiteDisplay");
			c.Text(() => "Gain <style=cIsUtility>Lt. Droneboy</style>. In combat, your drones drop dynamite for " + c.V("Damage (%)", "%", "cIsDamage") + " damage, <style=cIsDamage>stunning</style> enemies. Recharges after " + c.V("Cooldown", "s", "cIsUtility") + ".",
				() => "Gain Lt. Droneboy. Your drones periodically drop <style=cIsDamage>dynamite</style>.");
		}
	}
}
