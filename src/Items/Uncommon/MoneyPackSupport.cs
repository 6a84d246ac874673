/*
 * For money packs whose root object's name starts with BonusMoneyPack, sets the base gold reward
 * at Start to the configured Gold value, rounded to the nearest integer, while the config is
 * active.
 */
using HarmonyLib;
using RoR2;
using System;
using UnityEngine;

namespace Tweaks.Items.Uncommon;

internal static class MoneyPackSupport
{
    static UncommonConfig c;
    internal static void Register(UncommonConfig config) { c = config; if (c.Enabled.Value) UncommonItemSupport.Patch(typeof(MoneyPickup), "Start", typeof(MoneyPackSupport), nameof(Start)); }
    static void Start(MoneyPickup __instance) { if (c.Active && __instance.transform.root.name.StartsWith("BonusMoneyPack", StringComparison.Ordinal)) __instance.baseGoldReward = Mathf.RoundToInt(c.F("Gold")); }
}
