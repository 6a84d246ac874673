/*
 * Registers configuration for the CrippleWard equipment and, if it is enabled, patches the game
 * through Harmony. A postfix on the deployable-limit lookup sets how many effigies may be placed.
 * A transpiler on stat recalculation wraps the Cripple debuff's constants in calls that swap in
 * configured values. Every patch reads the shared config each time it runs and leaves native
 * behaviour when the config is not active.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace Tweaks.Items.Lunar
{
    internal static class EffigyOfGrief
    {
        /// <summary>
        /// Set in Configure before either patch is installed, and read by every patched call.
        /// </summary>
        static LunarConfig c;
        internal static void Init() => LunarConfigSupport.RegisterEquipment("CrippleWard", Configure);
        static void Configure(LunarConfig config)
        {
            c = config;
            c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/CrippleWard"));
            c.Literal("RoR2.EquipmentSlot", "FireCrippleWard", 1000f, "Placement Range");
            c.Number("Maximum Effigies", 5f, "Maximum placed effigies per player. The oldest is replaced at the limit."); c.Number("Movement Speed Reduction (%)", 50f, "Movement-speed reduction from Cripple. Also affects other sources of this same debuff."); c.Number("Armour Reduction", 20f, "Armour removed by Cripple. Also affects other sources of this same debuff.");
            c.EquipmentDescription = () => "ALL characters within the effigy are <style=cIsHealth>slowed by " + c.Values.F("Movement Speed Reduction (%)").ToString("0.##") + "%</style> and have their <style=cIsHealth>armour reduced by " + c.Values.F("Armour Reduction").ToString("0.##") + "</style>. Can place up to <style=cIsUtility>" + c.Values.F("Maximum Effigies").ToString("0") + "</style>.";
            // Patching depends on Enabled at configure time; Active is still checked on every
            // call.
            if (c.Values.Enabled.Value)
            {
                Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(CharacterMaster), "GetDeployableSameSlotLimit"), postfix: new HarmonyMethod(typeof(EffigyOfGrief), nameof(Limit)));
                Tweaks.Items.Uncommon.UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(EffigyOfGrief), nameof(Stats)));
            }
        }
        /// <summary>
        /// Other slots keep the game's value; 4.6 effigies rounds to 5, and negatives clamp to 0.
        /// </summary>
        static void Limit(DeployableSlot slot, ref int __result) { if (c.Values.Active && slot == DeployableSlot.CrippleWard) __result = Mathf.Max(0, Mathf.RoundToInt(c.Values.F("Maximum Effigies"))); }
        /// <summary>
        /// A 50% reduction gives 1/(1-0.5)-1 = 1, and 75% gives 3. The Max guard avoids division by
        /// zero at 100%.
        /// </summary>
        static float Slow(float native) => c.Values.Active ? 1f / Mathf.Max(0.0001f, 1f - c.Values.F("Movement Speed Reduction (%)") / 100f) - 1f : native;
        static float Armour(float native) => c.Values.Active ? c.Values.F("Armour Reduction") : native;
        static IEnumerable<CodeInstruction> Stats(IEnumerable<CodeInstruction> input)
        {
            var code = new List<CodeInstruction>(input); bool cripple = false;
            // After a Cripple field reference, the next constant 1 or 20 is emitted first, then a
            // call that consumes it and returns the replacement. The flag then clears, so only one
            // constant is replaced per reference.
            for (int i=0;i<code.Count;i++) { var ins=code[i]; if (ins.operand is FieldInfo f && f.Name=="Cripple") cripple=true; yield return ins;
                if (cripple && ins.LoadsConstant(1d)) { yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(EffigyOfGrief),nameof(Slow))); cripple=false; }
                else if (cripple && ins.LoadsConstant(20d)) { yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(EffigyOfGrief),nameof(Armour))); cripple=false; }
            }
        }
    }
}
