/*
 * Guards the logbook's item-lore check so that a null or empty lore token reads as unregistered
 * instead of being passed to the language lookup. Init installs a transpiler that turns each call
 * to Language.TokenIsRegistered(string) into a static call to HasRegisteredLore. The helper takes
 * the Language instance as its first argument, so the values already on the stack still match.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using RoR2.UI.LogBook;

namespace Tweaks.ModCompatibility;

internal static class LogbookMissingLore
{
    internal static void Init()
    {
        new Harmony("quameTia.sybeVia.LogbookMissingLore")
            .Patch(AccessTools.Method(typeof(LogBookController), "IsEntryPickupItemWithoutLore"), transpiler: new HarmonyMethod(typeof(LogbookMissingLore), nameof(GuardLoreLookup)));
    }

    private static IEnumerable<CodeInstruction> GuardLoreLookup(IEnumerable<CodeInstruction> instructions)
    {
        var registered = AccessTools.Method(typeof(Language), nameof(Language.TokenIsRegistered), new[] { typeof(string) });
        var safeLookup = AccessTools.Method(typeof(LogbookMissingLore), nameof(HasRegisteredLore));
        var found = false;
        foreach (var instruction in instructions)
        {
            // The opcode becomes Call because the helper is static, whether the original was call
            // or callvirt.
            if (instruction.Calls(registered))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = safeLookup;
                found = true;
            }
            yield return instruction;
        }
        // With no match the method is left unchanged, and the only trace is this warning.
        if (!found)
            RaldaLio.Log.Warning("Logbook: no language lookup found in the item lore check.");
    }

    private static bool HasRegisteredLore(Language language, string token) => !string.IsNullOrEmpty(token) && language.TokenIsRegistered(token);
}
