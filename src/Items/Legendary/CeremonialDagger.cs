/*
 * Configures the on-kill daggers through helpers aimed at GlobalEventManager.OnCharacterDeath. The
 * 200 launch-force literal becomes the configured total, the native 1.5 coefficient is tied to the
 * Damage setting, and the kill-budget helper links the native dagger count of 3 to the Daggers
 * setting. Once the game loads, the dagger projectile prefab is registered with this config.
 */
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine.AddressableAssets;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary {
/// <summary>Ceremonial Dagger defaults with configurable daggers, damage, launch force and chance.</summary>
internal static class CeremonialDagger {
static Tweaks.Items.Uncommon.UncommonConfig c;
internal static void Init() {
    c = RareItemSupport.Config("Ceremonial Dagger", "Dagger");
    c.Pair("Damage (%)", 200, 200, "Damage per dagger. Vanilla: 150% per stack.");
    c.Pair("Launch Force", 200, 0, "Dagger launch force. Vanilla: 200.");
    c.Literal("RoR2.GlobalEventManager", "OnCharacterDeath", 200f, () => c.Total("Launch Force", c.Count(UncommonNative.Source)), "Dagger", 0, 100);
    c.Pair("Daggers", 3, 0, "Daggers launched on kill. Vanilla: 3.");
    c.Pair("Proc Coefficient", 0, 0, "Dagger proc coefficient. Vanilla: 1.");
    c.Pair("Trigger Chance (%)", 100f, 0f, "Chance to launch daggers on a kill. Vanilla: 100%.");
    // The Damage setting is a percentage, which the 100 passed here pairs with the native
    // coefficient 1.5.
    c.NativeCount("RoR2.GlobalEventManager", "OnCharacterDeath", 1.5f, "Damage (%)", 100f);
    RareItemSupport.KillBudget(c, "RoR2.GlobalEventManager", "OnCharacterDeath", "Dagger", 3, "Daggers");
    RoR2Application.onLoad += () => UncommonProjectiles.RegisterLoaded(c,
        Addressables.LoadAssetAsync<UnityEngine.GameObject>("RoR2/Base/Dagger/DaggerProjectile.prefab").WaitForCompletion());
    c.Text(() => "Killing an enemy releases " + c.V("Daggers", "", "cIsUtility") + " homing daggers that deal " +
        c.V("Damage (%)", "%", "cIsDamage") + " damage each.", () => "Kills release homing daggers.");
}}}
