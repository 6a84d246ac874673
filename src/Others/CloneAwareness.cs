/*
 * Gives AI-driven player-team allies carrying the gummy clone or ghost item unlimited enemy search
 * and sight range. Init installs two Harmony patches at startup: a prefix that rewrites the
 * arguments of BaseAI.FindEnemyHurtBox, and a transpiler for every HasLOS method that passes each
 * vision-distance read through VisionRange. Both consult Applies on every call, so other AIs keep
 * their original values.
 */
using BepInEx.Configuration;
using Config;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Others
{
    internal static class CloneAwareness
    {
        private static ConfigEntry<bool> enabled;
        internal static void Init()
        {
            enabled = ConfigManager.BindStartupBool(
                "Other - Allied Clones",
                "Map-wide Enemy Awareness",
                true,
                "Allied Goobo clones and ghosts can find enemies anywhere on the map, including behind them and through walls. Attack ranges and terrain obstruction still apply. Restart to apply.");
            if (!enabled.Value) return;

            Harmony harmony = new Harmony("quameTia.sybeVia.CloneAwareness");
            harmony.Patch(ReflectionTools.Method(typeof(BaseAI), "FindEnemyHurtBox", new[] { typeof(float), typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CloneAwareness), nameof(BeforeSearch)));
            // Every declared instance method named HasLOS, public or not, is patched, so all
            // overloads get the same rewrite.
            foreach (MethodInfo method in typeof(BaseAI).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                if (method.Name == "HasLOS") harmony.Patch(method, transpiler: new HarmonyMethod(typeof(CloneAwareness), nameof(VisionRangeIL)));
        }

        /// <summary>
        /// Qualifies only on the server with the setting on, for a player-team master with an
        /// inventory, a body not under player control, and at least one GummyCloneIdentifier or
        /// Ghost; any missing piece returns false.
        /// </summary>
        private static bool Applies(BaseAI ai)
        {
            if (!NetworkServer.active || !ConfigManager.Get(enabled) || !ai) return false;
            CharacterMaster master = ai.GetComponent<CharacterMaster>();
            if (!master || master.teamIndex != TeamIndex.Player || !master.inventory) return false;
            CharacterBody body = master.GetBody();
            return body && !body.isPlayerControlled &&
                (master.inventory.GetItemCountEffective(DLC1Content.Items.GummyCloneIdentifier) > 0 ||
                 master.inventory.GetItemCountEffective(RoR2Content.Items.Ghost) > 0);
        }

        /// <summary>
        /// Harmony binds __0 to __2 to the arguments by position; being ref, the original, which
        /// always runs, sees an infinite float, the first flag true and the second false.
        /// </summary>
        private static void BeforeSearch(BaseAI __instance, ref float __0, ref bool __1, ref bool __2)
        {
            if (!Applies(__instance)) return;
            __0 = float.PositiveInfinity;
            __1 = true;
            __2 = false;
        }

        private static float VisionRange(float native, BaseAI ai) => Applies(ai) ? float.PositiveInfinity : native;

        /// <summary>
        /// Right after a visionDistance field or getter read the float sits on the stack; ldarg_0
        /// pushes the BaseAI instance and VisionRange consumes both, leaving infinity or the
        /// original value, e.g. 90 stays 90.
        /// </summary>
        private static IEnumerable<CodeInstruction> VisionRangeIL(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                bool fieldRead = instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field &&
                    field.DeclaringType == typeof(CharacterBody) && field.Name == "visionDistance";
                bool propertyRead = (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                    instruction.operand is MethodInfo method && method.DeclaringType == typeof(CharacterBody) &&
                    method.Name == "get_visionDistance";
                if (fieldRead || propertyRead)
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, ReflectionTools.Method(typeof(CloneAwareness), nameof(VisionRange)));
                }
            }
        }
    }
}
