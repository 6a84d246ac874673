/*
 * Turns Lost Seer's Lenses into a chance to multiply a hit's damage instead of executing the
 * target. Init binds the settings and installs two IL hooks. The first zeroes the vanilla
 * execution item count inside HealthComponent.TakeDamageProcess and inserts ApplyVoidCrit at that
 * method's entry. The second lets Huntress' Flurry arrow-count check use the same roll. Every hook
 * reads the settings live through ConfigManager.Get, and the item text and Looking Glass stats are
 * built from the same values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using R2API;
using RoR2;
using Config;
using EntityStates.Huntress.HuntressWeapon;
using UnityEngine;
using UnityEngine.Networking;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace Tweaks.Items.Void;

// Replaces Lost Seer's Lenses' execution with a Void Crit roll in the damage and Flurry checks.
internal static class LostSeersLenses
{
    private const string Section = "Items - Void - Lost Seers Lenses";
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<float> chancePerStack, damagePercent;
    private static ConfigEntry<bool> affectBosses;
    private static ConfigEntry<bool> useCriticalDamageMultiplier;
    private static ConfigEntry<bool> triggerOnCritEffects;
    private static ConfigEntry<bool> affectedByLuck;
    private static ConfigEntry<float> damagePerAdditionalStack;
    /// <summary>
    /// Holds the impact effect prefab found by name on the first Void Crit; the flag below makes
    /// the catalog scan run only once, even when it finds nothing.
    /// </summary>
    private static GameObject voidCritImpactPrefab;
    private static bool searchedVoidCritImpact;

    internal static void Init()
    {
        enabled = ConfigManager.Bind(Section, "Enabled", true, "Replace Lost Seer's Lenses' execution with a Void Crit.");
        chancePerStack = ConfigManager.Bind(Section, "Void Crit Chance Per Stack (%)", 1f,
            "Chance per lens to trigger the Void Crit, before proc coefficient scaling.");
        damagePercent = ConfigManager.Bind(Section, "Void Crit Damage (%)", 1000f,
            "Total damage of a Void Crit, relative to the triggering hit (1000 = 10 times damage).");
        damagePerAdditionalStack = ConfigManager.Bind(Section, "Additional Void Crit Damage Per Stack (%)", 0f,
            "Added percentage points of Void Crit damage per additional Lens (default: 0%).");
        affectBosses = ConfigManager.BindBool(Section, "Affect Bosses", true, "Allow Void Crits against boss enemies.");
        useCriticalDamageMultiplier = ConfigManager.BindBool(Section, "Void Crit Uses Critical Damage Multiplier", true,
            "Apply the attacker's critical damage multiplier to a Void Crit, even if the triggering hit was not a normal critical strike.");
        triggerOnCritEffects = ConfigManager.BindBool(Section, "Void Crit Triggers On Crit Effects", true,
            "Treat a Void Crit as a critical strike for on-crit effects, even if the triggering hit was not a normal critical strike.");
        affectedByLuck = ConfigManager.BindBool(Section, "Void Crit Affected By Luck", true,
            "Use the attacker's luck for Void Crit chance rolls (including positive and negative luck).");

        // The hooks are attached whatever Enabled holds; each patched path checks Enabled again at
        // call time.
        IL.RoR2.HealthComponent.TakeDamageProcess += PatchDamage;
        IL.EntityStates.Huntress.HuntressWeapon.FireFlurrySeekingArrow.OnEnter += PatchFlurry;
        Debug.Log("[sybeVia] Lost Seer's Lenses: registered damage IL hook.");
        UpdateDescriptions();
        ConfigManager.EffectiveSettingsChanged += UpdateDescriptions;
        // The item index is resolved lazily and reported as -1 while the DLC1 item definition is
        // not available.
        Tweaks.ModCompatibility.LookingGlassStatRegistry.Register(
            () => (ItemIndex)(DLC1Content.Items.CritGlassesVoid ? (int)DLC1Content.Items.CritGlassesVoid.itemIndex : -1),
            "Kill chance", FormatLookingGlass);
    }
    /// <summary>
    /// Formats with at most two decimals and a dot separator, so 1.5f gives "1.5" and 2f gives "2".
    /// </summary>
    private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Base percentage plus the per-stack bonus for each lens past the first, floored at zero; with
    /// 1000 and 50, three lenses give 1000 + 2 × 50 = 1100%, an 11× multiplier.
    /// </summary>
    private static float VoidCritDamage(int stacks) => Mathf.Max(0f, ConfigManager.Get(damagePercent) + Mathf.Max(0, stacks - 1) * ConfigManager.Get(damagePerAdditionalStack));

    private static string FormatLookingGlass(int stacks, string text)
    {
        if (!ConfigManager.Get(enabled))
            return text;

        // Remove any remaining kill chance/execution lines.
        text = Regex.Replace(
            text,
            @"(?im)^.*(?:kill\s*chance|instant[ -]?kill|execution|execute).*?(?:\r?\n|$)",
            "");

        // Append the Void Crit values to Looking Glass' item description.
        float chance = Mathf.Clamp(ConfigManager.Get(chancePerStack) * stacks, 0f, 100f);
        // The displayed chance ignores proc coefficient, so it matches a hit with coefficient 1:
        // five lenses at 1% show 5%. A blank line separates the added stats from the text that
        // survived the regex.
        text = text.TrimEnd() + "\n\n";
        text = Tweaks.ModCompatibility.LookingGlassStatRegistry.AddValue(text, "Void Crit Chance", chance, "%", "#C968FF");
        text = Tweaks.ModCompatibility.LookingGlassStatRegistry.AddValue(text, "Void Crit Damage", VoidCritDamage(stacks), "%", "#E5C962");
        return text;
    }

    private static void UpdateDescriptions()
    {
        if (!ConfigManager.Get(enabled)) return;
        string chance = Number(Mathf.Max(0f, ConfigManager.Get(chancePerStack)));
        string damage = Number(Mathf.Max(0f, ConfigManager.Get(damagePercent)));
        string extraDamage = Number(ConfigManager.Get(damagePerAdditionalStack));
        string boss = ConfigManager.Get(affectBosses) ? "" : " (Doesn't affect bosses.)";
        string crit = ConfigManager.Get(useCriticalDamageMultiplier) && ConfigManager.Get(triggerOnCritEffects)
            ? " Void Crits scale with critical damage and trigger on-crit effects."
            : ConfigManager.Get(useCriticalDamageMultiplier) ? " Void Crits scale with critical damage."
            : ConfigManager.Get(triggerOnCritEffects) ? " Void Crits trigger on-crit effects." : "";
        string luck = ConfigManager.Get(affectedByLuck) ? " Void Crit chance is affected by luck." : "";
        LanguageAPI.Add("ITEM_CRITGLASSESVOID_PICKUP", "Gain a small chance to deal massive damage. <style=cIsVoid>Corrupts all Lens-Maker's Glasses.</style>");
        // The per-stack damage clause appears only for a non-zero bonus; the explicit plus sign is
        // added for positive values, while a negative value already carries its minus from Number.
        LanguageAPI.Add("ITEM_CRITGLASSESVOID_DESC", "<style=cIsDamage>" + chance + "% chance</style> <style=cStack>(+" + chance + "% per stack)</style> to deal a <style=cIsDamage>Void Crit</style> on hit for <style=cIsDamage>" + damage + "% damage</style>" + (ConfigManager.Get(damagePerAdditionalStack)==0 ? "" : " <style=cStack>(" + (ConfigManager.Get(damagePerAdditionalStack)>0 ? "+" : "") + extraDamage + "% per stack)</style>") + "." + boss + " <style=cIsVoid>Corrupts all Lens-Maker's Glasses.</style>");
    }

    // Huntress' Flurry decides on a critical arrow count; let a Void Crit roll count as critical there.
    private static void PatchFlurry(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        bool found = c.TryGotoNext(MoveType.After,
            i => i.OpCode == OpCodes.Ldfld && i.Operand is FieldReference field
                && field.Name == "isCrit"
                && field.DeclaringType.FullName == "EntityStates.Huntress.HuntressWeapon.FireSeekingArrow");
        if (!found)
        {
            Debug.LogError("[sybeVia] Lost Seer's Lenses: could not locate Flurry's critical arrow-count check.");
            return;
        }

        // The flag read from FireSeekingArrow.isCrit stays on the stack; pushing the state as well
        // lets the delegate consume both and leave a replacement bool in its place. Only the first
        // matching read is rewritten.
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<bool, FireFlurrySeekingArrow, bool>>(ShouldFireCritFlurry);
        Debug.Log("[sybeVia] Lost Seer's Lenses: Flurry Void Crit arrow-count hook installed.");
    }

    private static bool ShouldFireCritFlurry(bool normalCrit, FireFlurrySeekingArrow state)
    {
        // An existing crit, the tweak being off, on-crit effects being disabled or a missing state
        // all return the original flag unchanged.
        if (normalCrit || !ConfigManager.Get(enabled) || !ConfigManager.Get(triggerOnCritEffects) || state == null)
            return normalCrit;
        var body = state.characterBody;
        if (!body || !body.inventory || !DLC1Content.Items.CritGlassesVoid)
            return normalCrit;
        int count = body.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid);
        if (count <= 0)
            return normalCrit;
        // Unlike the damage roll, this chance is not scaled by proc coefficient: three lenses at
        // 1% give a 3% roll. Passing the master makes Util.CheckRoll apply that master's luck;
        // null rolls without luck.
        float chance = Mathf.Clamp(ConfigManager.Get(chancePerStack) * count, 0f, 100f);
        return Util.CheckRoll(chance, ConfigManager.Get(affectedByLuck) ? body.master : null);
    }

    private static void PatchDamage(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Matches the load of DLC1Content.Items.CritGlassesVoid directly followed by the
        // Inventory.GetItemCountEffective call, leaving the cursor just after the call while the
        // item count is on the stack.
        bool found = c.TryGotoNext(MoveType.After,
            i => i.OpCode == OpCodes.Ldsfld && i.Operand is FieldReference field
                && field.Name == "CritGlassesVoid" && field.DeclaringType.FullName.Contains("DLC1Content/Items"),
            i => i.OpCode == OpCodes.Callvirt && i.Operand is MethodReference method
                && method.Name == "GetItemCountEffective" && method.DeclaringType.FullName == "RoR2.Inventory");
        if (!found)
        {
            Debug.LogError("[sybeVia] Lost Seer's Lenses: could not locate vanilla execution roll. No damage patch installed.");
            return;
        }

        // Force the vanilla execution item count to zero when enabled.
        c.EmitDelegate<Func<int, int>>(count => ConfigManager.Get(enabled) ? 0 : count);

        // A new cursor starts at the method's first instruction, so ApplyVoidCrit runs at entry
        // with the HealthComponent (argument 0) and the DamageInfo (argument 1), and can scale the
        // damage before the rest of TakeDamageProcess reads it.
        ILCursor end = new ILCursor(il);
        end.Emit(OpCodes.Ldarg_0);
        end.Emit(OpCodes.Ldarg_1);
        end.EmitDelegate<Action<HealthComponent, DamageInfo>>(ApplyVoidCrit);
    }

    private static void ApplyVoidCrit(HealthComponent victim, DamageInfo damage)
    {
        // Runs only on the server and ignores rejected hits and hits without an attacker object;
        // attackers lacking a CharacterBody or inventory are skipped next.
        if (!NetworkServer.active || !ConfigManager.Get(enabled) || victim == null || damage == null || damage.rejected || !damage.attacker)
            return;
        var attacker = damage.attacker.GetComponent<CharacterBody>();
        if (!attacker || !attacker.inventory || !victim.body) return;
        if (!ConfigManager.Get(affectBosses) && victim.body.isBoss) return;
        int count = attacker.inventory.GetItemCountEffective(DLC1Content.Items.CritGlassesVoid);
        // Hits with a proc coefficient of zero or below never roll.
        if (count <= 0 || damage.procCoefficient <= 0f) return;
        // Chance scales with lens count and proc coefficient and is capped at 100: four lenses at
        // 1% on a hit with coefficient 0.5 give 2%.
        float chance = Mathf.Clamp(ConfigManager.Get(chancePerStack) * count * damage.procCoefficient, 0f, 100f);
        if (Util.CheckRoll(chance, ConfigManager.Get(affectedByLuck) ? attacker.master : null))
        {
            // The configured percentage becomes a multiplier; the default 1000% multiplies the hit
            // by 10.
            damage.damage *= VoidCritDamage(count) / 100f;
            bool normalCrit = damage.crit;
            bool critScaling = ConfigManager.Get(useCriticalDamageMultiplier);
            bool critEffects = ConfigManager.Get(triggerOnCritEffects);
            // A hit that is already critical keeps its normal crit handling; only non-critical
            // hits go through the combinations below.
            if (!normalCrit)
            {
                // Floored at 0.01 so the division below can never divide by zero or flip the sign.
                float multiplier = Mathf.Max(0.01f, attacker.critMultiplier);
                if (critEffects)
                {
                    // Marking the hit critical enables on-crit effects; when scaling is off, the
                    // damage is first divided by the multiplier so that the crit multiplier later
                    // applied to critical hits nets out.
                    damage.crit = true;
                    if (!critScaling)
                        damage.damage /= multiplier;
                }
                else if (critScaling)
                {
                    // Scaling without on-crit effects multiplies directly and leaves the hit
                    // non-critical: with a 2× multiplier and the default 10×, the hit deals 20×
                    // its original damage.
                    damage.damage *= multiplier;
                }
            }

            // Reuse the vanilla VoidSurvivor beam impact, found by name and without static references.
            SpawnVoidCritImpact(damage.position);
        }
    }

    private static void SpawnVoidCritImpact(Vector3 position)
    {
        // The flag is set before scanning, so a failed search is not repeated on later crits and
        // the warning is logged only once.
        if (!searchedVoidCritImpact)
        {
            searchedVoidCritImpact = true;
            for (int i = 0; i < EffectCatalog.effectCount; i++)
            {
                EffectDef def = EffectCatalog.GetEffectDef((EffectIndex)i);
                if (def != null && def.prefab != null && def.prefab.name == "VoidSurvivorBeamImpact")
                {
                    voidCritImpactPrefab = def.prefab;
                    break;
                }
            }
            if (!voidCritImpactPrefab)
                Debug.LogWarning("[sybeVia] Lost Seer's Lenses: VoidSurvivorBeamImpact effect not found; Void Crit damage will still work.");
        }
        if (!voidCritImpactPrefab)
            return;
        // A scale of 0.75 shrinks the effect, and the final true sends it to clients.
        EffectManager.SpawnEffect(voidCritImpactPrefab, new EffectData { origin = position, scale = 0.75f }, true);
    }
}
