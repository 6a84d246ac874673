/*
 * Replaces the game's one-shot protection eligibility test and damage cap with configurable rules,
 * and adds an immunity window and a cooldown after protection fires. Init binds the settings and
 * patches HealthComponent.TakeDamageProcess with a prefix, a postfix and a transpiler. The
 * transpiler swaps the native hasOneShotProtection read for Eligible and the native cap expression
 * for DamageBudget, then sets installed, which Init checks before adding further patches. When
 * vanilla TriggerOneShotProtection runs, AfterTrigger records per-component immunity and cooldown
 * end times in a weak table that Eligible and BeforeDamage read. AfterHealthBar uses Eligible and
 * the same counted current and maximum values to size the health bar marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Others
{
    internal static class OneShotProtection
    {
        private const string Section = "Other - One-Shot Protection";
        private static ConfigEntry<bool> enabled, curseCounts, includeShield, includeBarrier, allHits;
        private static ConfigEntry<float> threshold, immunity, cooldown;
        /// <summary>
        /// Reflected private timer that AfterTrigger overwrites; Init throws when it is null and
        /// the feature is enabled, before any patch is applied.
        /// </summary>
        private static readonly FieldInfo timerField = ReflectionTools.Field(typeof(HealthComponent), "ospTimer");
        /// <summary>
        /// Created only when the feature is enabled. It shows the cooldown on the HUD and also acts
        /// as an extra eligibility gate alongside the state table.
        /// </summary>
        private static BuffDef cooldownBuff;
        /// <summary>
        /// Set only when DamageIL reaches its end. Every hook checks it, so they all fall back to
        /// vanilla behaviour if the damage rewrite did not happen.
        /// </summary>
        private static bool installed;
        /// <summary>
        /// Keyed weakly by HealthComponent, so entries do not keep destroyed components alive. An
        /// entry is created on a component's first trigger.
        /// </summary>
        private static readonly ConditionalWeakTable<HealthComponent, ProtectionState> states = new ConditionalWeakTable<HealthComponent, ProtectionState>();
        /// <summary>
        /// Both values are Time.fixedTime seconds; the default of 0 leaves both windows inactive.
        /// </summary>
        private sealed class ProtectionState { internal float ImmuneUntil, CooldownUntil; }
        /// <summary>
        /// Snapshot taken before a player's hit on the server and logged only if that hit kills.
        /// </summary>
        private sealed class HitDiagnostic
        {
            internal float Health, Shield, Barrier, Maximum, Damage, CooldownRemaining;
            internal bool Eligible, NativeProtection, Bypass, TranscendenceDisabled, CooldownBuff;
        }

        internal static void Init()
        {
            // All settings are bound before the Enabled check so they exist in the config file
            // even when the feature is off.
            enabled = ConfigManager.BindStartupBool(Section, "Enabled", true, "Enable configurable one-shot protection. Restart to apply.");
            threshold = ConfigManager.Bind(Section, "Threshold (%)", 90f, new ConfigDescription("Current counted health must be above this percentage of counted maximum health. Vanilla: 90%.", new AcceptableValueRange<float>(0, 100)));
            curseCounts = ConfigManager.BindBool(Section, "HP Curse Counts", true, "Use maximum health before HP curse reductions. Enough curse therefore disables protection. Vanilla: True.");
            includeShield = ConfigManager.BindBool(Section, "Include Shield In One-Shot Protection", true, "Include current and maximum shield in the threshold calculation. When false, only health is required even if shield is depleted. Vanilla: True.");
            includeBarrier = ConfigManager.BindBool(Section, "Include Barrier In One-Shot Protection", false, "Include current barrier and its maximum capacity in the threshold calculation. When false, barrier cannot activate protection or raise its threshold.");
            immunity = ConfigManager.Bind(Section, "Immunity Time", 0.5f, new ConfigDescription("Seconds of protection after one-shot protection actually triggers. Vanilla: 0.1 seconds.", new AcceptableValueRange<float>(0, 60)));
            allHits = ConfigManager.BindBool(Section, "Immunity From All Hits", true, "Reject all damage hits during the triggered immunity window, including delayed damage that bypasses the vanilla OSP timer. Being above the threshold alone does not grant immunity.");
            cooldown = ConfigManager.Bind(Section, "One-Shot Protection Cooldown", 5f, new ConfigDescription("Seconds after triggering before protection can activate again. Starts at the trigger, including the immunity window. Healing does not reset it. Vanilla: 0.", new AcceptableValueRange<float>(0, 600)));
            // When disabled nothing is patched, so vanilla one-shot protection stays untouched
            // until restart.
            if (!enabled.Value) return;
            if (timerField == null) throw new MissingFieldException(typeof(HealthComponent).FullName, "ospTimer");
            cooldownBuff = ScriptableObject.CreateInstance<BuffDef>();
            cooldownBuff.name = "MELREVEX_ONE_SHOT_PROTECTION_COOLDOWN";
            cooldownBuff.canStack = false;
            cooldownBuff.isDebuff = false;
            cooldownBuff.isCooldown = true;
            cooldownBuff.buffColor = new Color(0.6f, 0.6f, 0.6f);
            ContentAddition.AddBuffDef(cooldownBuff);
            // Vanilla timed-buff presentation needs this HUD sprite after setup. Add no visual if unavailable.
            RoR2Application.onLoad += () => { if (RoR2Content.Buffs.SmallArmorBoost) cooldownBuff.iconSprite = RoR2Content.Buffs.SmallArmorBoost.iconSprite; };

            // Harmony runs the transpiler while applying this patch, so installed already reflects
            // whether DamageIL completed when the next line checks it.
            Harmony harmony = new Harmony("quameTia.sybeVia.OneShotProtection");
            harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess"),
                prefix: new HarmonyMethod(typeof(OneShotProtection), nameof(BeforeDamage)), postfix: new HarmonyMethod(typeof(OneShotProtection), nameof(AfterDamage)), transpiler: new HarmonyMethod(typeof(OneShotProtection), nameof(DamageIL)));
            if (!installed) throw new InvalidOperationException("One-shot protection damage hook was not installed.");
            harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "TriggerOneShotProtection"), postfix: new HarmonyMethod(typeof(OneShotProtection), nameof(AfterTrigger)));

            harmony.Patch(ReflectionTools.Method(typeof(HealthComponent), "GetHealthBarValues"), postfix: new HarmonyMethod(typeof(OneShotProtection), nameof(AfterHealthBar)));
            Log.Info("One-shot protection: threshold, damage cap, immunity and cooldown hooks installed.");
        }

        /// <summary>
        /// Negative parts count as zero, and a curse below 1 counts as 1. Example: health 100,
        /// shield 50, barrier 0, curse 2, with curse and shield counted: (100 + 50) * 2 = 300.
        /// </summary>
        internal static float CountedMaximum(float health, float shield, float barrier, float curse, bool countCurse, bool countShield, bool countBarrier)
        {
            float maximum = Math.Max(0f, health) + (countShield ? Math.Max(0f, shield) : 0f) + (countBarrier ? Math.Max(0f, barrier) : 0f);
            return maximum * (countCurse ? Math.Max(1f, curse) : 1f);
        }
        /// <summary>
        /// The percent is clamped to 0–100 and the comparison is strict. Example: maximum 300 at
        /// 90% gives 270, so a current of 271 passes and 270 fails; a maximum of 0 never passes.
        /// </summary>
        internal static bool AboveThreshold(float current, float maximum, float percent) => maximum > 0f && current > maximum * Math.Min(100f, Math.Max(0f, percent)) / 100f;
        /// <summary>
        /// Unlike CountedMaximum, the parts are not clamped at zero.
        /// </summary>
        internal static float CountedCurrent(float health, float shield, float barrier, bool countShield, bool countBarrier) => health + (countShield ? shield : 0f) + (countBarrier ? barrier : 0f);
        /// <summary>
        /// until is exclusive; an unset 0 is never active because fixedTime is not negative.
        /// </summary>
        internal static bool WindowActive(float now, float until) => now < until;
        /// <summary>
        /// Damage allowed through is the threshold share of the counted maximum plus the uncounted
        /// shield and barrier. It is capped so that at least 1 point of the total pool survives,
        /// and floored at 0. Example: maximum 200, 90%, total 200, excluded 0: min(199, 180) = 180,
        /// leaving 20.
        /// </summary>
        internal static float DamageAllowance(float maximum, float percent, float total, float excluded) => Math.Max(0f, Math.Min(total - 1f, maximum * percent / 100f + excluded));
        private static float Current(HealthComponent h) => CountedCurrent(h.health, h.shield, h.barrier, ConfigManager.Get<bool>(includeShield), ConfigManager.Get<bool>(includeBarrier));
        /// <summary>
        /// The curse multiplies full health. Shield is multiplied only when ShieldMechanics reports
        /// it as curse-reduced, and barrier only when BarrierMechanics does not use the pre-curse
        /// maximum. Example: fullHealth 100, curse 2, fullShield 50 curse-reduced: 200 + 100 = 300.
        /// </summary>
        private static float Maximum(HealthComponent h)
        {
            float curse = ConfigManager.Get<bool>(curseCounts) ? Math.Max(1f, h.body.cursePenalty) : 1f;
            float maximum = h.fullHealth * curse;
            if (ConfigManager.Get<bool>(includeShield)) maximum += h.fullShield * (ShieldMechanics.ShieldIsCurseReduced ? curse : 1f);
            if (ConfigManager.Get<bool>(includeBarrier)) maximum += h.fullBarrier * (BarrierMechanics.UsesPreCurseMaximum ? 1f : curse);
            return maximum;
        }
        /// <summary>
        /// Called from the rewritten IL with the CharacterBody already on the stack, so its
        /// signature must stay one CharacterBody in and bool out. Transcendence is checked first
        /// and always wins. When the native flag is off or the hooks are inactive, the native flag
        /// is returned unchanged. After that, the cooldown buff, the cooldown time and the
        /// threshold must all allow protection.
        /// </summary>
        internal static bool Eligible(CharacterBody body)
        {
            if (!body || ShieldMechanics.DisablesOneShotProtection(body)) return false;
            if (!body.hasOneShotProtection || !installed || !ConfigManager.Get<bool>(enabled)) return body.hasOneShotProtection;
            HealthComponent h = body.healthComponent;
            if (!h || !h.alive || body.HasBuff(cooldownBuff)) return false;
            if (states.TryGetValue(h, out ProtectionState state) && WindowActive(Time.fixedTime, state.CooldownUntil)) return false;
            return AboveThreshold(Current(h), Maximum(h), ConfigManager.Get<float>(threshold));
        }
        /// <summary>
        /// Called from the rewritten IL in place of the native cap expression; its result goes into
        /// the same local the native expression stored to. When the feature is disabled it returns
        /// the native formula.
        /// </summary>
        private static float DamageBudget(HealthComponent health)
        {
            if (!ConfigManager.Get<bool>(enabled)) return (health.fullCombinedHealth + health.barrier) * (1f - health.body.oneShotProtectionFraction);
            // Shield and barrier left out of the threshold are added to the allowance, so they can
            // be fully consumed on top of the counted share.
            float excluded = (ConfigManager.Get<bool>(includeShield) ? 0f : health.shield) + (ConfigManager.Get<bool>(includeBarrier) ? 0f : health.barrier);
            float total = health.health + health.shield + health.barrier;
            return DamageAllowance(Maximum(health), ConfigManager.Get<float>(threshold), total, excluded);
        }
        /// <summary>
        /// Returning false skips the original damage processing. The diagnostic is built only for
        /// living player bodies on the server.
        /// </summary>
        private static bool BeforeDamage(HealthComponent __instance, DamageInfo damageInfo, out HitDiagnostic __state)
        {
            __state = null;
            if (NetworkServer.active && __instance && __instance.alive && __instance.body && __instance.body.isPlayerControlled)
            {
                CharacterBody body = __instance.body;
                float now = Time.fixedTime;
                __state = new HitDiagnostic
                {
                    Health = __instance.health,
                    Shield = __instance.shield,
                    Barrier = __instance.barrier,
                    Maximum = Maximum(__instance),
                    Damage = damageInfo.damage,
                    Eligible = Eligible(body),
                    NativeProtection = body.hasOneShotProtection,
                    Bypass = (DamageType)(damageInfo.damageType & DamageType.BypassOneShotProtection) == DamageType.BypassOneShotProtection,
                    TranscendenceDisabled = ShieldMechanics.DisablesOneShotProtection(body),
                    CooldownBuff = body.HasBuff(cooldownBuff),
                    CooldownRemaining = states.TryGetValue(__instance, out ProtectionState state) ? Math.Max(0f, state.CooldownUntil - now) : 0f
                };
            }
            // While Transcendence disables protection, hits are never rejected by the immunity
            // window.
            if (ShieldMechanics.DisablesOneShotProtection(__instance.body)) return true;
            // Rejection needs the server, active hooks, both toggles, a recorded state and an
            // unexpired immunity time; anything else lets the hit run normally.
            if (!(NetworkServer.active && installed && ConfigManager.Get<bool>(enabled) && ConfigManager.Get<bool>(allHits)
                && states.TryGetValue(__instance, out ProtectionState protection)
                && WindowActive(Time.fixedTime, protection.ImmuneUntil))) return true;

            // Marks the hit rejected and skips the vanilla method entirely for this hit.
            damageInfo.rejected = true;
            return false;
        }
        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original. It logs only when a
        /// snapshot exists and the target is now dead.
        /// </summary>
        private static void AfterDamage(HealthComponent __instance, HitDiagnostic __state)
        {
            if (__state == null || !__instance || __instance.alive) return;
            Log.Warning("One-shot protection lethal-hit diagnostic: " + __instance.body?.name
                + " health=" + __state.Health + ", shield=" + __state.Shield + ", barrier=" + __state.Barrier
                + ", counted maximum=" + __state.Maximum + ", incoming raw damage=" + __state.Damage
                + ", eligible=" + __state.Eligible + ", native OSP=" + __state.NativeProtection
                + ", bypass flag=" + __state.Bypass + ", Transcendence disables OSP=" + __state.TranscendenceDisabled
                + ", cooldown buff=" + __state.CooldownBuff + ", cooldown remaining=" + __state.CooldownRemaining
                + ", immunity active after hit=" + (states.TryGetValue(__instance, out ProtectionState state) && state.ImmuneUntil > Time.fixedTime) + ".");
        }
        /// <summary>
        /// Runs after the vanilla trigger. Immunity and cooldown both start at the same moment, so
        /// a cooldown shorter than the immunity window ends first.
        /// </summary>
        private static void AfterTrigger(HealthComponent __instance)
        {
            if (!NetworkServer.active || !installed || !ConfigManager.Get<bool>(enabled)) return;
            float now = Time.fixedTime;
            ProtectionState state = states.GetOrCreateValue(__instance);
            state.ImmuneUntil = now + ConfigManager.Get<float>(immunity);
            state.CooldownUntil = now + ConfigManager.Get<float>(cooldown);
            // Sets the native timer to the configured immunity so vanilla's own protection window
            // matches this one.
            timerField.SetValue(__instance, ConfigManager.Get<float>(immunity));
            // The buff is added only for a positive cooldown, because a zero-length timed buff
            // would show nothing useful.
            if (__instance.body && ConfigManager.Get<float>(cooldown) > 0f) __instance.body.AddTimedBuff(cooldownBuff, ConfigManager.Get<float>(cooldown));
        }
        private static void AfterHealthBar(HealthComponent __instance, ref HealthComponent.HealthBarValues __result)
        {
            if (!installed || !ConfigManager.Get<bool>(enabled) || !__instance.body) return;
            if (!Eligible(__instance.body))
            {
                // A zero fraction hides the protection marker whenever protection could not
                // currently fire.
                __result.ospFraction = 0f;
                return;
            }
            // The residual is the counted amount above the threshold line, scaled to the bar's
            // full length. Example: current 300, maximum 300 at 90% gives a residual of 30; with
            // fullCombinedHealth 150 and curse 2 the divisor is 300, giving 0.1.
            float residual = Current(__instance) - Maximum(__instance) * ConfigManager.Get<float>(threshold) / 100f;
            __result.ospFraction = Mathf.Clamp01(residual / Math.Max(1f, __instance.fullCombinedHealth * __instance.body.cursePenalty));
        }
        /// <summary>
        /// Works on copies of the instructions. It finds the first native eligibility call and the
        /// first trigger call, then the first get_fullCombinedHealth between them. The cap
        /// expression is taken to run from the ldarg_0 just before that call up to the next stloc.
        /// Each mismatch throws, so the patch fails whole instead of half-applying.
        /// </summary>
        private static IEnumerable<CodeInstruction> DamageIL(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> result = instructions.Select(i => new CodeInstruction(i)).ToList();
            int nativeEligibility = result.FindIndex(i => i.operand is MethodInfo m && m.Name == "get_hasOneShotProtection");
            int nativeTrigger = result.FindIndex(i => i.operand is MethodInfo m && m.Name == "TriggerOneShotProtection");
            if (nativeEligibility < 0 || nativeTrigger <= nativeEligibility) throw new InvalidOperationException("Native OSP block not found; refusing a partial damage patch.");
            int fullCombinedHealthCall = result.FindIndex(nativeEligibility + 1, nativeTrigger - nativeEligibility - 1,
                i => i.operand is MethodInfo m && m.Name == "get_fullCombinedHealth");
            int budgetStart = fullCombinedHealthCall - 1;
            // Leave the whole OSP ceremony in vanilla; replace only its eligibility and damage cap.
            int budgetEnd = budgetStart < 0 ? -1 : result.FindIndex(budgetStart + 1, i => i.opcode == OpCodes.Stloc || i.opcode == OpCodes.Stloc_S ||
                i.opcode == OpCodes.Stloc_0 || i.opcode == OpCodes.Stloc_1 || i.opcode == OpCodes.Stloc_2 || i.opcode == OpCodes.Stloc_3);
            if (budgetStart <= nativeEligibility || budgetEnd < budgetStart || budgetEnd >= nativeTrigger ||
                result[budgetStart].opcode != OpCodes.Ldarg_0)
                throw new InvalidOperationException("Native OSP budget expression changed; refusing a partial damage patch.");
            // A label or exception block inside the removed range would leave branches pointing at
            // deleted instructions.
            if (result.Skip(budgetStart + 1).Take(budgetEnd - budgetStart - 1).Any(i => i.labels.Count > 0 || i.blocks.Count > 0))
                throw new InvalidOperationException("Unexpected branch inside OSP budget expression.");
            // A static call consumes the same CharacterBody the getter's call used, so the stack
            // stays balanced.
            result[nativeEligibility].opcode = OpCodes.Call;
            result[nativeEligibility].operand = ReflectionTools.Method(typeof(OneShotProtection), nameof(Eligible));
            // The new load takes over the old first instruction's labels and blocks, so jumps into
            // the expression still land.
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
            load.labels.AddRange(result[budgetStart].labels);
            load.blocks.AddRange(result[budgetStart].blocks);
            // Removes up to but not including the stloc, so the kept store receives DamageBudget's
            // result.
            result.RemoveRange(budgetStart, budgetEnd - budgetStart);
            result.InsertRange(budgetStart, new[]
            {
                load,
                new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(OneShotProtection), nameof(DamageBudget)))
            });
            installed = true;
            return result;
        }
    }
}
