/*
 * Changes the rechargeable-jump item: it adjusts the maximum jump count and the recharge time
 * through Harmony handlers on the game's jump behaviour, and it rewrites the armour bonus for
 * unused jumps inside CharacterBody.RecalculateStats. Init must run first, because it builds the
 * shared config `c` that every handler reads. The patches are applied only when the config is
 * enabled, while the item text is registered either way. Each handler leaves the game's result
 * alone unless the body holds at least one of the item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;
using RaldaLio;

namespace Tweaks.Items.Hallowed
{
    internal static class EarthboundVessel
    {
        private static UncommonConfig c;
        internal static void Init()
        {
            // Ensure is called before anything touches UncommonItemSupport.Harmony or Patch below.
            UncommonItemSupport.Ensure();
            c = new UncommonConfig("Earthbound Vessel", "RechargeableJump", true, "Hallowed");
            c.Pair("Armour Per Unused Jump", 7f, 0f, "Armour per remaining rechargeable jump. Vanilla: 5.");
            c.Pair("Extra Jumps", 3f, 2f, "Rechargeable extra jumps. Vanilla: 3 +2 per stack.");
            c.N("Jump Recharge Time", 5f, "Seconds grounded to restore one jump. Vanilla: 5.", .01f);
            c.N("Recharge Speed Per Stack (%)", 25f, "Additional recharge speed per extra stack, using vanilla hyperbolic timing. Vanilla: 25%.");
            if (c.Enabled.Value)
            {
                // The behaviour type is looked up by name in the game assembly, so the handlers
                // below receive it as a plain object.
                var b = typeof(CharacterBody).Assembly.GetType("RoR2.Items.RechargeableJumpItemBehaviour");
                UncommonItemSupport.Patch(b, "GetMaxRechargableJumpCount", typeof(EarthboundVessel), null, "Maximum");
                UncommonItemSupport.Patch(b, "GetRechargeTime", typeof(EarthboundVessel), null, "Recharge");
                UncommonItemSupport.Patch(b, "OnEnable", typeof(EarthboundVessel), null, "Enable");
                UncommonItemSupport.Harmony.Patch(ReflectionTools.Method(typeof(CharacterBody), "RecalculateStats"), transpiler: new HarmonyMethod(typeof(EarthboundVessel), "ArmourIL"));
            }
            // Both strings are built inside lambdas, so they are put together from the config
            // values each time the text is asked for, not once here.
            c.Text(() => "Gain " + c.V("Extra Jumps") + " extra jumps that recharge while grounded. Restore a jump every <style=cIsUtility>" + c.F("Jump Recharge Time").ToString("0.##") + " seconds</style> <style=cStack>(-" + c.F("Recharge Speed Per Stack (%)").ToString("0.##") + "% per stack)</style>. Gain " + c.V("Armour Per Unused Jump", " armour", "cIsHealing") + " per unused extra jump.",
                   () => "Gain rechargeable extra jumps and armour for each unused jump.");
        }

        /// <summary>
        /// Returns null when the behaviour is not a Component.
        /// </summary>
        private static CharacterBody Body(object behaviour) => (behaviour as Component)?.GetComponent<CharacterBody>();
        private static void Maximum(object __instance, ref int __result)
        {
            int count = c.Count(Body(__instance));
            // The configured total is rounded to the nearest whole jump and held at zero or more.
            if (count > 0) __result = Mathf.Max(0, Mathf.RoundToInt(c.Total("Extra Jumps", count)));
        }
        private static void Recharge(object __instance, ref float __result)
        {
            int count = c.Count(Body(__instance));
            // The base recharge time is scaled by the game's hyperbolic coefficient for the stack
            // count, so extra stacks shorten the time without ever reaching zero.
            if (count > 0) __result = c.F("Jump Recharge Time") * Util.GetHyperbolicReductionCoefficient(count, 0f, c.F("Recharge Speed Per Stack (%)"));
        }
        private static void Enable(object __instance)
        {
            var body = Body(__instance);
            // Runs only on the server, for a body that holds the item and has a CharacterMotor.
            if (!NetworkServer.active || c.Count(body) == 0 || !body.characterMotor) return;
            // Seeds both jump buffs from the base Extra Jumps value, not from a stack-scaled
            // total.
            int value = Mathf.Max(0, Mathf.RoundToInt(c.F("Extra Jumps")));
            body.SetBuffCount(DLC4Content.Buffs.RechargeableExtraJump.buffIndex, value);
            body.SetBuffCount(DLC4Content.Buffs.RechargeableExtraJumpCounter.buffIndex, value);
        }

        /// <summary>
        /// The patched IL hands over the game's armour term, which is 5 × unused jumps. Dividing by
        /// 5 recovers the jump count before it is scaled by the configured per-jump total. For
        /// example, 3 unused jumps give 15 / 5 = 3, and a total of 7 turns that into 21.
        /// </summary>
        private static float Armour(float native, CharacterBody b) => c.Count(b) > 0 ? native / 5f * c.Total("Armour Per Unused Jump", c.Count(b)) : native;
        private static IEnumerable<CodeInstruction> ArmourIL(IEnumerable<CodeInstruction> input)
        {
            var lines = input.ToList();
            int changed = 0;
            // Starts at 1 so that i-1 is valid, and stops while i+3 is still in range.
            for (int i = 1; i + 3 < lines.Count; i++)
            {
                // Matches the armor getter call, the constant 5, one instruction, a multiply and a
                // float conversion, which is the spot where the unused-jump count turns into
                // armour.
                if (lines[i].LoadsConstant(5L) && lines[i-1].operand is MethodInfo get && get.Name == "get_armor" &&
                    lines[i+2].opcode == OpCodes.Mul && lines[i+3].opcode == OpCodes.Conv_R4)
                {
                    // The inserted ldarg_0 pushes the CharacterBody. The call then takes the
                    // converted float and the body, and leaves Armour's result in place of the
                    // float.
                    lines.InsertRange(i + 4, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(EarthboundVessel), nameof(Armour))) });
                    changed++;
                    // Skips past the four matched instructions and the two inserted ones.
                    i += 5;
                }
            }
            // Patching fails loudly unless exactly one site matched.
            if (changed != 1) throw new System.InvalidOperationException("Earthbound Vessel armour anchor changed: " + changed);
            return lines;
        }
    }
}
