/*
 * Raises each teleporter boss's selection weight by the number of distinct bosses other than it
 * seen on earlier stages of the run. An IL hook routes the choice given to the first
 * single-argument AddChoice in SetNextSpawnAsBoss through Weight. A postfix on Spawn records
 * successful teleporter boss spawns for the current stage. AdvanceStage folds those into the run
 * totals once Stage.instance changes, and run start resets all state.
 */
namespace Tweaks.Directors;

using BepInEx.Configuration;
using HarmonyLib;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using Config;

internal static class TeleporterBossVariety {
    private static ConfigEntry<bool> enabled;
    private static ILHook hook;
    private static readonly Dictionary<SpawnCard, int> appearances = [];
    private static readonly HashSet<SpawnCard> thisStage = [];
    private static Stage stage;
    private static int total;
    internal static void Init() {
        enabled = ConfigManager.BindBool("Directors - Teleporter Bosses", "Increase Other Boss Weights", true, "Each different teleporter boss spawned on a stage adds 1 to every other boss's selection weight for future stages. Stage restrictions are preserved. Vanilla: false.");
        Run.onRunStartGlobal += _ => { appearances.Clear(); thisStage.Clear(); stage = null; total = 0; };
        hook = new(AccessTools.Method(typeof(CombatDirector), "SetNextSpawnAsBoss"), il => {
            var cursor = new ILCursor(il);
            // Ldarg_0 pushes the director beside the ChoiceInfo already on the stack, and Weight
            // returns the adjusted choice for AddChoice to consume. If the call is not found, an
            // exception is thrown instead of patching the wrong IL.
            if (!cursor.TryGotoNext(i => i.Operand is Mono.Cecil.MethodReference reference && reference.Name == "AddChoice" && reference.Parameters.Count == 1)) throw new System.InvalidOperationException("Teleporter boss choice IL not found.");
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate(Weight);
        });
        var harmony = new Harmony("melreVex.TeleporterBossVariety");
        harmony.Patch(typeof(CombatDirector).GetMethods().Single(m => m.Name == "Spawn" && m.GetParameters()[0].ParameterType == typeof(SpawnCard)), postfix: new(typeof(TeleporterBossVariety), nameof(Spawned)));
    }
    private static bool IsTeleporter(CombatDirector director) => TeleporterInteraction.instance && TeleporterInteraction.instance.bossDirector == director;
    private static WeightedSelection<DirectorCard>.ChoiceInfo Weight(WeightedSelection<DirectorCard>.ChoiceInfo choice, CombatDirector director) {
        // Example: if boss A spawned on two stages and boss B on one, total is 3, so A gains 1, B
        // gains 2 and unseen bosses gain 3. Only the weights of choices already offered change, so
        // stage restrictions hold.
        if (ConfigManager.Get(enabled) && IsTeleporter(director)) { AdvanceStage(); appearances.TryGetValue(choice.value.GetSpawnCard(), out int own); choice.weight += total - own; }
        return choice;
    }
    private static void Spawned(CombatDirector __instance, SpawnCard spawnCard, bool __result) {
        if (!__result || !ConfigManager.Get(enabled) || !IsTeleporter(__instance) || !spawnCard) return;
        // The HashSet counts a boss once per stage, however often it spawns there.
        AdvanceStage(); thisStage.Add(spawnCard);
    }
    private static void AdvanceStage() {
        if (ReferenceEquals(stage, Stage.instance)) return;
        foreach (var spawn in thisStage) { appearances.TryGetValue(spawn, out int count); appearances[spawn] = count + 1; total++; }
        thisStage.Clear(); stage = Stage.instance;
    }
}
