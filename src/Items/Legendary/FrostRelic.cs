/*
 * Declares the icicle aura's settings: damage per tick and per icicle, proc coefficient, tick
 * interval, icicle lifetime, radius, trigger chance, and how many icicles a kill adds.
 * RareItemSupport.Icicles applies the filled config to the item. The description text is built
 * from the current values each time it is requested.
 */
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary {
/// <summary>Frost Relic defaults with configurable per-icicle aura damage, radius and cap.</summary>
internal static class FrostRelic {
static Tweaks.Items.Uncommon.UncommonConfig c;
internal static void Init() {
    c = RareItemSupport.Config("Frost Relic", "Icicle");
    c.Pair("Damage Per Icicle (%)", 100, 0, "Damage per tick contributed by each icicle. Vanilla: 100%, no item damage scaling.");
    c.Pair("Damage (%)", 200, 200, "Base aura damage per tick before icicles. Vanilla: 200%.");
    c.Pair("Proc Coefficient", 0, 0, "Proc coefficient per tick. Vanilla: 0.2.");
    c.Pair("Damage Interval", .25f, 0, "Seconds between damage ticks. Vanilla: 0.25.");
    c.Pair("Icicle Duration", 5f, 0, "Icicle lifetime in seconds. Vanilla: 5.");
    c.Pair("Base Radius", 10, 0, "Base radius in metres. Vanilla: 10.");
    c.Pair("Radius Per Icicle", 2, 0, "Extra radius per icicle in metres. Vanilla: 2.");
    c.Pair("Trigger Chance (%)", 100f, 0f, "Chance for a kill to add icicles. Vanilla: 100%.");
    c.Pair("Icicles Per Kill", 1, 0, "Icicles added by each kill. Vanilla: 1.");
    c.Pair("Initial Icicles", 2, 0, "Icicles granted on the first kill. Vanilla: 2.");
    // Per its help text, the cap is 6 plus 3 for each extra stack.
    c.Pair("Maximum Icicles", 6, 3, "Maximum icicles. Vanilla: 6 +3 per stack.");
    // Every setting above is declared before this call, which receives the whole config.
    RareItemSupport.Icicles(c);
    c.Text(() => "Killing an enemy surrounds you with an <style=cIsDamage>ice storm</style>, dealing " +
        c.V("Damage (%)", "%", "cIsDamage") + " damage plus " + c.V("Damage Per Icicle (%)", "%", "cIsDamage") +
        " per icicle every " + c.V("Damage Interval", "s", "cIsUtility") + ". Icicles last " + c.V("Icicle Duration", "s", "cIsUtility") + ".",
        () => "Kills surround you with a damaging ice storm.");
}}}
