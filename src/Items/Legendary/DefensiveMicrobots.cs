/*
 * Configures the projectile-erasing defense state. Three of DefenseMatrixOn's static fields are
 * exposed through the config, each with the method that reads it. A postfix on the state's
 * GetItemStack swaps the stack it returns for the configured number of projectiles destroyed.
 */
using System.Reflection;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary {
/// <summary>Defensive Microbots defaults for range, recharge, fire rate and destroyed-shot count.</summary>
internal static class DefensiveMicrobots {
static LegendaryConfig config;
const string State = "EntityStates.CaptainDefenseMatrixItem.DefenseMatrixOn";
internal static void Init() => LegendaryConfigSupport.Register("CaptainDefenseMatrix", Configure);
static void Configure(LegendaryConfig c) {
    config = c;
    c.StaticField(State, "projectileEraserRadius", State + "|DeleteNearbyProjectile");
    c.StaticField(State, "baseRechargeFrequency", State + "|get_rechargeFrequency");
    c.StaticField(State, "minimumFireFrequency", State + "|get_fireFrequency");
    c.Pair("Projectiles Destroyed", 1, 1, "Maximum projectiles destroyed per activation.", 1f);
    if (c.Values.Enabled.Value) UncommonItemSupport.Harmony.Patch(
        Method(typeof(CharacterBody).Assembly.GetType(State), "GetItemStack"),
        postfix: new HarmonyMethod(typeof(DefensiveMicrobots), nameof(Count)));
}
/// <summary>
/// A stack of zero is left alone, so bodies without the item still destroy nothing; the total is
/// rounded and floored at 0.
/// </summary>
static void Count(ref int __result) {
    if (config.Values.Active && __result > 0)
        __result = Mathf.Max(0, Mathf.RoundToInt(config.Values.Total("Projectiles Destroyed", __result)));
}}}
