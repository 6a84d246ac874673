/*
 * Makes the shared-suffering item's infection cap, pooled damage share, pulse interval and pulse
 * proc coefficient configurable. Configure registers the values and the description, then, when
 * the item is enabled, postfixes the currentMax getter, adds read rules for the manager's pool
 * fraction and interval, and transpiles DealDamage so pulses read the proc coefficient. The static
 * config stored first is what both patches read.
 */
using System.Collections.Generic;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Items;
using RaldaLio;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Legendary
{
    internal static class NetworkedSuffering
    {
        private static LegendaryConfig config;

        internal static void Init() => LegendaryConfigSupport.Register("SharedSuffering", Configure);

        private static void Configure(LegendaryConfig c)
        {
            config = c;
            c.Pair("Maximum Infected Enemies", 4, 2,
                "Maximum simultaneously infected enemies.", 1);
            c.Number("Shared Damage (%)", 45,
                "Damage copied into the shared damage pool.", 1);
            c.Number("Damage Interval", 3,
                "Seconds between shared damage pulses.", 1);
            c.Number("Proc Coefficient", 0,
                "Proc coefficient of shared damage pulses.", 1);
            c.Describe(() => "Infect up to " +
                c.Values.V("Maximum Infected Enemies", "", "cIsUtility") +
                " enemies with a computer virus that duplicates <style=cIsDamage>" +
                c.Values.F("Shared Damage (%)").ToString("0.##") +
                "% of all damage taken</style> and sends it to a global damage pool. Every " +
                c.Values.F("Damage Interval").ToString("0.##") +
                " seconds, ALL infected enemies suffer <style=cIsDamage>100% pooled damage</style>.");
            if (!c.Values.Enabled.Value) return;
            UncommonItemSupport.Harmony.Patch(
                AccessTools.PropertyGetter(typeof(SharedSufferingItemBehaviour), "currentMax"),
                postfix: new HarmonyMethod(typeof(NetworkedSuffering), nameof(Targets)));
            // Unit 100 turns the stored percentage into a fraction: 45 becomes 0.45 wherever
            // SendToDamagePool reads _damageSentToPool.
            c.FieldValue("RoR2.SharedSufferingManager", "_damageSentToPool",
                "Shared Damage (%)", 100,
                "SendToDamagePool");
            c.FieldValue("RoR2.SharedSufferingManager", "_damageInterval",
                "Damage Interval", 1,
                "get_isApproachingDamageTime", "FixedUpdate");
            UncommonItemSupport.Harmony.Patch(
                ReflectionTools.Method(typeof(SharedSufferingManager), "DealDamage"),
                transpiler: new HarmonyMethod(typeof(NetworkedSuffering), nameof(Proc)));
        }

        private static float Coefficient() => config.Values.Active ? config.Values.F("Proc Coefficient") : 0;

        /// <summary>
        /// Replaces a constant 0 stored into DamageInfo.procCoefficient with a call to Coefficient;
        /// other zero constants stay, because the instruction after the 0 must be that store.
        /// </summary>
        private static IEnumerable<CodeInstruction> Proc(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count; i++)
            {
                if (i + 1 < code.Count && code[i].opcode == System.Reflection.Emit.OpCodes.Ldc_R4 &&
                    Equals(code[i].operand, 0f) && code[i + 1].StoresField(
                        AccessTools.Field(typeof(DamageInfo), nameof(DamageInfo.procCoefficient))))
                {
                    code[i].opcode = System.Reflection.Emit.OpCodes.Call;
                    code[i].operand = AccessTools.Method(typeof(NetworkedSuffering), nameof(Coefficient));
                }
                yield return code[i];
            }
        }

        /// <summary>
        /// The result is rounded and clamped at zero because the getter returns an int; while
        /// inactive, the game's own value is kept.
        /// </summary>
        private static void Targets(SharedSufferingItemBehaviour __instance, ref int __result)
        {
            if (config.Values.Active)
                __result = Mathf.Max(0, Mathf.RoundToInt(
                    config.Values.Total("Maximum Infected Enemies", __instance.stack)));
        }
    }
}
