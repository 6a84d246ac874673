/*
 * Reworks Gesture of the Drowned through hooks installed only when the item is enabled. The
 * cooldown-scale hook swaps the game's per-stack factor for the configured one. The MyFixedUpdate
 * transpiler sends the item counts that gate auto-cast through AutoCount. The Execute and
 * ExecuteAllIfReady transpiler redirects PerformEquipmentAction into TryPerform, which rolls the
 * failure chance on the server and, on failure, deducts one charge instead of running the
 * equipment. Both transpilers count their anchors and throw on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Items.Lunar {
internal static class GestureOfTheDrowned {
    private static UncommonConfig c;
    private static ConfigEntry<bool> pauseBazaar, pauseExchange;
    internal static void Init() {
        UncommonItemSupport.Ensure();
        c = new UncommonConfig("Gesture of the Drowned", "AutoCastEquipment", true, "Lunar");
        c.Pair("Equipment Cooldown Reduction (%)", 25f, 25f, "Multiplicative cooldown reduction per item. Vanilla: 50% first stack, 15% each extra.", 0f);
        c.B("Automatically Use Equipment", true, "Automatically activate ready equipment outside excluded stages. Vanilla: true.");
        c.Pair("Equipment Failure Chance (%)", 0f, 10f, "Chance to spend a ready charge without activating equipment or equipment-use effects. Vanilla: 0%.", 0f);
        pauseBazaar = ConfigManager.BindBool(c.Section, "Pause Cooldowns in Bazaar Between Time", true, "Prevent automatic equipment use in the Bazaar; cooldowns still progress.", false);
        pauseExchange = ConfigManager.BindBool(c.Section, "Pause Cooldowns in Computational Exchange", true, "Prevent automatic equipment use in Computational Exchange; cooldowns still progress.", false);
        if (c.Enabled.Value) {
            UncommonItemSupport.Patch(typeof(Inventory), nameof(Inventory.CalculateEquipmentCooldownScale), typeof(GestureOfTheDrowned), null, nameof(Cooldown));
            UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(EquipmentSlot), "MyFixedUpdate"), transpiler: new HarmonyMethod(typeof(GestureOfTheDrowned), nameof(AutoIL)));
            UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(EquipmentSlot), "Execute"), transpiler: new HarmonyMethod(typeof(GestureOfTheDrowned), nameof(FailureIL)));
            MethodInfo allReady = RaldaLio.ReflectionTools.Method(typeof(EquipmentSlot), "ExecuteAllIfReady");
            // ExecuteAllIfReady is patched only when it exists, unlike the two methods above.
            if (allReady != null) UncommonItemSupport.Harmony.Patch(allReady, transpiler: new HarmonyMethod(typeof(GestureOfTheDrowned), nameof(FailureIL)));
        }
        c.Text(Description, () => "Reduce equipment cooldown" + (c.B("Automatically Use Equipment") ? "... <style=cIsHealth>but automatically activate your equipment.</style>" : "."));
    }
    private static string Description() {
        string text = "Reduce <style=cIsUtility>equipment cooldowns</style> by " + c.V("Equipment Cooldown Reduction (%)", "%", "cIsUtility") + ".";
        if (c.B("Automatically Use Equipment")) text += " <style=cIsHealth>Equipment activates automatically.</style>";
        if (c.F("Equipment Failure Chance (%)")!=0f || c.F("Equipment Failure Chance (%) Per Stack")!=0f) text += " Equipment has a " + c.V("Equipment Failure Chance (%)", "%", "cIsHealth") + " chance to <style=cIsHealth>fail, consuming its charge</style>.";
        return text;
    }
    private static void Cooldown(Inventory __instance, ref float __result) {
        int stacks = c.Active && __instance ? __instance.GetItemCountEffective(c.Item) : 0;
        if (stacks == 0) return;
        // The configured scale is the base reduction times the per-stack reduction for each extra
        // item. Each term is floored at 0.001, so a reduction of 100% or more never reaches zero.
        float original = Mathf.Max(.001f, 1f - c.F("Equipment Cooldown Reduction (%)") / 100f) * Mathf.Pow(Mathf.Max(.001f, 1f - c.F("Equipment Cooldown Reduction (%) Per Stack") / 100f), stacks - 1);
        // Divides out 0.5 × 0.85^(stacks−1) and multiplies in the configured scale. With the 25/25
        // defaults and 2 stacks, that is 0.5625 / 0.425 ≈ 1.32.
        __result *= original / (.5f * Mathf.Pow(.85f, stacks - 1));
    }
    private static int AutoCount(int count) {
        string scene = SceneManager.GetActiveScene().name.ToLowerInvariant();
        bool paused = (ConfigManager.Get<bool>(pauseBazaar) && (scene == "bazaar" || scene == "bazaarbetween")) || (ConfigManager.Get<bool>(pauseExchange) && scene == "computationalexchange");
        // Returning 0 makes the patched check see no Gesture. When the config is inactive, the
        // real count passes through, so pausing applies only while the config is active.
        return c.Active && (!c.B("Automatically Use Equipment") || paused) ? 0 : count;
    }
    private static IEnumerable<CodeInstruction> AutoIL(IEnumerable<CodeInstruction> input) {
        bool pending = false;
        int found = 0;
        foreach (CodeInstruction i in input) {
            yield return i;
            // Each AutoCastEquipment field reference arms the next GetItemCount call, and that
            // call's returned count is then passed through AutoCount.
            if (i.operand is FieldInfo f && f.Name == "AutoCastEquipment") pending = true;
            else if (pending && i.operand is MethodInfo m && m.Name.StartsWith("GetItemCount")) {
                yield return new CodeInstruction(OpCodes.Call, RaldaLio.ReflectionTools.Method(typeof(GestureOfTheDrowned), nameof(AutoCount)));
                pending = false;
                found++;
            }
        }
        // Exactly two sites are expected. Any other count throws after the whole body has been
        // streamed, so the Patch call fails instead of patching only part of the check.
        if (found != 2) throw new InvalidOperationException("Gesture auto-use anchors changed: " + found);
    }
    private static IEnumerable<CodeInstruction> FailureIL(IEnumerable<CodeInstruction> input, System.Reflection.MethodBase __originalMethod) {
        List<CodeInstruction> code = input.ToList();
        // If the method has a local holding the active EquipmentLocation, it is boxed and passed
        // to TryPerform; otherwise null is pushed.
        System.Reflection.LocalVariableInfo location = __originalMethod.GetMethodBody().LocalVariables.FirstOrDefault(v => v.LocalType.Name == "EquipmentLocation");
        int found = 0;
        foreach (CodeInstruction i in code) {
            if (i.operand is MethodInfo m && m == perform) {
                CodeInstruction extra = location == null ? new CodeInstruction(OpCodes.Ldnull) : new CodeInstruction(OpCodes.Ldloc, (short)location.LocalIndex);
                // Moving the labels onto the inserted load means any branch that targeted the call
                // now runs the extra argument first.
                extra.labels.AddRange(i.labels); i.labels.Clear(); yield return extra;
                if (location != null) yield return new CodeInstruction(OpCodes.Box, location.LocalType);
                // The slot and equipment arguments are already on the stack. With the pushed
                // location they match TryPerform(slot, equipment, location) as a static call.
                i.opcode = OpCodes.Call; i.operand = RaldaLio.ReflectionTools.Method(typeof(GestureOfTheDrowned), nameof(TryPerform));
                found++;
            }
            yield return i;
        }
        if (found != 1) throw new InvalidOperationException("Gesture equipment activation anchor changed: " + __originalMethod.Name + " / " + found);
    }
    private static object Read(object obj, string name) {
        // Tries a field first and falls back to a property of the same name when the field is
        // absent or holds null.
        object value = RaldaLio.ReflectionTools.Field(obj.GetType(), name)?.GetValue(obj);
        if (value == null) {
            value = RaldaLio.ReflectionTools.Property(obj.GetType(), name)?.GetValue(obj, null);
        }
        return value;
    }
    /// <summary>
    /// FailureIL searches for this method as its anchor, and TryPerform invokes it when no failure
    /// is rolled.
    /// </summary>
    private static readonly MethodInfo perform = RaldaLio.ReflectionTools.Method(typeof(EquipmentSlot), "PerformEquipmentAction");
    private static bool TryPerform(EquipmentSlot slot, EquipmentDef equipment, object location) {
        int stacks = c.Count(slot.characterBody);
        // Only holders roll: zero stacks means no chance, and the total is clamped to 0–100
        // percent.
        float chance = stacks == 0 ? 0f : Mathf.Clamp(c.Total("Equipment Failure Chance (%)", stacks), 0f, 100f);
        if (NetworkServer.active && chance > 0f && UncommonItemSupport.Roll(chance, slot.characterBody)) {
            // Without a local from the caller, the slot's active location is read instead. If that
            // is null too, the byte-indexed overload is chosen.
            location = location ?? Read(slot, "activeEquipmentLocation");
            MethodInfo[] deductions = ((object)slot.inventory).GetType().GetMethods().Where(m => m.Name == "DeductEquipmentCharges" && m.GetParameters().Length == 2).ToArray();
            MethodInfo deduction = location == null
                ? deductions.FirstOrDefault(m => m.GetParameters()[0].ParameterType == typeof(byte))
                : deductions.FirstOrDefault(m => m.GetParameters()[0].ParameterType.IsByRef && m.GetParameters()[0].ParameterType.GetElementType().IsInstanceOfType(location));
            if (deduction == null) throw new MissingMethodException("Gesture cannot deduct the failed equipment charge.");
            // Takes one charge from the location, or else from activeEquipmentSlot. The inventory
            // is then refreshed, and false reports that nothing was performed.
            deduction.Invoke(slot.inventory, new[]{location ?? Read(slot, "activeEquipmentSlot"), 1});
            RaldaLio.ReflectionTools.Method(typeof(EquipmentSlot), "UpdateInventory")?.Invoke(slot, null);
            return false;
        }
        // Clients, holders whose roll fails and non-holders all run the original action through
        // reflection.
        return (bool)perform.Invoke(slot, new object[]{equipment});
    }
}
}
