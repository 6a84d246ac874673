/*
 * Makes the on-hit explosion configurable by rewriting GlobalEventManager.OnHitAllProcess. Config
 * helpers skip the explosion when the trigger-chance roll fails, replace the 0.6 damage literal
 * and the 1.5 and 2.5 radius literals, and assign the proc coefficient; each is tagged "Behemoth".
 * A transpiler then routes the blast's proc-chain mask through Mask.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using static RaldaLio.ReflectionTools;

namespace Tweaks.Items.Legendary {
/// <summary>Brilliant Behemoth defaults with configurable explosion damage, area and chance.</summary>
internal static class BrilliantBehemoth {
const string Events = "RoR2.GlobalEventManager";
static UncommonConfig c;
internal static void Init() {
    c = RareItemSupport.Config("Brilliant Behemoth", "Behemoth");
    c.Pair("Damage (%)", 60, 20, "Explosion damage relative to the triggering hit. Vanilla: 60%, no damage stacking.");
    c.Pair("Radius", 4, 2.5f, "Explosion radius in metres, scaled by the triggering proc coefficient. Vanilla: 4 +2.5 per stack.");
    c.Pair("Trigger Chance (%)", 100f, 0f, "Chance for an attack to explode. Vanilla: 100%.");
    c.Suppress(Events, "OnHitAllProcess",
        () => c.Count(UncommonNative.Source) > 0 &&
            !UncommonItemSupport.Roll(c.Total("Trigger Chance (%)", c.Count(UncommonNative.Source)), UncommonNative.Source));
    c.Pair("Proc Coefficient", 0, 0, "Explosion proc coefficient. Vanilla: 0.");
    // Damage is stored as a percentage, so the default 60 becomes 0.6, the value of the literal it
    // replaces.
    c.Literal(Events, "OnHitAllProcess", 0.6f, () => c.Total("Damage (%)", c.Count(UncommonNative.Source)) / 100f, "Behemoth");
    // Radius is the total at one stack, so the base literal becomes Radius minus the per-stack
    // value. The defaults 4 and 2.5 give 1.5, the same as the native literal.
    c.Literal(Events, "OnHitAllProcess", 1.5f, () => c.F("Radius") - c.F("Radius Per Stack"), "Behemoth");
    c.Literal(Events, "OnHitAllProcess", 2.5f, () => c.F("Radius Per Stack"), "Behemoth");
    c.Assign(Events, "OnHitAllProcess", "procCoefficient",
        () => c.Total("Proc Coefficient", c.Count(UncommonNative.Source)), "Behemoth");
    if (c.Enabled.Value) UncommonItemSupport.Harmony.Patch(Method(typeof(GlobalEventManager), "OnHitAllProcess"),
        transpiler: new HarmonyMethod(typeof(BrilliantBehemoth), nameof(ChainIL)));
    c.Text(() => "All attacks explode in a " + c.V("Radius", "m", "cIsUtility") + " radius for " +
        c.V("Damage (%)", "%", "cIsDamage") + " of their damage.",
        () => "All attacks explode for bonus damage.");
}

/// <summary>
/// Passes every instruction through unchanged. After the first one that references a field named
/// Behemoth, it inserts a call to Mask just before the next store to procChainMask, so the stored
/// value goes through Mask. If no such store is found, it throws, so patching fails at load instead
/// of running without the change.
/// </summary>
static IEnumerable<CodeInstruction> ChainIL(IEnumerable<CodeInstruction> input) {
    bool area = false, done = false;
    foreach (CodeInstruction i in input) {
        if (area && !done && i.operand is System.Reflection.FieldInfo f &&
                f.Name == "procChainMask" && i.opcode == OpCodes.Stfld) {
            done = true;
            yield return new CodeInstruction(OpCodes.Call, Method(typeof(BrilliantBehemoth), nameof(Mask)));
        }
        yield return i;
        if (i.operand is System.Reflection.FieldInfo area_field && area_field.Name == "Behemoth") area = true;
    }
    if (!done) throw new System.InvalidOperationException("Behemoth proc-chain assignment missing.");
}
/// <summary>
/// Marks the explosion's own hits with the Behemoth proc; when inactive, the mask is returned
/// unchanged.
/// </summary>
static ProcChainMask Mask(ProcChainMask mask) { if (c.Active) mask.AddProc(ProcType.Behemoth); return mask; }
}}
