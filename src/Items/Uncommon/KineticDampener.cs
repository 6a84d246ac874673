/*
 * Rescales Kinetic Dampener's shield, armor and shield-break blast to config values. Capacity
 * adjusts maximum shield, and the Stats handler adds armor on top of the native per-stack armor.
 * The Damage postfix overwrites the result of HealthComponent.GetShieldBoosterDamage while the
 * item is active.
 */
using R2API;
using RoR2;
using RoR2.Stats;
using Tweaks.Items.Common;
using UnityEngine;
using Tweaks.ModCompatibility;

namespace Tweaks.Items.Uncommon
{
    internal static class KineticDampener
    {
        static UncommonConfig c;
        internal static void Init()
        {
            c = new UncommonConfig("Kinetic Dampener", "ShieldBooster");
            c.Pair("Shield (%)", 4, 0, "Maximum health converted into additional shield. Vanilla: 4%, no stacking.");
            c.Pair("Armor", 30f, 30, "Armor while shield remains. Vanilla: 30 per stack.");
            c.Pair("Explosion Damage (%)", 100f, 0, "Additional base damage when shields break. Vanilla: 100% base damage.");
            c.Pair("Shield Explosion Damage (%)", 100f, 10, "Damage as a percentage of maximum shield. Vanilla: 100 +10% per additional stack.");
            c.Pair("Proc Coefficient", 1f, 0, "Shield-break blast proc coefficient. Vanilla: 1.");
            c.Pair("Explosion Radius", 12.5f, 0, "Shield-break blast radius. Vanilla: 12.5 metres.");
            UncommonItemSupport.Ensure(); CommonItemSupport.EnsureCapacity(); CommonItemSupport.Capacity += Capacity;
            // Adds the difference between Total and the native 30 per stack, only while shield is
            // up. With default values the difference is zero.
            UncommonItemSupport.Stats += (CharacterBody b) => { int n = b.inventory && c.Item ? b.inventory.GetItemCountEffective(c.Item) : 0; if (n > 0 && c.Active && b.healthComponent.shield > 0) UncommonItemSupport.Add(b, "armor", c.Total("Armor", n) - 30f * n); };
            if (c.Enabled.Value) UncommonItemSupport.Patch(typeof(HealthComponent), "GetShieldBoosterDamage", typeof(KineticDampener), null, nameof(Damage));
            KineticSupport.Register(c);
            c.Text(() => "Gain " + c.V("Shield (%)", "%", "cIsHealing") + " maximum health as shield and " + c.V("Armor", "", "cIsHealing") + " armor while shield remains. Breaking your shield releases a <style=cIsDamage>blast</style>.",
                () => "Gain <style=cIsHealing>shield and armor</style>. Broken shields release a blast.");
        }
        static void Capacity(CharacterBody b)
        {
            int n = b.inventory && c.Item ? b.inventory.GetItemCountEffective(c.Item) : 0; if (n == 0) return;
            // Assumes maxShield already contains the native 4% and swaps it for the configured
            // share; Max keeps at least the configured amount. Example: maxHealth 500 and a Total
            // of 8% give addition 40 and oldAddition 20, so a maxShield of 20 becomes 40.
            float addition = b.maxHealth * (c.Active ? c.Total("Shield (%)", n) : 4f) / 100f, oldAddition = b.maxHealth * 0.04f;
            float next = Mathf.Max(addition, b.maxShield + addition - oldAddition);
            // Nothing is written when the value is unchanged.
            if (next != b.maxShield) CommonItemSupport.Set(b, "maxShield", next);
        }
        static void Damage(HealthComponent __instance, int stack, ref float __result)
        {
            if (c.Active)
                __result = __instance.fullShield * c.Total("Shield Explosion Damage (%)", stack) / 100f + __instance.body.damage * c.Total("Explosion Damage (%)", stack) / 100f;
        }
    }
}
