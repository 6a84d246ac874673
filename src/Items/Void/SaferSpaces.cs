/*
 * Makes the BearVoid recharge time and per-stack reduction configurable through VoidConfigSupport.
 * Configure reads both settings lazily and falls back to the native 15 seconds and 0.9 multiplier
 * when the config is inactive. It attaches them to the BearVoidReady literals in
 * HealthComponent.TakeDamageProcess and reports the resulting cooldown to
 * LookingGlassStatRegistry.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RaldaLio;
using Tweaks.Items.Uncommon;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Void;

// इ❯✿ Safer Spaces (BearVoid) ✿❮ इ
// Bear interception; recharge scales with the native per-stack cooldown reduction ∘₊✧──◦ ୨୧ ◦──✧₊∘
internal static class SaferSpaces {
    private const string
        Health = "RoR2.HealthComponent",
        RechargeTimeKey = "Recharge Time",
        RechargeReductionKey = "Recharge Reduction Per Stack (%)";

    private const float NativeRechargeTime = 15f;
    private const float NativeRechargeMultiplier = .9f;

    internal static void Init() => VoidConfigSupport.Register("BearVoid", Configure);

    private static void Configure(VoidConfig c) {
        var values = c.Values;

        float RechargeTime() => values.Active ? values.F(RechargeTimeKey) : NativeRechargeTime;

        // Turns a percentage reduction into a per-stack multiplier clamped to 0..1: 10 gives 0.9,
        // and 150 gives 0 rather than a negative value.
        float RechargeMultiplier() => values.Active
            ? Mathf.Clamp01(1f - values.F(RechargeReductionKey) / 100f)
            : NativeRechargeMultiplier;

        c.Number(RechargeTimeKey, NativeRechargeTime,
            "Base recharge time before the native per-stack reduction.", 1f);
        c.Number(RechargeReductionKey, 10f,
            "Multiplicative recharge reduction per stack.", 1f);
        // Both registrations are made twice, once with 0 and once with 1 as the index argument.
        for (int pass = 0; pass < 2; pass++) {
            values.Literal(Health, "TakeDamageProcess", NativeRechargeTime,
                RechargeTime, "BearVoidReady", pass, 140);
            values.Literal(Health, "TakeDamageProcess", NativeRechargeMultiplier,
                RechargeMultiplier, "BearVoidReady", pass, 140);
        }

        c.Assets(new[] { "RoR2.BearVoidBehavior" });
        // The total cooldown is the recharge time times the multiplier raised to the stack count,
        // with the count taken as at least one: 15 s with 0.9 and 2 stacks gives 12.15 s.
        LookingGlassStatRegistry.RegisterItem(
            () => DLC1Content.Items.BearVoid ? DLC1Content.Items.BearVoid.itemIndex : ItemIndex.None,
            (master, stacks, text) => LookingGlassStatRegistry.AddValue(text, "Total Cooldown",
                RechargeTime() * Mathf.Pow(RechargeMultiplier(), Mathf.Max(1, stacks)),
                "s", "#91C8DD", ""), null);
    }
}
