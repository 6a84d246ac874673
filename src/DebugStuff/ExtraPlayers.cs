/*
 * Makes the run count extra players for debugging. A postfix adds Count to every
 * participatingPlayerCount result. A transpiler redirects that getter's calls inside the
 * difficulty recalculation to SimulatedCount, which uses the number of
 * PlayerCharacterMasterController instances plus Count. Both paths check Active, so nothing
 * changes unless the global debug options and this toggle are on.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;
using BindingFlags = System.Reflection.BindingFlags;
using FieldInfo = System.Reflection.FieldInfo;
using MethodInfo = System.Reflection.MethodInfo;
using OpCodes = System.Reflection.Emit.OpCodes;

namespace Tweaks.DebugStuff {
    internal static class ExtraPlayers {
        static BepInEx.Configuration.ConfigEntry<bool> enabled;
        static BepInEx.Configuration.ConfigEntry<int> players;
        static bool loggedDifficultyCount;

        internal static void Init() {
            enabled = Config.ConfigManager.BindBool("Debug - Extra Players", "Simulate Extra Players", true,
                "Treat the run as though additional players were connected. Affects normal difficulty and player-count scaling.", false);
            players = Config.ConfigManager.Bind("Debug - Extra Players", "Additional Players", 2,
                new BepInEx.Configuration.ConfigDescription("Extra players counted by the run. Default.", new BepInEx.Configuration.AcceptableValueRange<int>(0, 15)), false);

            var harmony = new Harmony("quameTia.sybeVia.Debug.ExtraPlayers");
            harmony.Patch(AccessTools.PropertyGetter(typeof(Run), nameof(Run.participatingPlayerCount)),
                postfix: new HarmonyMethod(typeof(ExtraPlayers), nameof(AfterPlayerCount)));
            harmony.Patch(AccessTools.Method(typeof(Run), "RecalculateDifficultyCoefficentInternal"),
                transpiler: new HarmonyMethod(typeof(ExtraPlayers), nameof(DifficultyPlayerCount)));
        }

        /// <summary>
        /// Before Init runs, enabled is null, so Active is false.
        /// </summary>
        internal static bool Active => enabled != null && Config.ConfigManager.DebugOptionsEnabled && Config.ConfigManager.Get<bool>(enabled);
        /// <summary>
        /// The config range limits Count to 0 through 15, and it reads 0 before Init runs.
        /// </summary>
        internal static int Count => players != null ? Config.ConfigManager.Get<int>(players) : 0;

        static void AfterPlayerCount(ref int __result) {
            // For example, one real participant with Count at 2 gives 3.
            if (Active) __result += Count;
        }

        /// <summary>
        /// The Run parameter takes the instance the original getter call would have consumed, which
        /// keeps the evaluation stack balanced; it is otherwise unused.
        /// </summary>
        static int SimulatedCount(Run run) {
            int connected = PlayerCharacterMasterController.instances.Count;
            if (!Active) return connected;
            // The flag is static and never reset, so the message appears once per process.
            if (!loggedDifficultyCount) {
                loggedDifficultyCount = true;
                RaldaLio.Log.Info($"Extra Players: difficulty scaling uses {connected} connected + {Count} simulated player(s).");
            }
            return connected + Count;
        }

        static IEnumerable<CodeInstruction> DifficultyPlayerCount(IEnumerable<CodeInstruction> instructions) {
            var getter = AccessTools.PropertyGetter(typeof(Run), nameof(Run.participatingPlayerCount));
            var simulated = AccessTools.Method(typeof(ExtraPlayers), nameof(SimulatedCount));
            foreach (var instruction in instructions) {
                // Calls matches both call and callvirt to the getter. The opcode becomes Call
                // because the replacement is static, and all other instructions pass through
                // unchanged.
                if (instruction.Calls(getter)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = simulated;
                }
                yield return instruction;
            }
        }
    }
}
