/*
 * Drives the shuriken item's damage, reload time, stocks and proc coefficient from config by
 * rewriting native fields and registering with the shared stock and projectile support.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using System.Collections;
using System.Collections.Generic;
using Config;
using UnityEngine;
using UnityEngine.Networking;
using Tweaks.ModCompatibility;
using Tweaks.Items.Common;

namespace Tweaks.Items.Uncommon;

static class Shuriken{
 static UncommonConfig c;
 internal static void Init(){c=new("Shuriken","PrimarySkillShuriken",false);
  c.Pair("Damage (%)",400,100,"Shuriken base damage. Vanilla: 400 +100 per stack.");
  c.Pair("Maximum Stocks",3,1,"Shuriken charges. Vanilla: 3 +1 per stack.");
  c.Pair("Proc Coefficient",1,0,"Shuriken proc coefficient. Vanilla: 1.");c.N("Full Reload Time",10,"Time to reload all shurikens. Vanilla: 10 seconds.");
  // The per-stack part is subtracted so that the base plus one per-stack term equals the
  // first-stack damage: the defaults 400 and 100 give 3 + 1 = 4.
  c.Field("RoR2.PrimarySkillShurikenBehavior","FireShuriken","damageCoefficientBase",()=>(c.F("Damage (%)")-c.F("Damage (%) Per Stack"))/100);
  c.Field("RoR2.PrimarySkillShurikenBehavior","FireShuriken","damageCoefficientPerStack",()=>c.F("Damage (%) Per Stack")/100);
  c.Field("RoR2.PrimarySkillShurikenBehavior","FixedUpdate","totalReloadTime",()=>c.F("Full Reload Time"));
  ShurikenStockSupport.Register(c);UncommonProjectiles.Register(c,"Prefabs/Projectiles/ShurikenProjectile");
  c.Text(()=>$"Using your primary skill throws a <style=cIsDamage>shuriken</style> for {c.V("Damage (%)","%")} base damage. Hold up to {c.V("Maximum Stocks","","cIsUtility")}, reloading over {c.V("Full Reload Time","s","cIsUtility")}.",()=>"Using your primary skill throws a <style=cIsDamage>shuriken</style>.");}
}
