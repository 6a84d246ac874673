/*
 * Lets the consumed extra-life item produce legendary scrap. When the startup switch is on, it
 * registers a scrap permission and the Tier3 scrap tier with the common item support, keyed by the
 * item's name. The enabled value is read once at startup, so changing it takes effect only after a
 * restart.
 */
using BepInEx.Configuration;
using Config;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Uncommon;
using UnityEngine;
using static RaldaLio.ReflectionTools;
using Tweaks.Items.Common;

namespace Tweaks.Items.Legendary {
/// <summary>Configures the consumed Dio's Best Friend item.</summary>
internal static class DiosBestFriendConsumed {
static ConfigEntry<bool> enabled;
static ConfigEntry<bool> scrap;

internal static void Init() {
    enabled = ConfigManager.BindStartupBool("Items - 03 Legendary - Dios Best Friend (Consumed)",
        "Enabled", true, "Enable consumed Dio's Best Friend changes. Restart to apply.");
    scrap = ConfigManager.BindBool("Items - 03 Legendary - Dios Best Friend (Consumed)",
        "Can Scrap", true, "Allow consumed Dio's Best Friend to produce Legendary Scrap. Does not add it to loot pools.");
    if (!enabled.Value) return;
    CommonItemSupport.Ensure();
    // The delegate re-reads both settings on each check, so the Can Scrap toggle works without a
    // restart.
    CommonItemSupport.ScrapAllowed[nameof(RoR2Content.Items.ExtraLifeConsumed)] = () => ConfigManager.Get(enabled) && ConfigManager.Get(scrap);
    CommonItemSupport.ScrapTiers[nameof(RoR2Content.Items.ExtraLifeConsumed)] = ItemTier.Tier3;
}
}}
