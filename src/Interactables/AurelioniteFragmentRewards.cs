/*
 * Stops Aurelionite Fragment reward pickers from forcing Seekers of the Storm choices. When the
 * startup setting is on, Init patches the Halcyon shrine's DropRewards and the fragment spawn
 * helper's Spawn with one shared transpiler. The transpiler sends each method's single
 * forced-Storm option call to Options instead. Options takes the same four arguments in the same
 * order, so the stack the game prepared still fits, and it picks the ordinary drop-table
 * generator.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Config;
using Tweaks.Stages;
using RaldaLio;

namespace Tweaks.Interactables;

internal static class AurelioniteFragmentRewards
{
    private static ConfigEntry<bool> enabled;

    internal static void Init()
    {
        enabled = ConfigManager.BindStartupBool("Interactables - Aurelionite Fragments", "Remove Storm Item Bias", true,
            "Remove guaranteed Seekers of the Storm choices from Aurelionite Fragments. All choices use their normal reward pool, including eligible expansion items. Applies to Halcyon Shrines and this mod's fixed fragments. Restart to apply.");
        // Patches are applied only here, so turning the setting on later changes nothing until a
        // restart.
        if (!enabled.Value) return;

        Harmony harmony = new Harmony("quameTia.sybeVia.AurelioniteFragmentRewards");
        harmony.Patch(ReflectionTools.Method(typeof(HalcyoniteShrineInteractable), nameof(HalcyoniteShrineInteractable.DropRewards)), transpiler: new HarmonyMethod(typeof(AurelioniteFragmentRewards), nameof(ReplaceForcedChoices)));
        harmony.Patch(ReflectionTools.Method(typeof(AurelioniteFragmentSpawnHelper), nameof(AurelioniteFragmentSpawnHelper.Spawn)), transpiler: new HarmonyMethod(typeof(AurelioniteFragmentRewards), nameof(ReplaceForcedChoices)));
    }

    private static IEnumerable<CodeInstruction> ReplaceForcedChoices(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo forced = ReflectionTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm));
        MethodInfo replacement = ReflectionTools.Method(typeof(AurelioniteFragmentRewards), nameof(Options));
        int replaced = 0;
        List<CodeInstruction> output = new();
        foreach (CodeInstruction instruction in instructions)
        {
            // The opcode is set to Call because Options is static, whatever call form the original
            // instruction used.
            if (instruction.Calls(forced))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replaced++;
            }
            output.Add(instruction);
        }
        // A body with no matching call, or with more than one, makes the Patch call in Init throw
        // instead of leaving a partly rewritten method.
        if (replaced != 1) throw new InvalidOperationException("Expected one forced-Storm fragment reward call; found " + replaced + ".");
        return output;
    }

    private static PickupPickerController.Option[] Options(int count, PickupDropTable normal, PickupDropTable storm, Xoroshiro128Plus rng)
    {
        // On the ordinary path the storm table is ignored. If the entry reads false, the original
        // forced-Storm generator runs with the same arguments.
        return ConfigManager.Get(enabled)
            ? PickupPickerController.GenerateOptionsFromDropTable(count, normal, rng)
            : PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm(count, normal, storm, rng);
    }
}
