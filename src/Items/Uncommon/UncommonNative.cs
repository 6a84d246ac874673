/*
 * Keeps a table of rules that rewrite constants, field reads, field stores and item-count
 * conversions inside game methods, and installs one Harmony patch per target with a shared prefix,
 * transpiler and finalizer. Add records each rule under its resolved target and patches at once
 * unless registration is batched between BeginRegistration and FinishRegistration. Apply
 * reinstalls the patch so the transpiler sees every rule for that method. At runtime the prefix
 * publishes the current body, damage info and attacking body in thread-static fields and the
 * finalizer restores them, while the inserted calls return configured values whenever a rule's
 * config is active.
 */
using BepInEx;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using RoR2;
using RoR2.Items;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Tweaks.Items.Common;
using UnityEngine;
using Object = UnityEngine.Object;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Uncommon;

internal static class UncommonNative
{
    /// <summary>
    /// Body, Info and Source describe the patched call now running. Before sets them and Finish
    /// restores them, so nested patched calls leave the caller's values intact.
    /// </summary>
    [ThreadStatic]
    internal static CharacterBody Body;
    [ThreadStatic]
    internal static DamageInfo Info;
    [ThreadStatic]
    internal static CharacterBody Source;
    /// <summary>
    /// The stacks are created lazily because a ThreadStatic initializer would run only on the first
    /// thread. Each push in Before is matched by one pop in Finish.
    /// </summary>
    [ThreadStatic]
    static Stack<CharacterBody> sourceStack;
    [ThreadStatic]
    static Stack<DamageInfo> infoStack;
    static bool batching;

    static void Before(object __instance, object[] __args, out CharacterBody __state)
    {
        __state = Body;
        infoStack ??= new();
        infoStack.Push(Info);
        sourceStack ??= new();
        sourceStack.Push(Source);
        // Info comes from a DamageInfo argument, else from a DamageReport's damageInfo, else it is
        // null.
        Info = __args.OfType<DamageInfo>().FirstOrDefault() ?? __args.OfType<DamageReport>().FirstOrDefault()?.damageInfo;
        Body = __instance as CharacterBody ?? (__instance as HealthComponent)?.body;
        if (!Body && __instance is BaseItemBodyBehavior behavior) Body = behavior.body;
        // For an entity state without a body, the owner found through GenericOwnership on the
        // state's object supplies it.
        if (!Body && __instance is EntityStates.EntityState state) { Body = state.characterBody; if (!Body) { GenericOwnership o = state.GetComponent<GenericOwnership>(); if (o && o.ownerObject) Body = o.ownerObject.GetComponent<CharacterBody>(); } }
        // Only when the instance gave no body is one taken from the arguments, and the first
        // DamageReport or DamageInfo with an attacker wins.
        if (!Body)
            foreach (object arg in __args)
            {
                if (arg is DamageReport report) { Body = report.attackerBody; break; }
                if (arg is DamageInfo damage && damage.attacker) { Body = damage.attacker.GetComponent<CharacterBody>(); break; }
            }
        // Source prefers the attacker of Info. Without one it takes the first CharacterBody
        // argument, then Body.
        Source = Info != null && Info.attacker ? Info.attacker.GetComponent<CharacterBody>() : __args.OfType<CharacterBody>().FirstOrDefault() ?? Body;
    }
    /// <summary>
    /// Runs as a finalizer even when the original throws. Returning the exception keeps it thrown
    /// after the context has been restored.
    /// </summary>
    static Exception Finish(CharacterBody __state, Exception __exception)
    {
        Body = __state;
        Info = infoStack.Pop();
        Source = sourceStack.Pop();
        return __exception;
    }


    /// <summary>
    /// Resolves by name only and picks the overload with the most parameters. An unknown type
    /// throws from GetType, and an unknown method throws MissingMethodException.
    /// </summary>
    static MethodInfo Target(string type, string method) => typeof(CharacterBody).Assembly.GetType(type, true).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
        .Where(m => m.Name == method).OrderByDescending(m => m.GetParameters().Length).FirstOrDefault() ?? throw new MissingMethodException(type, method);
    static readonly List<Rule> rules = new();
    /// <summary>
    /// Maps each target method to indexes into rules in registration order, and the transpiler
    /// applies them in that order.
    /// </summary>
    static readonly Dictionary<MethodBase, List<int>> methods = new();
    static readonly Harmony harmony = new("quameTia.sybeVia.Uncommon.Native");
    static readonly HashSet<MethodBase> installed = new();
    static void Add(string type, string method, Rule rule)
    {
        MethodInfo target = Target(type, method);
        if (!methods.TryGetValue(target, out List<int> ids)) methods[target] = ids = new();
        ids.Add(rules.Count);
        rules.Add(rule);
        // Outside batching every Add repatches its target, so a method with several rules is
        // transpiled once per rule.
        if (!batching) Apply(target);
    }
    internal static void BeginRegistration() => batching = true;
    /// <summary>
    /// Patches every recorded method once. A failure is logged and skipped, so the other methods
    /// still receive their rules.
    /// </summary>
    internal static void FinishRegistration()
    {
        batching = false;
        Stopwatch watch = Stopwatch.StartNew();
        int patched = 0;
        foreach (MethodBase target in methods.Keys.ToArray())
            try { Apply(target); patched++; }
            catch (Exception exception) { RaldaLio.Log.Warning("[Startup] Failed item patch: " + target.DeclaringType.FullName + "." + target.Name + ": " + exception); }
        RaldaLio.Log.Info("[Startup] Shared item patches: " + patched + " methods, " + rules.Count + " rules, " + watch.Elapsed.TotalSeconds.ToString("F2") + " s.");
    }
    static void Apply(MethodBase target)
    {
        // Removing this instance's own patches first makes the transpiler run again with the
        // current rule list.
        if (installed.Contains(target)) harmony.Unpatch(target, HarmonyPatchType.All, harmony.Id);
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(UncommonNative), nameof(Before)), transpiler: new HarmonyMethod(typeof(UncommonNative), nameof(Transpile)), finalizer: new HarmonyMethod(typeof(UncommonNative), nameof(Finish)));
        installed.Add(target);
    }
    internal static void AddCount(UncommonConfig c, string type, string method, string item, float native, ConfigEntry<float> first, ConfigEntry<float> extra, float unit) => Add(type, method, new() { Config = c, Item = item, Native = native, First = first, Extra = extra, Unit = unit, Count = true });
    internal static void AddLiteral(UncommonConfig c, string type, string method, float native, Func<float> value, string anchor = null, int occurrence = 0, int window = int.MaxValue) => Add(type, method, new() { Config = c, Native = native, Value = value, Anchor = anchor, Occurrence = occurrence, Window = window });
    internal static void AddAssign(UncommonConfig c, string type, string method, string member, Func<float> value, string anchor) => Add(type, method, new() { Config = c, Item = member, Value = value, Anchor = anchor, Assign = true });
    internal static void AddField(UncommonConfig c, string type, string method, string field, Func<float> value) => Add(type, method, new() { Config = c, Anchor = field, Value = value, Field = true });
    /// <summary>
    /// The flags choose the transpiler mode: Assign, Field, Count, or otherwise a literal
    /// replacement. Item names the count field for Count and the stored member for Assign.
    /// </summary>
    sealed class Rule { internal UncommonConfig Config; internal string Item; internal string Anchor; internal float Native; internal Func<float> Value; internal ConfigEntry<float> First; internal ConfigEntry<float> Extra; internal float Unit = 1f; internal int Occurrence; internal int Window; internal bool Count; internal bool Field; internal bool Assign; }

    /// <summary>
    /// Replaces the int-to-float conversion of an item count. If the game then multiplies by
    /// Native×Unit, it gets the configured total: a total of 0.45 with Native 0.15 and Unit 1
    /// returns 3, and 3×0.15 is 0.45. An inactive rule returns the count unchanged.
    /// </summary>
    static float Scaled(int count, int id) => rules[id] is { Config.Active: true } r ? CommonItemSupport.Linear(count, ConfigManager.Get(r.First), ConfigManager.Get(r.Extra)) / (r.Native * r.Unit) : count;
    /// <summary>
    /// Math.Round uses banker's rounding here, so a configured 2.5 becomes 2.
    /// </summary>
    static int IntLiteral(int native, int id) => (int)Math.Round(Literal(native, id));
    static float Literal(float native, int id) => rules[id] is { Config.Active: true } r ? r.Value() : native;
    /// <summary>
    /// Returns the local index used by a stloc (when store is true) or an ldloc, in any short or
    /// long form, or −1 for any other opcode.
    /// </summary>
    static int Local(CodeInstruction i, bool store)
    {
        if (i.opcode == (store ? OpCodes.Stloc_0 : OpCodes.Ldloc_0)) return 0;
        if (i.opcode == (store ? OpCodes.Stloc_1 : OpCodes.Ldloc_1)) return 1;
        if (i.opcode == (store ? OpCodes.Stloc_2 : OpCodes.Ldloc_2)) return 2;
        if (i.opcode == (store ? OpCodes.Stloc_3 : OpCodes.Ldloc_3)) return 3;
        if (i.opcode != (store ? OpCodes.Stloc : OpCodes.Ldloc) && i.opcode != (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) return -1;
        if (i.operand is LocalBuilder builder) return builder.LocalIndex;
        if (i.operand is System.Reflection.LocalVariableInfo info) return info.LocalIndex;
        return Convert.ToInt32(i.operand);
    }
    static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> input, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = new(input);
        // Snapshot of the incoming instructions, so literal matching ignores the ldc.i4 rule ids
        // inserted by earlier rules.
        HashSet<CodeInstruction> original = new(code);
        foreach (int id in methods[__originalMethod])
        {
            Rule rule = rules[id]; int patched = 0;
            if (rule.Assign)
            {
                // With no anchor the search starts at the method's beginning. A missing anchor
                // field gives −1, which skips the loop and ends in the throw below.
                int anchor = rule.Anchor == null ? 0 : code.FindIndex(i => i.operand is FieldInfo f && f.Name == rule.Anchor);
                // Only the first float store to the named member after the anchor is wrapped. The
                // id and Literal call go just before the stfld so the stored value passes through
                // Literal, and the store's labels move to the inserted load so branches to it also
                // run the call.
                for (int i = Math.Max(0, anchor); anchor >= 0 && i < code.Count; i++) if (code[i].opcode == OpCodes.Stfld && code[i].operand is FieldInfo field && field.Name == rule.Item && field.FieldType == typeof(float))
                    { var load = new CodeInstruction(OpCodes.Ldc_I4, id); load.labels.AddRange(code[i].labels); code[i].labels.Clear(); code.Insert(i, load); code.Insert(i + 1, new CodeInstruction(OpCodes.Call, Method(typeof(UncommonNative), nameof(Literal)))); patched++; break; }
            }
            else if (rule.Field)
            {
                // Every float load of the named field is followed by the id and a Literal call. i
                // skips the two inserted instructions so they are not matched again.
                for (int i = 0; i < code.Count; i++) if (code[i].operand is FieldInfo field && field.Name == rule.Anchor && field.FieldType == typeof(float) && (code[i].opcode == OpCodes.Ldsfld || code[i].opcode == OpCodes.Ldfld)) { code.Insert(i + 1, new(OpCodes.Ldc_I4, id)); code.Insert(i + 2, new(OpCodes.Call, Method(typeof(UncommonNative), nameof(Literal)))); patched++; i += 2; }
            }
            else if (rule.Count)
            {
                // item is the first instruction naming the count field. If there is none, nothing
                // matches and the rule throws.
                int item = code.FindIndex(i => i.operand is FieldInfo f && f.Name == rule.Item), local = -1;
                // When Item starts with an uppercase letter, the count is tracked through a local
                // stored within the seven instructions after that reference. Otherwise the field
                // load itself is treated as the count.
                if (item >= 0 && char.IsUpper(rule.Item[0])) for (int i = item + 1; i < Math.Min(item + 8, code.Count); i++) if (Local(code[i], true) >= 0) { local = Local(code[i], true); break; }
                // A match is a count load followed by conv.r4, with the Native constant loaded
                // within the four instructions before it or the three after the conversion.
                if (item >= 0) for (int i = 0; i + 1 < code.Count; i++) if ((local < 0 ? code[i].operand is FieldInfo f && f.Name == rule.Item : Local(code[i], false) == local) && code[i + 1].opcode == OpCodes.Conv_R4 && (code.Skip(Math.Max(0, i - 4)).Take(4).Any(j => j.LoadsConstant(rule.Native)) || code.Skip(i + 2).Take(3).Any(j => j.LoadsConstant(rule.Native))))
                    { CodeInstruction old = code[i + 1]; var replacement = new CodeInstruction(OpCodes.Ldc_I4, id) { labels = old.labels, blocks = old.blocks }; code[i + 1] = replacement; code.Insert(i + 2, new(OpCodes.Call, Method(typeof(UncommonNative), nameof(Scaled)))); patched++; i += 2; }
            }
            else
            {
                int anchor = rule.Anchor == null ? 0 : code.FindIndex(i => i.operand is FieldInfo f && f.Name == rule.Anchor);
                if (anchor >= 0)
                {
                    // If the window holds an original float constant equal to Native, only ldc.r4
                    // is matched. Otherwise Native must be a whole number, and integer loads of it
                    // are matched.
                    bool ambiguous = code.Skip(anchor).Take(rule.Window).Any(i => original.Contains(i) && i.opcode == OpCodes.Ldc_R4 && i.LoadsConstant(rule.Native));
                    int seen = 0;
                    // The long addition keeps the default Window of int.MaxValue from overflowing.
                    // Occurrence is zero-based, so with Occurrence 1 the second match gets the id
                    // and a Literal or IntLiteral call that fits its type.
                    for (int i = anchor; i < Math.Min(code.Count, (long)anchor + rule.Window); i++)
                        if (original.Contains(code[i]) && (ambiguous ? code[i].opcode == OpCodes.Ldc_R4 && code[i].LoadsConstant(rule.Native) : rule.Native == (int)rule.Native && code[i].LoadsConstant((long)(int)rule.Native)))
                        { if (seen++ != rule.Occurrence) continue; code.Insert(i + 1, new(OpCodes.Ldc_I4, id)); code.Insert(i + 2, new(OpCodes.Call, Method(typeof(UncommonNative), code[i].opcode == OpCodes.Ldc_R4 ? nameof(Literal) : nameof(IntLiteral)))); patched++; break; }
                }
            }
            // A rule that found nothing fails the whole patch for this method, which
            // FinishRegistration logs and a direct Add lets propagate.
            if (patched == 0) throw new InvalidOperationException("No vanilla item anchor: " + rule.Config.Section + " / " + __originalMethod.Name + " / " + rule.Item + " / " + rule.Native);
        }
        return code;
    }
}
