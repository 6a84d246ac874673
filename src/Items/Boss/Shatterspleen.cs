/*
 * Configures Shatterspleen and rewrites three native constants in
 * GlobalEventManager.OnCharacterDeath: the explosion's base damage, its victim-health damage and
 * its radius. The crit and bleed entries are bound for BossItemSupport.Spleen, and the item text
 * shows the bound values.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Linq;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class Shatterspleen
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Shatterspleen", "BleedOnHitAndExplode", true);
            c.Pair("Critical Chance (%)", 5, 0, "Critical strike chance. Vanilla: 5%.");
            c.Pair("Explosion Damage (%)", 400, 400, "Base damage on killing a bleeding enemy. Vanilla: 400% +400% per stack.");
            c.Pair("Victim Health Damage (%)", 15, 15, "Explosion damage based on victim maximum health. Vanilla: 15% +15% per stack.");
            c.Pair("Explosion Radius", 16, 0, "Explosion radius in metres. Vanilla: 16.");
            c.Pair("Proc Coefficient", 0, 0, "Explosion proc coefficient. Vanilla: 1.");
            c.Pair("Bleed Damage Per Second (%)", 80, 0, "Bleed damage per second. Vanilla: 80%.");
            c.Pair("Bleed Duration", 3, 0, "Bleed duration before incoming proc scaling. Vanilla: 3 seconds.");
            c.Pair("Bleed Chance On Critical Hit (%)", 100, 0, "Chance for a critical hit to apply bleed. Vanilla: 100%.");
            // The total becomes a fraction divided by the stack count, with a floor of 1 so zero
            // stacks avoid division by zero. For example, a total of 800% at 2 stacks writes 4
            // into the constant.
            c.Literal("RoR2.GlobalEventManager", "OnCharacterDeath", 4, () => c.Total("Explosion Damage (%)", c.Count(UncommonNative.Body)) / (100 * Math.Max(1, c.Count(UncommonNative.Body))), "BleedOnHitAndExplode", 0, 120);
            // The victim-health fraction replacing 0.15 gets the same per-stack division.
            c.Literal("RoR2.GlobalEventManager", "OnCharacterDeath", .15f, () => c.Total("Victim Health Damage (%)", c.Count(UncommonNative.Body)) / (100 * Math.Max(1, c.Count(UncommonNative.Body))), "BleedOnHitAndExplode", 0, 120);
            // The radius is written as the total directly, with no division by stacks.
            c.Literal("RoR2.GlobalEventManager", "OnCharacterDeath", 16, () => c.Total("Explosion Radius", c.Count(UncommonNative.Body)), "BleedOnHitAndExplode", 0, 180);
            BossItemSupport.Spleen();
            c.Text(() => "Gain " + c.V("Critical Chance (%)", "%", "cIsDamage") + " critical strike chance. Critical strikes <style=cIsDamage>bleed</style> enemies for " + c.V("Bleed Damage Per Second (%)", "%", "cIsDamage") + " damage per second for " + c.V("Bleed Duration", "s", "cIsUtility") + ". Bleeding enemies explode on death for " + c.V("Explosion Damage (%)", "%", "cIsDamage") + " damage plus " + c.V("Victim Health Damage (%)", "%", "cIsDamage") + " of their maximum health.", () => "Critical strikes bleed enemies. Bleeding enemies explode on death.");
        }
    }
}
