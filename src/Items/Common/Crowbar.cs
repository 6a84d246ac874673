/*
 * Replaces Crowbar's bonus damage on the server with configurable percentages and a choice between
 * a first-hit-per-target rule and a health-threshold rule. Harmony wraps
 * HealthComponent.TakeDamageProcess. The prefix opens a Scope holding the attacker's stacks and
 * eligibility. The transpiler routes the native threshold, item count and 0.75 coefficient through
 * Gate, NativeCount and Coefficient, which all read that Scope. The damage event flags accepted
 * damage, the postfix records first hits, and the finalizer closes the Scope.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Common
{
    internal static class Crowbar
    {
        private static ConfigEntry<bool> enabled, procs;
        private static ConfigEntry<DamageMode> mode;
        private static ConfigEntry<float> damage, extra, threshold;
        /// <summary>
        /// Innermost open Scope on this thread; Previous links it to the call it interrupted, so
        /// nested damage calls each see their own state.
        /// </summary>
        [ThreadStatic] private static Scope scope;
        [ThreadStatic] private static Stack<Scope> pool;
        private sealed class Scope
        {
            internal Scope Previous;
            internal HealthComponent Target;
            internal DamageInfo Info;
            internal CharacterMaster Master;
            internal int Count;
            internal bool Eligible;
            internal float BeforeTotal;
            internal bool AcceptedDamage;
        }
        private static Scope Rent() { return pool != null && pool.Count > 0 ? pool.Pop() : new Scope(); }
        private static void Return(Scope s) { s.Previous = null; s.Target = null; s.Info = null; s.Master = null; s.Count = 0; s.Eligible = false; s.BeforeTotal = 0f; s.AcceptedDamage = false; (pool ?? (pool = new Stack<Scope>())).Push(s); }
        internal enum DamageMode { AboveHPThreshold, FirstHit }

        internal static void Init()
        {
            string section = CommonItemSupport.Section("Crowbar");
            enabled = CommonItemSupport.Enable(section);
            damage = CommonItemSupport.Num(section, "Damage Bonus (%)", 50f, "First-stack bonus damage. Vanilla: 75%.");
            extra = CommonItemSupport.Num(section, "Damage Bonus Per Stack (%)", 50f, "Additional damage per extra stack. Vanilla: 75%.");
            threshold = CommonItemSupport.Num(section, "HP Threshold (%)", 90f, "Combined health and shield threshold for AboveHPThreshold mode. Vanilla: 90%.", 0f, 100f);
            mode = Config.ConfigManager.Bind(section, "Apply Damage Mode", DamageMode.FirstHit, "FirstHit: holder's first accepted hit on each target, requiring non-zero proc coefficient. AboveHPThreshold: vanilla health-threshold mode.");
            procs = Config.ConfigManager.BindBool(section, "Damage Affects Procs", true, "Include the bonus in the damage used by on-hit procs. Vanilla: false.");
            if (!enabled.Value) return;
            // Flags the current Scope only for the very DamageInfo object Before captured, with
            // positive damage dealt and no rejection.
            GlobalEventManager.onServerDamageDealt += report => { if (scope != null && ReferenceEquals(report.damageInfo, scope.Info) && report.damageDealt > 0f && !report.damageInfo.rejected) scope.AcceptedDamage = true; };
            var h = CommonItemSupport.Harmony("Crowbar");
            // The finalizer runs even if TakeDamageProcess throws, keeping the Scope chain and
            // pool balanced; the postfix does not run then.
            h.Patch(ReflectionTools.Method(typeof(HealthComponent), "TakeDamageProcess", null, null), prefix: new HarmonyMethod(typeof(Crowbar), nameof(Before)), postfix: new HarmonyMethod(typeof(Crowbar), nameof(After)), transpiler: new HarmonyMethod(typeof(Crowbar), nameof(IL)), finalizer: new HarmonyMethod(typeof(Crowbar), nameof(Finish)));
            CommonItemSupport.Text("ITEM_CROWBAR_DESC", () => "Deal <style=cIsDamage>" + Config.ConfigManager.Get(damage) + "%</style> <style=cStack>(+" + Config.ConfigManager.Get(extra) + "% per stack)</style> bonus damage " + (Config.ConfigManager.Get(mode) == DamageMode.FirstHit ? "on your first hit against each enemy." : "to enemies above <style=cIsHealth>" + Config.ConfigManager.Get(threshold) + "% combined health</style>."));
        }

        /// <summary>
        /// The Scope is pushed before any early return so Finish always has one to pop; an early
        /// return leaves it ineligible with Count 0.
        /// </summary>
        private static void Before(HealthComponent __instance, DamageInfo damageInfo, out Scope __state)
        {
            __state = Rent();
            __state.Previous = scope; __state.Target = __instance; __state.BeforeTotal = __instance.health + __instance.shield + __instance.barrier; __state.Info = damageInfo;
            scope = __state;
            if (!CommonItemSupport.Active(enabled) || !NetworkServer.active || damageInfo.rejected || damageInfo.damage <= 0f || !damageInfo.attacker) return;
            CharacterBody body = damageInfo.attacker.GetComponent<CharacterBody>();
            scope.Master = body ? body.master : null;
            scope.Count = CommonItemSupport.Count(body, RoR2Content.Items.Crowbar);
            if (scope.Count <= 0 || !scope.Master) return;
            // FirstHit needs a positive proc coefficient and no earlier accepted hit by this
            // master on this target; the other mode needs, at threshold 90 and 1000 full health,
            // at least 900.
            scope.Eligible = Config.ConfigManager.Get(mode) == DamageMode.FirstHit
                ? damageInfo.procCoefficient > 0f && !hits.GetValue(__instance, _ => new HashSet<CharacterMaster>()).Contains(scope.Master)
                : __instance.combinedHealth >= __instance.fullCombinedHealth * Config.ConfigManager.Get(threshold) / 100f;
            // With procs on, the bonus enters damageInfo.damage up front so on-hit procs see it,
            // and NativeCount then withholds the native bonus; a Total of 100 turns 50 damage into
            // 100.
            if (scope.Eligible && Config.ConfigManager.Get(procs)) damageInfo.damage *= 1f + CommonItemSupport.Total(damage, extra, scope.Count) / 100f;
        }

        private static void After()
        {
            // A rejected or zero-damage first hit is not recorded, so a later hit still gets the
            // bonus.
            if (scope != null && scope.Eligible && !scope.Info.rejected && scope.AcceptedDamage && scope.Master && Config.ConfigManager.Get(mode) == DamageMode.FirstHit)
                hits.GetValue(scope.Target, _ => new HashSet<CharacterMaster>()).Add(scope.Master);
        }

        private static Exception Finish(Scope __state, Exception __exception)
        {
            // Restores the outer Scope before pooling this one; returning __exception unchanged
            // lets errors propagate.
            scope = __state != null ? __state.Previous : null;
            if (__state != null) Return(__state);
            return __exception;
        }

        private static float Gate(float native) { return CommonItemSupport.Active(enabled) ? 0f : native; }
        /// <summary>
        /// While active, passes the real count only for an eligible hit with procs off, so the
        /// native code applies the bonus; otherwise 0, because the hit is ineligible or Before
        /// already applied it.
        /// </summary>
        private static int NativeCount(int original) { return CommonItemSupport.Active(enabled) ? scope != null && scope.Eligible && !Config.ConfigManager.Get(procs) ? original : 0 : original; }
        /// <summary>
        /// Divides by Count so the per-stack factor sums to the configured total: Total 100 with 2
        /// stacks gives 0.5.
        /// </summary>
        private static float Coefficient(float original) { return CommonItemSupport.Active(enabled) && scope != null && scope.Count > 0 ? CommonItemSupport.Total(damage, extra, scope.Count) / 100f / scope.Count : original; }
        /// <summary>
        /// Each anchor is searched in a bounded window around the first Crowbar field reference,
        /// and a missing anchor throws so the patch fails rather than editing the wrong code.
        /// </summary>
        private static IEnumerable<CodeInstruction> IL(IEnumerable<CodeInstruction> code)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            int item = list.FindIndex(i => i.operand is System.Reflection.FieldInfo f && f.Name == nameof(RoR2Content.Items.Crowbar));
            if (item < 0) throw new InvalidOperationException("Crowbar item anchor missing");
            int threshold = -1;
            for (int i = item - 1; i >= Math.Max(0, item - 20); i--) if (list[i].LoadsConstant(0.9f)) { threshold = i; break; }
            if (threshold < 0) throw new InvalidOperationException("Crowbar HP gate missing");
            list.Insert(threshold + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Crowbar), nameof(Gate), null, null)));
            // The Gate call was inserted before the anchor and shifted it one place.
            item++;
            int count = item + 1; while (count < item + 8 && !(list[count].operand is System.Reflection.MethodInfo m && m.Name == nameof(Inventory.GetItemCountEffective))) count++;
            if (count >= item + 8) throw new InvalidOperationException("Crowbar count missing");
            list.Insert(count + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Crowbar), nameof(NativeCount), null, null)));
            int coefficient = list.FindIndex(count + 2, Math.Min(20, list.Count - count - 2), i => i.LoadsConstant(0.75));
            if (coefficient < 0) throw new InvalidOperationException("Crowbar coefficient missing");
            list.Insert(coefficient + 1, new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(Crowbar), nameof(Coefficient), null, null)));
            return list;
        }
        /// <summary>
        /// Weak keys let a target's set of masters go away once its HealthComponent is collected.
        /// </summary>
        private static ConditionalWeakTable<HealthComponent, HashSet<CharacterMaster>> hits = new ConditionalWeakTable<HealthComponent, HashSet<CharacterMaster>>();
    }
}
