/*
 * Exposes Plasma Shrimp's missile damage, missile proc coefficient and shield fraction as stacking
 * settings through an UncommonConfig, and builds the item text from the same values. The missile
 * settings bind into GlobalEventManager.ProcessHitEnemy and the shield into
 * CharacterBody.RecalculateStats.
 */
using RoR2;
using UnityEngine;
#pragma warning disable CA1416
namespace Tweaks.Items.Void;
internal static class PlasmaShrimp {
    static Tweaks.Items.Uncommon.UncommonConfig c;
    internal static void Init() {
        Tweaks.Items.Uncommon.UncommonItemSupport.Ensure();
        c=new Tweaks.Items.Uncommon.UncommonConfig("Plasma Shrimp","MissileVoid",true,"Void");
        c.Pair("Damage (%)",50,25,"Missile total damage. Vanilla: 40% +40% per stack.");
        c.Pair("Proc Coefficient",0,0,"Missile proc coefficient. Vanilla: 0.2.");
        c.Pair("Shield (%)",10,0,"Maximum health gained as shield. Vanilla: 10%, no stacking.");
        c.NativeCount("RoR2.GlobalEventManager","ProcessHitEnemy",.4f,"Damage (%)",100);
        c.Assign("RoR2.GlobalEventManager","ProcessHitEnemy","procCoefficient",()=>c.Total("Proc Coefficient",c.Count(Tweaks.Items.Uncommon.UncommonNative.Source)),"MissileVoid");
        // The .1 shield literal is registered against a fraction of health, so a total of 10%
        // gives 0.1.
        c.Literal("RoR2.CharacterBody","RecalculateStats",.1f,()=>c.Total("Shield (%)",c.Count(Tweaks.Items.Uncommon.UncommonNative.Body))/100,"EngiTeamShield",0,80);
        c.Text(()=>"Gain a <style=cIsHealing>shield</style> equal to "+c.V("Shield (%)","%","cIsHealing")+" of your maximum health. While you have a shield, hitting an enemy fires a <style=cIsDamage>missile</style> that deals "+c.V("Damage (%)","%","cIsDamage")+" TOTAL damage. <style=cIsVoid>Corrupts all AtG Missile Mk. 1s</style>.",()=>"While shielded, fire missiles on hit. <style=cIsVoid>Corrupts all AtG Missile Mk. 1s</style>.");
    }
}
