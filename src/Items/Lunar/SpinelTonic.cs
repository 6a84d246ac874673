/*
 * Makes Spinel Tonic's duration, affliction chance and stat effects configurable. Configure
 * registers the settings, binds the buff duration field and replaces the 80 constant in FireTonic
 * with 100 minus the clamped chance. When the item is enabled it also patches
 * CharacterBody.RecalculateStats. The Stats transpiler finds the block that runs only while the
 * Tonic buff is present, plus the constants used next to the affliction count. After each
 * recognised constant it appends an index and a call to Stat, which swaps the vanilla number for
 * the configured one.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RaldaLio;
using UnityEngine;

namespace Tweaks.Items.Lunar
{
    internal static class SpinelTonic
    {
        private static LunarConfig c;
        internal static void Init() => LunarConfigSupport.RegisterEquipment("Tonic", Configure);
        private static void Configure(LunarConfig config)
        {
            c = config;
            c.Number("Duration", 20f, "Duration of the Tonic buff.");
            c.FieldValue("RoR2.EquipmentSlot", "tonicBuffDuration", "Duration", 1f, "FireTonic");
            c.Number("Affliction Chance (%)", 20f, "Chance to gain a Tonic Affliction after use, affected by luck.");
            // The roll compares against a threshold of 80 for a 20% chance, so the configured
            // chance is inverted and clamped to 0–100; 35% becomes 65.
            c.Values.Literal("RoR2.EquipmentSlot", "FireTonic", 80f, () => 100f - Mathf.Clamp(c.Values.F("Affliction Chance (%)"), 0f, 100f));
            c.Number("Maximum Health Increase (%)", 50f, "Maximum health and shield increase during Tonic.");
            c.Number("Attack Speed Increase (%)", 70f, "Attack-speed increase during Tonic.");
            c.Number("Movement Speed Increase (%)", 30f, "Movement-speed increase during Tonic.");
            c.Number("Armour Increase", 20f, "Additional armour during Tonic.");
            c.Number("Damage Increase (%)", 100f, "Damage increase during Tonic.");
            c.Number("Regeneration Increase (%)", 300f, "Regeneration increase during Tonic.");
            c.Number("Affliction Stat Reduction Per Stack (%)", 5f, "Attack speed, movement speed, damage and regeneration lost per Affliction while Tonic is inactive.");
            c.Number("Affliction Curse Per Stack (%)", 10f, "Additional health curse per Affliction while Tonic is inactive.");
            c.EquipmentDescription = () => "Drink the Tonic, gaining a boost for <style=cIsUtility>" + c.Values.F("Duration").ToString("0.##") + " seconds</style>. Increases <style=cIsDamage>damage</style> by " + c.Values.F("Damage Increase (%)").ToString("0.##") + "%, <style=cIsDamage>attack speed</style> by " + c.Values.F("Attack Speed Increase (%)").ToString("0.##") + "%, <style=cIsHealing>armour</style> by " + c.Values.F("Armour Increase").ToString("0.##") + ", <style=cIsHealing>maximum health</style> by " + c.Values.F("Maximum Health Increase (%)").ToString("0.##") + "%, <style=cIsHealing>regeneration</style> by " + c.Values.F("Regeneration Increase (%)").ToString("0.##") + "% and <style=cIsUtility>movement speed</style> by " + c.Values.F("Movement Speed Increase (%)").ToString("0.##") + "%. When the Tonic wears off, you have a <style=cIsHealth>" + c.Values.F("Affliction Chance (%)").ToString("0.##") + "% chance</style> to gain a <style=cIsHealth>Tonic Affliction</style>, reducing attack speed, movement speed, damage and regeneration by <style=cIsHealth>" + c.Values.F("Affliction Stat Reduction Per Stack (%)").ToString("0.##") + "%</style> and adding <style=cIsHealth>" + c.Values.F("Affliction Curse Per Stack (%)").ToString("0.##") + "% health curse</style> per Affliction while not under the effect of the Tonic.";
            if (c.Values.Enabled.Value) Uncommon.UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(RoR2.CharacterBody), nameof(RoR2.CharacterBody.RecalculateStats)), transpiler: new HarmonyMethod(typeof(SpinelTonic), nameof(Stats)));
        }
        /// <summary>
        /// Converts a setting into the form the replaced constant had. Armour (3) stays flat, and
        /// the affliction reduction (6) becomes a remaining fraction, with 5% giving 0.95. The
        /// curse (7) becomes a plain fraction, with 10% giving 0.1, and the rest become
        /// multipliers, with 50% giving 1.5. The native constant is returned while the config is
        /// inactive.
        /// </summary>
        private static float Stat(float native, int stat)
        {
            if (!c.Values.Active) return native;
            // The order matches the indexes the transpiler emits.
            string[] keys = { "Maximum Health Increase (%)", "Attack Speed Increase (%)", "Movement Speed Increase (%)", "Armour Increase", "Damage Increase (%)", "Regeneration Increase (%)", "Affliction Stat Reduction Per Stack (%)", "Affliction Curse Per Stack (%)" };
            float value = c.Values.F(keys[stat]);
            return stat == 3 ? value : stat == 6 ? Mathf.Clamp01(1f - value / 100f) : stat == 7 ? value / 100f : 1f + value / 100f;
        }
        private static IEnumerable<CodeInstruction> Stats(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(input);
            int buff = LunarConfigSupport.ItemLocal(code, "TonicBuff"), affliction = LunarConfigSupport.ItemLocal(code, "TonicAffliction");
            int activeStart = -1, activeEnd = -1;
            // Takes the first load of the buff count that is followed by a brfalse. The active
            // block runs from after that branch up to the instruction carrying its target label;
            // if none is found, no buff constant is rewritten.
            for (int i = 0; buff >= 0 && i + 1 < code.Count; i++) if (LunarConfigSupport.LocalIndex(code[i]) == buff && (code[i + 1].opcode == OpCodes.Brfalse || code[i + 1].opcode == OpCodes.Brfalse_S) && code[i + 1].operand is Label label) { activeStart = i + 2; activeEnd = code.FindIndex(activeStart, ins => ins.labels.Contains(label)); break; }
            for (int i = 0; i < code.Count; i++)
            {
                // The original constant is emitted first, so the appended index and call take it
                // as Stat's native argument and leave the replacement on the stack.
                yield return code[i];
                int index = -1;
                // Buff constants are recognised only inside the active block. Elsewhere, a .95 or
                // .1 constant directly followed by a load of the affliction count maps to index 6
                // or 7.
                if (code[i].opcode == OpCodes.Ldc_R4 && activeStart >= 0 && i >= activeStart && i < activeEnd)
                {
                    float value = (float)code[i].operand;
                    // Every ldc.r4 in the block equal to one of these vanilla values is rewritten,
                    // following the key order: 1.5 health, 1.7 attack speed, 1.3 movement speed,
                    // 20 armour, 2 damage, 4 regeneration.
                    index = value == 1.5f ? 0 : value == 1.7f ? 1 : value == 1.3f ? 2 : value == 20f ? 3 : value == 2f ? 4 : value == 4f ? 5 : -1;
                }
                else if (affliction >= 0 && i + 1 < code.Count && LunarConfigSupport.LocalIndex(code[i + 1]) == affliction)
                    index = code[i].LoadsConstant(.95f) ? 6 : code[i].LoadsConstant(.1f) ? 7 : -1;
                if (index < 0) continue;
                yield return new CodeInstruction(OpCodes.Ldc_I4, index);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SpinelTonic), nameof(Stat)));
            }
        }
    }
}
