/*
 * Scales the item count the game reads for the random-equipment trigger item, but only while an
 * equipment activation is running. InstallExecutionHook wraps every two-parameter
 * EquipmentSlot.OnEquipmentExecuted in Begin and End, which set and restore a thread-static flag.
 * The postfix on Inventory.GetItemCountEffective rewrites the count only while that flag is set.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Legendary {
/// <summary>Bottled Chaos defaults as a configurable equipment-triggered random equipment proc.</summary>
internal static class BottledChaos {
static LegendaryConfig config;
/// <summary>
/// Begin saves this flag and End restores it rather than clearing it, so a nested activation leaves
/// the outer activation's state intact.
/// </summary>
[ThreadStatic] static bool executing;

internal static void Init() => LegendaryConfigSupport.Register("RandomEquipmentTrigger", Configure);

static void Configure(LegendaryConfig c) {
    config = c;
    c.Pair("Random Equipment Activations", 1f, 1f, "Random equipment effects triggered on equipment use.", 1f);
    c.Describe(() => "Trigger " + c.Values.V("Random Equipment Activations", "", "cIsUtility") +
        " random equipment effect(s) when activating an equipment.");
    if (c.Values.Enabled.Value) {
        InstallExecutionHook();
        UncommonItemSupport.Harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.GetItemCountEffective), new[] {typeof(ItemDef)}),
            postfix: new HarmonyMethod(typeof(BottledChaos), nameof(Count)));
    }
}
/// <summary>
/// A count of zero or less is left unchanged, so bodies without the item never gain it. For
/// example, a configured total of 3.4 rounds to 3.
/// </summary>
static void Count(ItemDef itemDef, ref int __result) {
    if (__result <= 0 || itemDef != DLC1Content.Items.RandomEquipmentTrigger ||
            !config.Values.Active || !executing) return;
    __result = Mathf.Max(0, Mathf.RoundToInt(config.Values.Total("Random Equipment Activations", __result)));
}
// Keep the proc scoped to equipment execution.
static void Begin(out bool __state) { __state = executing; executing = true; }
/// <summary>
/// As a finalizer, this restores the flag even if the activation throws; returning the exception
/// rethrows it unchanged.
/// </summary>
static Exception End(bool __state, Exception __exception) { executing = __state; return __exception; }
internal static void InstallExecutionHook() {
    foreach (MethodInfo candidate in typeof(EquipmentSlot).GetMethods())
        if (candidate.Name == nameof(EquipmentSlot.OnEquipmentExecuted) && candidate.GetParameters().Length == 2)
            UncommonItemSupport.Harmony.Patch(candidate,
                prefix: new HarmonyMethod(typeof(BottledChaos), nameof(Begin)),
                finalizer: new HarmonyMethod(typeof(BottledChaos), nameof(End)));
}
}}
