/*
 * Adds an on-hit burn to Ignition Tank and changes how it strengthens burns. Hit rolls a chance
 * and builds a burn InflictDotInfo. It sends the burn through
 * StrengthenBurnUtils.CheckDotForUpgrade before inflicting it, so the patched AfterUpgrade also
 * sets these burns' multiplier. AfterUpgrade rebuilds burn damage from the snapshot BeforeUpgrade
 * took. In broad fire-damage mode, Damage scales fire hits instead of strengthening burns. Init
 * must run first, because every handler reads the config field c that it sets.
 */
using System;
using System.Reflection;
using R2API;
using RoR2;
using RaldaLio;
using Tweaks.ModCompatibility;

namespace Tweaks.Items.Uncommon
{
    internal static class IgnitionTank
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Ignition Tank", "StrengthenBurn");
            c.Pair("Ignite Chance (%)", 10f, 0, "Chance on hit to apply a burn. Vanilla: 0%.");
            c.Pair("Ignite Damage (%)", 50f, 0, "Total burn damage as a percentage of the triggering hit. Vanilla: does not apply its own burn.");
            c.Pair("Ignite Duration", 4f, 0, "Duration of the on-hit burn in seconds.");
            c.Pair("Stronger Burn Bonus (%)", 300f, 300, "Extra burn damage when broad fire-damage mode is off. Vanilla: 300% per stack.");
            c.B("Increase All Fire Damage", true, "Replace the stronger-burn damage bonus with a bonus to fire damage, retaining stronger-burn upgrades and visuals.");
            c.Pair("Fire Damage Bonus (%)", 100f, 100, "Extra fire damage in broad fire-damage mode. Vanilla: no broad bonus.");
            // The upgrade patch is installed only when the item is enabled at startup.
            // AfterUpgrade still checks c.Active on every call.
            if (c.Enabled.Value) UncommonItemSupport.Patch(typeof(StrengthenBurnUtils), nameof(StrengthenBurnUtils.CheckDotForUpgrade), typeof(IgnitionTank), nameof(BeforeUpgrade), nameof(AfterUpgrade));
            UncommonItemSupport.Ensure(); UncommonItemSupport.Hit += Hit; UncommonItemSupport.BeforeDamage += Damage;
            // Only one bonus applies at a time, so the stat for the unused mode is hidden. With
            // broad mode on, Stronger Burn Bonus keys are hidden; otherwise Fire Damage Bonus keys
            // are.
            c.ShowStat = key => c.B("Increase All Fire Damage") ? !key.StartsWith("Stronger Burn Bonus") : !key.StartsWith("Fire Damage Bonus");
            c.Text(() => "Hits have a " + c.V("Ignite Chance (%)", "%", "cIsDamage") + " chance to <style=cIsDamage>ignite</style> for " + c.V("Ignite Damage (%)", "%", "cIsDamage") + " total damage. " + (c.B("Increase All Fire Damage") ? "Deal " + c.V("Fire Damage Bonus (%)", "%", "cIsDamage") + " more <style=cIsDamage>fire damage</style>." : "Burns deal " + c.V("Stronger Burn Bonus (%)", "%", "cIsDamage") + " more damage."),
                () => c.B("Increase All Fire Damage") ? "Deal more <style=cIsDamage>fire damage</style>. Hits can ignite enemies." : "Strengthen <style=cIsDamage>burns</style>. Hits can ignite enemies.");
            FireDamageSupport.Enable(() => c.Active);
        }
        /// <summary>
        /// Copies dotInfo before the upgrade call runs, and the copy reaches AfterUpgrade as
        /// __state.
        /// </summary>
        static void BeforeUpgrade(Inventory inventory, ref InflictDotInfo dotInfo, out InflictDotInfo __state) { __state = dotInfo; }
        static void AfterUpgrade(Inventory inventory, ref InflictDotInfo dotInfo, InflictDotInfo __state)
        {
            if (!c.Active || !inventory) return;
            // Only Burn and Helfire DoTs from holders of the item are changed. Anything else keeps
            // what the native upgrade produced.
            int n = inventory.GetItemCountEffective(c.Item); if (n == 0 || (__state.dotIndex != DotController.DotIndex.Burn && __state.dotIndex != DotController.DotIndex.Helfire)) return;
            CharacterBody victim = __state.victimObject ? __state.victimObject.GetComponent<CharacterBody>() : null; bool oiled = victim && victim.HasBuff(DLC2Content.Buffs.Oiled);
            // The multiplier starts from the unupgraded copy, so it replaces the native one
            // instead of stacking on it. Example: with no oil, broad mode off and a Total of 600,
            // mult is 1 + 6 = 7; an oiled victim adds 3, giving 10.
            float mult = 1f + (oiled ? 3f : 0f) + (c.B("Increase All Fire Damage") ? 0f : c.Total("Stronger Burn Bonus (%)", n) / 100f);
            dotInfo.damageMultiplier = __state.damageMultiplier * mult;
            // A null totalDamage stays null rather than becoming zero.
            dotInfo.totalDamage = __state.totalDamage.HasValue ? __state.totalDamage.Value * mult : (float?)null;
        }
        static void Damage(HealthComponent target, DamageInfo info)
        {
            CharacterBody body = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null; int n = c.Count(body);
            // Example: a Fire Damage Bonus total of 100 turns a 50-damage fire hit into 100.
            if (n > 0 && c.B("Increase All Fire Damage") && FireDamageSupport.IsFire(info)) info.damage *= 1f + c.Total("Fire Damage Bonus (%)", n) / 100f;
        }
        static void Hit(DamageReport r)
        {
            // The chance scales with proc coefficient, so a 10% chance on a 0.5-coefficient hit
            // rolls at 5%. Hits with a zero coefficient never ignite.
            CharacterBody body = r.attackerBody; int n = c.Count(body); if (n == 0 || !r.victimBody || r.damageInfo.procCoefficient <= 0f || !UncommonItemSupport.Roll(c.Total("Ignite Chance (%)", n) * r.damageInfo.procCoefficient, body)) return;
            // The burn's damage is a share of the triggering hit: 200 dealt at 50% gives a burn
            // with 100 total damage. damageMultiplier starts at 1 so that AfterUpgrade sets it
            // from scratch.
            var info = new InflictDotInfo { attackerObject = body.gameObject, victimObject = r.victimBody.gameObject, dotIndex = DotController.DotIndex.Burn, duration = c.Total("Ignite Duration", n), damageMultiplier = 1f, totalDamage = r.damageDealt * c.Total("Ignite Damage (%)", n) / 100f };
            // InflictDotInfo is a struct, so the field is set on a boxed copy and then unboxed
            // back. If the field is missing or has another type, the burn goes out without the
            // hit's proc chain.
            FieldInfo proc = ReflectionTools.Field(typeof(InflictDotInfo), "procChainMask"); if (proc != null && proc.FieldType == typeof(ProcChainMask)) { object boxed = info; proc.SetValue(boxed, r.damageInfo.procChainMask); info = (InflictDotInfo)boxed; }
            // Routing the burn through CheckDotForUpgrade lets the upgrade patch apply the stack
            // and oil multipliers before it is inflicted.
            StrengthenBurnUtils.CheckDotForUpgrade(body.inventory, ref info); DotController.InflictDot(ref info);
        }
    }
}
