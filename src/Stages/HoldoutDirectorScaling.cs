/*
 * Scales a CombatDirector's credit income by a multiplier while a scaling component is attached to
 * its object. Begin finds or adds the component, stores a callback that FixedUpdate polls on the
 * server, and applies it at once. End, OnDisable and OnDestroy bring it back to 1. Apply
 * multiplies only by the ratio between the new and the previously applied value, so successive
 * changes compose, and returning to 1 undoes them. The director's private money waves are reached
 * by reflection; if those fields are missing, Begin logs a warning and changes nothing.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Tweaks.Stages;

internal sealed class HoldoutDirectorScaling : MonoBehaviour
{
    static readonly FieldInfo moneyWaves = AccessTools.Field(typeof(CombatDirector), "moneyWaves");
    static readonly Type waveType = typeof(CombatDirector).GetNestedType("DirectorMoneyWave", BindingFlags.NonPublic | BindingFlags.Public);
    static readonly FieldInfo waveMultiplier = waveType == null ? null : AccessTools.Field(waveType, "multiplier");
    static readonly FieldInfo accumulatedAward = waveType == null ? null : AccessTools.Field(waveType, "accumulatedAward");

    CombatDirector director;
    Func<float> desiredMultiplier;
    float appliedMultiplier = 1f;

    /// <summary>
    /// Encounters up to required - 1 count once and later ones count extraMultiplier times (at
    /// least 1). Example: 3 previous, required 2, 10%, extra 2 gives pre 1, post 2, so 1 + 0.1 × (1
    /// + 2 × 2) = 1.5. Negative encounter counts yield 1.
    /// </summary>
    internal static float Multiplier(int previousEncounters, int required, float increasePercent, float extraMultiplier)
    {
        int preRequired = Math.Min(Math.Max(0, previousEncounters), Math.Max(0, required - 1));
        int postRequired = Math.Max(0, previousEncounters - preRequired);
        return 1f + Math.Max(0f, increasePercent) / 100f * (preRequired + postRequired * Math.Max(1f, extraMultiplier));
    }

    internal static void Begin(CombatDirector director, Func<float> multiplier)
    {
        if (!NetworkServer.active || !director) return;
        if (moneyWaves == null || waveMultiplier == null || accumulatedAward == null)
        {
            RaldaLio.Log.Warning("Holdout credit scaling: native credit-generation fields were not found; leaving the director unchanged.");
            return;
        }

        // Reuses a component already bound to this director, so repeated Begin calls never stack
        // multipliers.
        HoldoutDirectorScaling scaling = director.GetComponents<HoldoutDirectorScaling>()
            .FirstOrDefault(s => s.director == director);
        if (!scaling) scaling = director.gameObject.AddComponent<HoldoutDirectorScaling>();
        scaling.director = director;
        scaling.desiredMultiplier = multiplier;
        scaling.Apply(multiplier());
    }

    internal static void End(CombatDirector director)
    {
        if (!director) return;
        HoldoutDirectorScaling scaling = director.GetComponents<HoldoutDirectorScaling>()
            .FirstOrDefault(s => s.director == director);
        if (!scaling) return;
        scaling.desiredMultiplier = null;
        scaling.Apply(1f);
    }

    void FixedUpdate()
    {
        if (NetworkServer.active && director && desiredMultiplier != null) Apply(desiredMultiplier());
    }

    void Apply(float value)
    {
        if (!NetworkServer.active || !director) return;
        // Targets are clamped to at least 1, so appliedMultiplier stays at least 1 and the
        // division below never divides by zero.
        float target = Mathf.Max(1f, value);
        if (Mathf.Approximately(target, appliedMultiplier)) return;
        if (moneyWaves.GetValue(director) is not Array waves) return;

        // Example: going from 1.5 to 1 gives delta ≈ 0.667, which rescales current credit, the
        // credit multiplier and each wave's multiplier and accumulated award.
        float delta = target / appliedMultiplier;
        director.monsterCredit *= delta;
        director.creditMultiplier *= delta;
        foreach (object wave in waves)
        {
            if (wave == null) continue;
            waveMultiplier.SetValue(wave, (float)waveMultiplier.GetValue(wave) * delta);
            accumulatedAward.SetValue(wave, (float)accumulatedAward.GetValue(wave) * delta);
        }
        appliedMultiplier = target;
    }

    void OnDisable()
    {
        desiredMultiplier = null;
        Apply(1f);
    }

    void OnDestroy() => Apply(1f);
}
