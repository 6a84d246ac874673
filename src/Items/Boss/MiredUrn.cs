/*
 * Binds the Mired Urn's tunable values under its item key, sets up the behaviour through
 * BossItemSupport.Urn, and builds the item description from the same entries so the displayed
 * numbers follow the configuration.
 */
using HarmonyLib;
using RoR2;
using System.Linq;
using System.Reflection.Emit;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Boss
{
    internal static class MiredUrn
    {
        internal static UncommonConfig c;

        internal static void Init()
        {
            c = BossItemSupport.Config("Mired Urn", "SiphonOnLowHealth", true);
            c.Pair("Maximum Targets", 3, 1, "Enemies siphoned at once. Vanilla: 1 +1 per stack.");
            c.Pair("Damage Per Tick (%)", 25, 10, "Damage per tick per target. Vanilla: 25%, no item damage scaling.");
            c.Pair("Damage Interval", .25f, 0, "Seconds between damage ticks. Vanilla: 0.25.");
            c.Pair("Radius", 13, 0, "Siphon range in metres. Vanilla: 13.");
            c.Pair("Proc Coefficient", 0, 0, "Outgoing proc coefficient. Vanilla: 0.");
            c.Pair("Healing From Damage (%)", 100, 0, "Healing as a percentage of actual damage dealt. Vanilla: 100%.");
            // This is called after every Pair is bound, so all six entries exist before the shared
            // Urn support is set up.
            BossItemSupport.Urn();
            // Both texts are lambdas, a full description and a short one, so they are evaluated
            // whenever c.Text runs them rather than fixed here.
            c.Text(() => "While in combat, siphon up to " + c.V("Maximum Targets", "", "cIsUtility") + " nearby enemies within " + c.V("Radius", "m", "cIsUtility") + ", dealing " + c.V("Damage Per Tick (%)", "%", "cIsDamage") + " damage every " + c.V("Damage Interval", "s", "cIsUtility") + ". Heal for " + c.V("Healing From Damage (%)", "%", "cIsHealing") + " of damage dealt.", () => "Siphon health from nearby enemies while in combat.");
        }
    }
}
