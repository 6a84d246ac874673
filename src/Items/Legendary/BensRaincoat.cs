/*
 * Replaces the game's handling of the debuff-immunity item with a charge pool kept per body. Init
 * declares the settings and, when the item is enabled, adds Tick to the shared per-body tick,
 * patches the item behavior's TryApplyOverride with Block and its FixedUpdate with NativeTick, and
 * loads the block effect after the game loads. Get keeps each body's Protection in step with its
 * stack count. Tick refills charges once the recharge time has passed and writes the ready count
 * onto the ready buff. Block spends a charge, grants barrier and starts the recharge. All times
 * are compared against Time.fixedTime.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using System;
using Tweaks.Items.Uncommon;

namespace Tweaks.Items.Legendary {
/// <summary>Ben's Raincoat defaults with configurable charges, barrier, recharge, chance and debuff grace.</summary>
internal static class BensRaincoat {
/// <summary>
/// A weak table, so a body's entry lives only as long as the body; Get creates entries on first
/// use.
/// </summary>
static readonly ConditionalWeakTable<CharacterBody, Protection> states = new();
static UncommonConfig c;
static GameObject effect;

/// <summary>
/// Capacity is the charge total from the last Get. Recharge is the fixedTime at which all charges
/// refill, with 0 meaning no refill is pending. Grace is the fixedTime until which debuffs are
/// blocked for free. Ready starts at -1 so the first Get fills it to capacity.
/// </summary>
sealed class Protection {
    internal int Capacity;
    internal float Recharge, Grace;
    internal int Ready = -1;
}

internal static void Init() {
    c = RareItemSupport.Config("Ben's Raincoat", "ImmuneToDebuff");
    c.Pair("Debuff Preventions", 2f, 1f, "Available debuff blocks. Vanilla: 1 per stack.");
    c.Pair("Barrier Gained (%)", 15f, 0f, "Barrier gained per block, as a percentage of maximum combined health. Vanilla: 10%.");
    c.Pair("Cooldown", 5f, 0f, "Seconds to refill all blocks. Vanilla: 5.");
    c.Pair("Debuff Grace Period", .25f, 0f, "Seconds of debuff immunity after a block; grants no additional barrier. Vanilla: one physics tick.");
    c.B("Cooldown Starts Instantly", true, "Start recharging on every block, resetting the timer when another charge is spent. Remaining charges remain usable. When false, recharge starts after the last block. Vanilla: false.");
    c.Pair("Trigger Chance (%)", 100f, 0f, "Chance for a charge to prevent a debuff. Vanilla: 100%.");
    if (c.Enabled.Value) {
        UncommonItemSupport.Ensure();
        UncommonItemSupport.Tick += Tick;
        UncommonItemSupport.Patch(typeof(ImmuneToDebuffBehavior), "TryApplyOverride", typeof(BensRaincoat), nameof(Block));
        UncommonItemSupport.Patch(typeof(ImmuneToDebuffBehavior), "FixedUpdate", typeof(BensRaincoat), nameof(NativeTick));
        RoR2Application.onLoad += () => effect = Addressables.LoadAssetAsync<GameObject>(
            "RoR2/DLC1/ImmuneToDebuff/ImmuneToDebuffEffect.prefab").WaitForCompletion();
    }
    c.Text(() => "Prevent " + c.V("Debuff Preventions", "", "cIsUtility") + " debuffs, gaining " +
            c.V("Barrier Gained (%)", "%", "cIsHealing") + " of maximum health as barrier. Recharge all blocks after " +
            c.V("Cooldown", "s", "cIsUtility") + ". Blocking a debuff grants " + c.V("Debuff Grace Period", "s", "cIsUtility") + " of debuff immunity.",
        () => "Prevent debuffs and gain barrier. Recharges over time.");
}

/// <summary>
/// As a prefix, this returns false to skip the game's own FixedUpdate while the config is active,
/// so the native timer cannot overwrite the charge buff.
/// </summary>
static bool NativeTick(ImmuneToDebuffBehavior __instance)
    => !c.Active;

/// <summary>
/// A rise in capacity adds the gain to Ready, and a drop clamps Ready down. For example, with Ready
/// 1 of 2 and a new capacity of 4, Ready becomes 1 + 2 = 3.
/// </summary>
static Protection Get(CharacterBody b, int n) {
    Protection p = states.GetOrCreateValue(b);
    int capacity = Mathf.Max(0, Mathf.RoundToInt(c.Total("Debuff Preventions", n)));
    if (p.Ready < 0) p.Ready = capacity;
    else p.Ready = Mathf.Clamp(p.Ready + Mathf.Max(0, capacity - p.Capacity), 0, capacity);
    p.Capacity = capacity;
    return p;
}
static void Tick(CharacterBody b) {
    int n = c.Count(b); if (n == 0) return;
    Protection p = Get(b, n);
    // The refill restores every charge at once, not one at a time, and clears the cooldown buff so
    // the display matches.
    if (p.Recharge > 0f && Time.fixedTime >= p.Recharge) {
        p.Recharge = 0f; p.Ready = p.Capacity;
        b.ClearTimedBuffs(DLC1Content.Buffs.ImmuneToDebuffCooldown);
    }
    b.SetBuffCount(DLC1Content.Buffs.ImmuneToDebuffReady.buffIndex, p.Ready);
}
/// <summary>
/// When inactive, this prefix returns true so the original runs. Otherwise it always skips the
/// original and reports through __result whether the debuff was blocked.
/// </summary>
static bool Block(CharacterBody body, ref bool __result) {
    if (!c.Active) return true;
    __result = false;
    // Only the server decides blocks; anywhere else the debuff is reported as not blocked.
    if (!NetworkServer.active || !body || !body.healthComponent) return false;
    int n = c.Count(body); if (n == 0) return false;
    // Tick runs first so a recharge that has already elapsed refills the pool before the charge
    // check.
    Tick(body); Protection p = Get(body, n);
    // Inside the grace window the debuff is blocked without spending a charge or granting barrier.
    if (Time.fixedTime < p.Grace) { __result = true; return false; }
    if (p.Ready <= 0 || !UncommonItemSupport.Roll(c.Total("Trigger Chance (%)", n), body)) return false;
    p.Ready--; p.Grace = Time.fixedTime + c.Total("Debuff Grace Period", n);
    // Barrier is a percentage of full combined health; 15% of 1000 gives 150.
    body.healthComponent.AddBarrier(body.healthComponent.fullCombinedHealth * c.Total("Barrier Gained (%)", n) / 100f);
    // With instant cooldown, every block restarts the timer; otherwise only emptying the pool
    // starts it. The .001 floor keeps Recharge positive, so even a zero cooldown still counts as
    // pending.
    if (c.B("Cooldown Starts Instantly") || p.Ready == 0) {
        float duration = c.Total("Cooldown", n);
        p.Recharge = Time.fixedTime + Mathf.Max(.001f, duration);
        // Start fresh recharging before reporting the new remaining charges.
        body.ClearTimedBuffs(DLC1Content.Buffs.ImmuneToDebuffCooldown);
        body.AddTimedBuff(DLC1Content.Buffs.ImmuneToDebuffCooldown, Mathf.Max(.001f, duration));
    }
    body.SetBuffCount(DLC1Content.Buffs.ImmuneToDebuffReady.buffIndex, p.Ready);
    if (effect) EffectManager.SimpleImpactEffect(effect, body.corePosition, Vector3.up, true);
    __result = true; return false;
}}}
