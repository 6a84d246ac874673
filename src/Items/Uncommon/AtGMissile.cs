/*
 * Sets up configurable balance for the AtG Missile item. It registers damage, trigger-chance and
 * proc-coefficient settings, and redirects native constants inside
 * GlobalEventManager.ProcessHitEnemy to those settings. It also registers the missile projectile
 * prefab and builds the item text from the live values.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using RoR2;
using RoR2.Projectile;
using System.Collections;using System.Collections.Generic;using System.Reflection;using System.Reflection.Emit;
using Tweaks.Items.Common;using UnityEngine;using Object = UnityEngine.Object;
namespace Tweaks.Items.Uncommon {
internal static class AtGMissile {
static UncommonConfig c;
internal static void Init(){
c=new UncommonConfig("AtG Missile Mk. 1","Missile",true,"02 Uncommon");
c.Pair("Damage (%)",300,300,"Missile total damage. Vanilla: 300% per stack.",0);
c.Pair("Trigger Chance (%)",10,0,"Chance per hit, scaled by the triggering hit's proc coefficient. Vanilla: 10%.",0);
c.Pair("Proc Coefficient",0,0,"Missile proc coefficient. Vanilla: 1.",0);
c.NativeCount("RoR2.GlobalEventManager","ProcessHitEnemy",3,"Damage (%)",100);
// The chance is computed each time it is read, from the stack count of UncommonNative.Body.
// Changing the setting or the stacks therefore takes effect without re-hooking.
c.Literal("RoR2.GlobalEventManager","ProcessHitEnemy",10,()=>c.Total("Trigger Chance (%)",c.Count(UncommonNative.Body)),"Missile",0,35);
UncommonProjectiles.Register(c,"Prefabs/Projectiles/MissileProjectile");
c.Text(()=>c.V("Trigger Chance (%)","%","cIsDamage")+" chance on hit to fire a missile that deals "+c.V("Damage (%)","%","cIsDamage")+" TOTAL damage.",()=>"Chance on hit to fire a <style=cIsDamage>missile</style>.");
}
}
}
