/*
 * Configures Molten Perforator. It binds its values and ties native constants in
 * GlobalEventManager.ProcessHitEnemy to them. It also registers the FireMeatBall projectile with
 * the same config and builds the item text from the bound entries.
 */
using HarmonyLib;
using HG;
using Mono.Cecil;
using RoR2;
using System;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class MoltenPerforator
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Molten Perforator", "FireballsOnHit", true);
            c.Pair("Trigger Chance (%)", 10, 0, "Chance on hit, scaled by incoming proc coefficient. Vanilla: 10%.");
            c.Pair("Damage (%)", 300, 300, "TOTAL damage per fireball. Vanilla: 300% +300% per stack.");
            c.Pair("Fireballs", 3, 0, "Fireballs per activation. Vanilla: 3.");
            c.Pair("Proc Coefficient", 0, 0, "Outgoing proc coefficient. Vanilla: 1.");
            BossItemSupport.Molten();
            // The 3 and 10 targeted in the on-hit handler match the vanilla 300% damage and 10%
            // chance given in the descriptions.
            c.NativeCount("RoR2.GlobalEventManager", "ProcessHitEnemy", 3, "Damage (%)", 100);
            // The replacement chance is computed when needed, from the item count of
            // UncommonNative.Body.
            c.Literal("RoR2.GlobalEventManager", "ProcessHitEnemy", 10, () => c.Total("Trigger Chance (%)", c.Count(UncommonNative.Body)), "FireballsOnHit", 0, 130);
            UncommonProjectiles.Register(c, "Prefabs/Projectiles/FireMeatBall");
            c.Text(() => c.V("Trigger Chance (%)", "%", "cIsDamage") + " chance on hit to launch " + c.V("Fireballs", "", "cIsUtility") + " magma balls, each dealing " + c.V("Damage (%)", "%", "cIsDamage") + " TOTAL damage.", () => "Chance on hit to launch magma balls.");
        }
    }
}
