/*
 * Configures the ChainLightningVoid item's trigger chance, damage, strike count, strike proc
 * coefficient and strike interval. Init registers these values against
 * GlobalEventManager.ProcessHitEnemy, each scaled by the item count of UncommonNative.Source. When
 * the config is enabled at startup, Init also patches VoidLightningOrb.Begin with Begin so the
 * strike total follows the Strikes setting. The text lambdas build the description from the
 * current settings.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.UI;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ Polylute (ChainLightningVoid) ✿❮ इ
// Trigger chance, total damage, strike count, proc coefficient and strike interval ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class Polylute {
    private static UncommonConfig c;

    internal static void Init() {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Polylute", "ChainLightningVoid", true, "Void");
        c.Pair("Trigger Chance (%)", 25f, 0f,
            "Chance on hit, scaled by the triggering hit's proc coefficient. Vanilla: 25%.", 0f);
        c.Pair("Damage (%)", 60f, 0f,
            "Damage per strike relative to the triggering hit. Vanilla: 60%.", 0f);
        c.Pair("Strikes", 3f, 3f,
            "Lightning strikes per activation. Vanilla: 3 +3 per stack.", 0f);
        c.Pair("Proc Coefficient", 0.2f, 0f,
            "Proc coefficient of each strike. Vanilla: 0.2.", 0f);
        c.N("Strike Interval", 0.1f, "Seconds between lightning strikes. Vanilla: 0.1.", 0.01f, 100000f);
        // Paired with the native value 25 used in ProcessHitEnemy; the value comes from the
        // Trigger Chance total at the source's stack count.
        c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 25f, () => c.
            Total("Trigger Chance (%)", c.Count(UncommonNative.Source)), "ChainLightningVoid", 0, 80);
        // Damage is configured as a percentage, but the native value is a fraction, so the total
        // is divided by 100: 60 becomes 0.6.
        c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", .6f, () => c
                .Total("Damage (%)", c.Count(UncommonNative.Source)) / 100f,
            "ChainLightningVoid", 0, 100);
        c.Assign("RoR2.GlobalEventManager", "ProcessHitEnemy", "procCoefficient", () => c
                .Total("Proc Coefficient", c.Count(UncommonNative.Source)),
            "ChainLightningVoid");
        c.Assign("RoR2.GlobalEventManager", "ProcessHitEnemy", "secondsPerStrike",
            () => c.F("Strike Interval"), "ChainLightningVoid");
        // The patch is applied only if the item is enabled at the moment Init runs.
        if (c.Enabled.Value) {
            UncommonItemSupport.Patch(typeof(VoidLightningOrb), nameof(VoidLightningOrb.Begin), typeof(Polylute),
                nameof(Begin), null);
        }

        c.Text(
            () => c.V("Trigger Chance (%)", "%", "cIsUtility") + " chance to fire <style=cIsDamage>lightning</style> for " +
                  c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage, striking the target " +
                  c.V("Strikes", "", "cIsUtility") +
                  " times. <style=cIsVoid>Corrupts all Ukuleles</style>.",
            () => "Chance to repeatedly strike an enemy with lightning. <style=cIsVoid>Corrupts all Ukuleles</style>.");
    }

    private static void Begin(VoidLightningOrb __instance) {
        // An orb with no attacker yields a null body, which is passed on to the count lookup.
        int count = c.Count(__instance.attacker ? __instance.attacker.GetComponent<CharacterBody>() : null);
        // Only orbs that carry the ChainLightning proc in their chain mask and whose attacker
        // holds the item are changed. Mathf.RoundToInt does the rounding, and Mathf.Max keeps at
        // least one strike, so a total of 0.4 still gives 1.
        if (count > 0 && __instance.procChainMask.HasProc(ProcType.ChainLightning)) {
            __instance.totalStrikes = Mathf.Max(1, Mathf.RoundToInt(c.Total("Strikes", count)));
        }
    }
}
