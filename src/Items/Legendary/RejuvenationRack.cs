/*
 * Scales the healing-increase stack count inside HealthComponent.Heal by a configured percentage.
 * Configure adds the setting and, when the item is enabled, installs the RackIL transpiler.
 * RackCount then reads the stored config on every heal.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Tweaks.Items.Uncommon;
using UnityEngine;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary
{
    internal static class RejuvenationRack
    {
        private const string Body = "RoR2.CharacterBody", Health = "RoR2.HealthComponent", Events = "RoR2.GlobalEventManager";
        private static LegendaryConfig rack;

        internal static void Init() => LegendaryConfigSupport.Register("IncreaseHealing", Configure);

        private static void Configure(LegendaryConfig c)
        {
            UncommonConfig probe = c.Values;
            c.Number("Healing Increase (%)", 1f, "Multiplier added to healing per stack.", 100f);
            bool enabled = probe.Enabled.Value;
            if (enabled) UncommonItemSupport.Harmony.Patch(Method(typeof(RoR2.HealthComponent), "Heal", new System.Type[] { typeof(float), typeof(RoR2.ProcChainMask), typeof(bool) }), null, null,
                new HarmonyMethod(typeof(RejuvenationRack), nameof(RackIL)), null);
            rack = c;
        }

        /// <summary>
        /// After each reference to a field named increaseHealing, the next conv.r4 is followed by a
        /// call to RackCount. That call takes the converted float off the stack and pushes the
        /// scaled one. The flag then clears, so each reference gets at most one call.
        /// </summary>
        private static IEnumerable<CodeInstruction> RackIL(IEnumerable<CodeInstruction> input)
        {
            bool count = false;
            foreach (var ins in input)
            {
                yield return ins;
                object op = ins.operand;
                if (op is FieldInfo f && f.Name == "increaseHealing") count = true;
                else if (count && ins.opcode == OpCodes.Conv_R4)
                {
                    yield return new CodeInstruction(OpCodes.Call, Method(typeof(RejuvenationRack), nameof(RackCount)));
                    count = false;
                }
            }
        }

        /// <summary>
        /// Example: 2 stacks at 150 gives 3. An inactive config leaves n unchanged.
        /// </summary>
        private static float RackCount(float n) => rack.Values.Active ? n * rack.Values.F("Healing Increase (%)") / 100f : n;
    }
}
