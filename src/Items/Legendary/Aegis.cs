/*
 * Sets up the Aegis item: it registers a maximum-barrier bonus and an overheal-to-barrier setting,
 * ties the native 0.5 value read in `HealthComponent.Heal` to the conversion setting, and builds
 * the item's description text. When the item is enabled at startup, a Harmony prefix on the
 * `CharacterBody.maxBarrier` setter raises each assigned value by the holder's bonus.
 */
namespace Tweaks.Items.Legendary;
using HarmonyLib;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UU = Tweaks.Items.Uncommon.UncommonItemSupport;
internal static class Aegis {
    private static UncommonConfig c;
    internal static void Init() {
        c=RareItemSupport.Config("Aegis","BarrierOnOverHeal");
        c.Pair("Extra Maximum Barrier (%)",25,25,"Additional maximum barrier as a percentage of maximum combined health. Vanilla: 0.");
        c.Pair("Overheal Converted To Barrier (%)",50,50,"Excess non-regeneration healing converted into barrier. Vanilla: 50% per stack.");
        c.NativeCount("RoR2.HealthComponent","Heal",0.5f,"Overheal Converted To Barrier (%)",100,"barrierOnOverHeal");
        if(c.Enabled.Value)UU.Harmony.Patch(AccessTools.PropertySetter(typeof(CharacterBody),"maxBarrier"),new HarmonyMethod(typeof(Aegis),nameof(Capacity)));
        c.Text(()=>$"Healing past full health grants {c.V("Overheal Converted To Barrier (%)","%","cIsHealing")} of the excess as barrier. Increase your maximum barrier by {c.V("Extra Maximum Barrier (%)","%","cIsHealing")}.",()=>"Excess healing grants barrier. Increases maximum barrier.");
    }
    /// <summary>
    /// The prefix changes the incoming `value` by reference and returns nothing, so the original
    /// setter still runs with the larger value. For example, with 100 maximum health, 50 maximum
    /// shield and a Total of 25, the setter receives 37.5 more barrier. A body holding no Aegis is
    /// left unchanged.
    /// </summary>
    private static void Capacity(CharacterBody __instance,ref float value) {int count=c.Count(__instance);if(count>0)value+=(__instance.maxHealth+__instance.maxShield)*c.Total("Extra Maximum Barrier (%)",count)/100;}
}
