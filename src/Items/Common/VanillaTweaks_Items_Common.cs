/*
 * Rebalances several common items by hooking game methods with Harmony, once each item's Init has
 * bound its config entries and, where enabled, applied its patches. Transpilers find a native
 * anchor instruction and add calls to helper methods here, which take the native value left on the
 * stack and return a configured one. Where the game's assets hold the defaults, entries are bound
 * in RoR2Application.onLoad, so they stay null until load and the patch methods check for that.
 * Sticky Bomb keeps the hit being processed in a thread-static field, set by a prefix and restored
 * by a finalizer, so its inserted call can reach the attacker.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
namespace Tweaks.Items.Common {
/// <summary>
/// Replaces the gold granted by the item when its holder takes damage.
/// </summary>
internal static class RollOfPennies {
/// <summary>
/// Shared between Init, which binds these entries, and Amount, which reads them on every hit.
/// </summary>
static VanillaCommonConfig settings;static ConfigEntry<float> gold,extra;static ConfigEntry<bool> difficulty;
/// <summary>
/// The patch goes on only if the item is enabled at startup; Amount also checks settings.Active, so
/// turning it off later restores native values. The string "IL" names the transpiler in this class.
/// </summary>
internal static void Init() {settings=new("Roll of Pennies");gold=settings.Number("Gold Per Hit",3,"Gold before difficulty scaling from one stack. Vanilla: 3.");extra=settings.Number("Gold Per Hit Per Stack",3,"Additional gold before difficulty scaling per extra stack. Vanilla: 3.");difficulty=Config.ConfigManager.BindBool(settings.Section,"Scale With Difficulty",true,"Scale gold with run difficulty. Vanilla: true.",false);if(settings.Enabled.Value)CommonItemSupport.Patch(CommonItemSupport.Harmony("RollOfPennies"),typeof(RoR2.HealthComponent),"TakeDamageProcess",typeof(RollOfPennies),null,null,"IL",null);
// The lambda reads the entries each time the text is built, so the description follows later
// config changes.
settings.Describe("ITEM_GOLDONHURT_DESC",()=>"Taking damage from an enemy grants <style=cIsUtility>"+Config.ConfigManager.Get<float>(gold)+"</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(extra)+" per stack)</style> <style=cIsUtility>gold</style>"+(Config.ConfigManager.Get<bool>(difficulty)?", scaling with difficulty.":"."));}
/// <summary>
/// Ignores the native value while active. When difficulty scaling is off, the linear result is
/// divided by the run's difficulty coefficient, floored at 0.0001 so a zero coefficient cannot
/// divide by zero: a linear result of 6 at coefficient 2 returns 3.
/// </summary>
static float Amount(float native,RoR2.HealthComponent target){if(!settings.Active)return native;int count=CommonItemSupport.Count(target.body,RoR2.DLC1Content.Items.GoldOnHurt);float raw=CommonItemSupport.Linear(count,Config.ConfigManager.Get<float>(gold),Config.ConfigManager.Get<float>(extra));return Config.ConfigManager.Get<bool>(difficulty)?raw:raw/UnityEngine.Mathf.Max(.0001f,RoR2.Run.instance.difficultyCoefficient);}
/// <summary>
/// Finds the first instruction that references a field named goldOnHurt, then the first conv.r4
/// within the next seven instructions. Right after it, this pushes the HealthComponent instance and
/// calls Amount, which consumes the float and leaves its replacement. Only the first match is
/// patched; if none is found it throws, so a changed game method fails the patch instead of being
/// left unhooked.
/// </summary>
static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> IL(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> input){var code=new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(input);for(int i=0;i<code.Count;i++){if(code[i].operand is System.Reflection.FieldInfo f&&f.Name=="goldOnHurt")for(int j=i+1;j<System.Math.Min(i+8,code.Count);j++)if(code[j].opcode==System.Reflection.Emit.OpCodes.Conv_R4){code.Insert(j+1,new(System.Reflection.Emit.OpCodes.Ldarg_0));code.Insert(j+2,new(System.Reflection.Emit.OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(RollOfPennies),nameof(Amount))));return code;}}throw new System.InvalidOperationException("Roll of Pennies amount missing");}
}
/// <summary>
/// Lets the three reward-tier weights of lockboxes be configured.
/// </summary>
internal static class RustedKey {
/// <summary>
/// configured is a copy of the lockbox drop table, so changing its weights never alters the shared
/// asset.
/// </summary>
static VanillaCommonConfig settings;static ConfigEntry<float> common,uncommon,rare;static RoR2.BasicPickupDropTable configured;
internal static void Init() {settings=new("Rusted Key");
// Deferred to onLoad because the defaults are read from the loaded lockbox spawn card. If its drop
// table is not a BasicPickupDropTable, the method logs and returns before binding the entries or
// patching, so BeforeRoll never runs with null entries.
RoR2.RoR2Application.onLoad+=()=>{var card=RoR2.LegacyResourcesAPI.Load<RoR2.InteractableSpawnCard>("SpawnCards/InteractableSpawnCard/iscLockbox");var native=(card.prefab.GetComponent<RoR2.ChestBehavior>().dropTable as RoR2.BasicPickupDropTable);if(!native){RaldaLio.Log.Warning("Rusted Key: native lockbox drop table was not BasicPickupDropTable.");return;}common=settings.Number("Common Weight",native.tier1Weight,"Common reward weight. Default is read from the native lockbox.");uncommon=settings.Number("Uncommon Weight",native.tier2Weight,"Uncommon reward weight. Default is read from the native lockbox.");rare=settings.Number("Legendary Weight",native.tier3Weight,"Legendary reward weight. Default is read from the native lockbox.");if(settings.Enabled.Value){configured=UnityEngine.Object.Instantiate(native);CommonItemSupport.Patch(CommonItemSupport.Harmony("RustedKey"),typeof(RoR2.ChestBehavior),"RollItem",typeof(RustedKey),"BeforeRoll",null,null,null);}};}
/// <summary>
/// Prefix on RollItem that acts only on chests whose object name starts with "Lockbox". If the
/// weights sum to zero or less, the native table is kept. Otherwise the copy takes the current
/// weights, is regenerated for the current run and replaces that chest's drop table just before the
/// roll.
/// </summary>
static void BeforeRoll(RoR2.ChestBehavior __instance){if(!(settings.Active&&configured)||!__instance.gameObject.name.StartsWith("Lockbox"))return;if(Config.ConfigManager.Get<float>(common)+Config.ConfigManager.Get<float>(uncommon)+Config.ConfigManager.Get<float>(rare)<=0)return;configured.tier1Weight=Config.ConfigManager.Get<float>(common);configured.tier2Weight=Config.ConfigManager.Get<float>(uncommon);configured.tier3Weight=Config.ConfigManager.Get<float>(rare);configured.RegenerateDropTable(RoR2.Run.instance);__instance.dropTable=configured;}}
/// <summary>
/// Makes the item's attack speed bonus configurable.
/// </summary>
internal static class SoldiersSyringe {
static VanillaCommonConfig settings;static ConfigEntry<float> v0,v1;
/// <summary>
/// The stat change is handed to settings.Count. The description shows both values as percentages.
/// </summary>
internal static void Init() {settings=new("Soldiers Syringe");v0=settings.Number("Attack Speed (%)",15,"First-stack bonus. Vanilla: 15.");v1=settings.Number("Attack Speed Per Stack (%)",15,"Bonus per additional stack. Vanilla: 15.");settings.Count("RoR2.CharacterBody","RecalculateStats","Syringe",.15f,v0,v1,100);settings.Describe("ITEM_SYRINGE_DESC",()=>"Increase <style=cIsDamage>attack speed</style> by <style=cIsDamage>"+Config.ConfigManager.Get<float>(v0)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(v1)+"% per stack)</style>.");}}
/// <summary>
/// Rebalances the item's trigger chance, bomb damage, proc coefficient, radius, falloff and fuse.
/// </summary>
internal static class StickyBomb {
/// <summary>
/// active holds the DamageInfo of the hit being processed on this thread, or null outside one.
/// </summary>
static ConfigEntry<bool> enabled;static ConfigEntry<float> damage,extra,chance,chanceStack,proc,radius,fuse,procStack;static ConfigEntry<RoR2.BlastAttack.FalloffModel> falloff;static UnityEngine.GameObject prefab;[ThreadStatic]static RoR2.DamageInfo active;
internal static void Init() {string s=CommonItemSupport.Section("Sticky Bomb");enabled=CommonItemSupport.Enable(s);
// These entries are bound before the enabled check, so they show in the config even when the item
// is off.
damage=CommonItemSupport.Num(s,"Damage (%)",240,"Total damage coefficient per bomb. Vanilla: 180%.");extra=CommonItemSupport.Num(s,"Damage Per Stack (%)",0,"Additional damage per extra stack. Vanilla: 0%.");chance=CommonItemSupport.Num(s,"Trigger Chance (%)",5,"First-stack chance, multiplied by the triggering hit's proc coefficient. Vanilla: 5%.");chanceStack=CommonItemSupport.Num(s,"Trigger Chance Per Stack (%)",5,"Extra chance per additional stack. Vanilla: 5%.");procStack=CommonItemSupport.Num(s,"Proc Coefficient Per Stack",0,"Extra bomb proc coefficient per additional stack.");if(!enabled.Value)return;
// Patches ProcessHitEnemy, or OnHitEnemy if that method is missing, with BeforeHit as prefix, IL
// as transpiler and Finish as finalizer. It also adds prefixes to the FireProjectileInfo overload
// of FireProjectile and to ProjectileController.Start.
var h=CommonItemSupport.Harmony("StickyBomb");h.Patch(RaldaLio.ReflectionTools.Method(typeof(RoR2.GlobalEventManager),"ProcessHitEnemy")??RaldaLio.ReflectionTools.Method(typeof(RoR2.GlobalEventManager),"OnHitEnemy"),new(typeof(StickyBomb),nameof(BeforeHit)),null,new(typeof(StickyBomb),nameof(IL)),new(typeof(StickyBomb),nameof(Finish)));CommonItemSupport.Patch(h,typeof(RoR2.Projectile.ProjectileManager),"FireProjectile",typeof(StickyBomb),"BeforeFire",null,null,new[]{typeof(RoR2.Projectile.FireProjectileInfo)});CommonItemSupport.Patch(h,typeof(RoR2.Projectile.ProjectileController),"Start",typeof(StickyBomb),"BeforeProjectile");
// The default proc coefficient is the controller's value times the explosion's blast value.
// BeforeProjectile sets the blast value to 1 and gives the controller the configured total, so the
// default keeps the native product. The fuse default is read by reflection and falls back to 2 if
// the field is missing.
RoR2.RoR2Application.onLoad+=()=>{prefab=RoR2.LegacyResourcesAPI.Load<UnityEngine.GameObject>("Prefabs/Projectiles/StickyBomb");var proj=prefab.GetComponent<RoR2.Projectile.ProjectileController>();var ex=prefab.GetComponent<RoR2.Projectile.ProjectileExplosion>();proc=CommonItemSupport.Num(s,"Proc Coefficient",proj.procCoefficient*(ex?ex.blastProcCoefficient:1),"Bomb proc coefficient; default from the vanilla prefab.");radius=CommonItemSupport.Num(s,"Explosion Radius",ex?ex.blastRadius:10,"Explosion radius in metres; default from vanilla prefab.");falloff=Config.ConfigManager.Bind<RoR2.BlastAttack.FalloffModel>(s,"Explosion Falloff",ex?ex.falloffModel:RoR2.BlastAttack.FalloffModel.None,"Explosion damage falloff; default from vanilla prefab.",false);var f=RaldaLio.ReflectionTools.Field(ex.GetType(),"lifetimeAfterImpact");fuse=CommonItemSupport.Num(s,"Fuse Duration",f==null?2:(float)f.GetValue(ex),"Seconds after impact before detonation; default from vanilla prefab.");};
CommonItemSupport.Text("ITEM_STICKYBOMB_DESC",()=>"<style=cIsDamage>"+Config.ConfigManager.Get<float>(chance)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(chanceStack)+"% per stack)</style> chance on hit to attach a <style=cIsDamage>bomb</style> for <style=cIsDamage>"+Config.ConfigManager.Get<float>(damage)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(extra)+"% per stack)</style> TOTAL damage.");}
/// <summary>
/// BeforeHit saves the outer value in Scope, so a hit processed inside another hit restores it
/// afterwards. Finish runs even when the method throws and returns the exception unchanged, so it
/// still propagates.
/// </summary>
static void BeforeHit(RoR2.DamageInfo damageInfo,out Scope __state){__state=new(){Previous=active};active=damageInfo;}static Exception Finish(Scope __state,Exception __exception){active=__state.Previous;return __exception;}
sealed class Scope{internal RoR2.DamageInfo Previous;}
/// <summary>
/// Takes the constant 5 that follows the item count and returns the configured total divided by
/// count. If the total is 10 for two stacks, it returns 5. With no attacker, no active hit or zero
/// stacks, the native constant stays.
/// </summary>
static float ChanceCoefficient(float native){if(!CommonItemSupport.Active(enabled)||active==null||!active.attacker)return native;int count=CommonItemSupport.Count(active.attacker.GetComponent<RoR2.CharacterBody>(),RoR2.RoR2Content.Items.StickyBomb);return count>0?CommonItemSupport.Total(chance,chanceStack,count)/count:native;}
/// <summary>
/// Anchors on the first reference to a field named StickyBomb, then on the first load of the
/// constant 5.0 within the next 20 instructions, and inserts the ChanceCoefficient call after it.
/// Either anchor missing throws.
/// </summary>
static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> IL(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code){var cs=new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code);int body=cs.FindIndex(i=>i.operand is System.Reflection.FieldInfo f&&f.Name==nameof(RoR2.RoR2Content.Items.StickyBomb));if(body<0)throw new InvalidOperationException("Sticky Bomb count missing");int five=cs.FindIndex(body,System.Math.Min(20,cs.Count-body),i=>i.LoadsConstant(5d));if(five<0)throw new InvalidOperationException("Sticky Bomb chance missing");cs.Insert(five+1,new(System.Reflection.Emit.OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(StickyBomb),nameof(ChanceCoefficient))));return cs;}
/// <summary>
/// Acts only on projectiles fired from the bomb prefab that have an owner. Native damage is scaled
/// by the configured total over 180: a total of 240 multiplies it by about 1.33. The ref parameter
/// lets the prefix edit the struct the caller passes on.
/// </summary>
static void BeforeFire(ref RoR2.Projectile.FireProjectileInfo fireProjectileInfo){if(!CommonItemSupport.Active(enabled)||!prefab||fireProjectileInfo.projectilePrefab!=prefab||!fireProjectileInfo.owner)return;int count=CommonItemSupport.Count(fireProjectileInfo.owner.GetComponent<RoR2.CharacterBody>(),RoR2.RoR2Content.Items.StickyBomb);if(count>0)fireProjectileInfo.damage*=CommonItemSupport.Total(damage,extra,count)/180;}
/// <summary>
/// Spawned projectiles are copies, so they are matched by catalog index and not by reference. Each
/// stack count below 1 is treated as 1 for the proc total. Every explosion component, including
/// inactive children, gets a blast proc of 1, so the controller value alone sets the bomb's proc.
/// Radius, falloff and fuse apply only once onLoad has bound them.
/// </summary>
static void BeforeProjectile(RoR2.Projectile.ProjectileController __instance){if(!CommonItemSupport.Active(enabled)||!prefab||__instance.catalogIndex!=prefab.GetComponent<RoR2.Projectile.ProjectileController>().catalogIndex)return;if(proc!=null){int count=CommonItemSupport.Count(__instance.owner?__instance.owner.GetComponent<RoR2.CharacterBody>():null,RoR2.RoR2Content.Items.StickyBomb);__instance.procCoefficient=CommonItemSupport.Total(proc,procStack,System.Math.Max(1,count));}foreach(var ex in __instance.GetComponentsInChildren<RoR2.Projectile.ProjectileExplosion>(true)){ex.blastProcCoefficient=1;if(radius!=null)ex.blastRadius=Config.ConfigManager.Get<float>(radius);if(falloff!=null)ex.falloffModel=Config.ConfigManager.Get<RoR2.BlastAttack.FalloffModel>(falloff);var field=RaldaLio.ReflectionTools.Field(ex.GetType(),"lifetimeAfterImpact");if(field!=null&&fuse!=null)field.SetValue(ex,Config.ConfigManager.Get<float>(fuse));}}
}
/// <summary>
/// Rebalances stun chance, stacking, duration, and an added damage hit when a stun lands.
/// </summary>
internal static class StunGrenade {
/// <summary>
/// dealingDamage is set while ProcDamage's own hit is processed, so it does not trigger itself
/// again through the nested damage call.
/// </summary>
static ConfigEntry<bool> enabled,linear;static ConfigEntry<float> chance,extra,duration,durationStack,damage,damageStack,proc,procStack;[ThreadStatic]static bool dealingDamage;
internal static void Init() {string s=CommonItemSupport.Section("Stun Grenade");enabled=CommonItemSupport.Enable(s);linear=Config.ConfigManager.BindBool(s,"Linear Scaling",true,"Stack stun chance linearly. False restores vanilla hyperbolic conversion.",false);chance=CommonItemSupport.Num(s,"Trigger Chance (%)",5,"Base chance before proc-coefficient scaling. Vanilla: 5%.");extra=CommonItemSupport.Num(s,"Trigger Chance Per Stack (%)",5,"Chance added by each additional stack. Vanilla: 5%.");duration=CommonItemSupport.Num(s,"Stun Duration",2,"Stun duration in seconds. Vanilla: 2.");durationStack=CommonItemSupport.Num(s,"Stun Duration Per Stack",0,"Additional duration per extra stack. Vanilla: 0.");damage=CommonItemSupport.Num(s,"Damage (%)",100,"Base damage dealt to the target when Stun Grenade triggers. Vanilla: 0%.");damageStack=CommonItemSupport.Num(s,"Damage Per Stack (%)",0,"Additional base damage per extra item stack. Vanilla: 0%.");proc=CommonItemSupport.Num(s,"Proc Coefficient",0,"Proc coefficient of the extra damage hit. Default: 0.");procStack=CommonItemSupport.Num(s,"Proc Coefficient Per Stack",0,"Additional proc coefficient per extra stack. Default: 0.");if(!enabled.Value)return;CommonItemSupport.Patch(CommonItemSupport.Harmony("StunGrenade"),typeof(RoR2.SetStateOnHurt),"OnTakeDamageServer",typeof(StunGrenade),null,null,"IL");
CommonItemSupport.Text("ITEM_STUNCHANCEONHIT_DESC",()=>"<style=cIsDamage>"+Config.ConfigManager.Get<float>(chance)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(extra)+"% per stack)</style> chance on hit to <style=cIsDamage>stun</style> for <style=cIsUtility>"+Config.ConfigManager.Get<float>(duration)+"s</style> and deal <style=cIsDamage>"+Config.ConfigManager.Get<float>(damage)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(damageStack)+"% per stack)</style> damage.");}
/// <summary>
/// Convert stands in for the native conversion call. It adds (configured total − 5 per stack) × the
/// hit's proc coefficient to the incoming value and clamps the result at 0. For 2 stacks with a
/// total of 15 at proc 1, it adds 5. With linear scaling it returns that value directly; otherwise
/// it converts it the native way. Duration returns the configured total when active with stacks,
/// else the native value.
/// </summary>
static float Convert(float incoming,RoR2.DamageReport report){if(!CommonItemSupport.Active(enabled))return RoR2.Util.ConvertAmplificationPercentageIntoReductionPercentage(incoming);int count=CommonItemSupport.Count(report.attackerBody,RoR2.RoR2Content.Items.StunChanceOnHit);if(count<=0)return RoR2.Util.ConvertAmplificationPercentageIntoReductionPercentage(incoming);float f=UnityEngine.Mathf.Max(0,incoming+(CommonItemSupport.Total(chance,extra,count)-5*count)*report.damageInfo.procCoefficient);return Config.ConfigManager.Get<bool>(linear)?f:RoR2.Util.ConvertAmplificationPercentageIntoReductionPercentage(f);}static float Duration(float native,RoR2.DamageReport r){int count=CommonItemSupport.Count(r.attackerBody,RoR2.RoR2Content.Items.StunChanceOnHit);return CommonItemSupport.Active(enabled)&&count>0?CommonItemSupport.Total(duration,durationStack,count):native;}
/// <summary>
/// Runs only on the server, for a live victim, a hit that was not rejected, positive proc and no
/// damage already in progress from here. Damage is the attacker's base damage times the percentage
/// total / 100. On-hit events run only for a hit that is not rejected and has positive proc, so the
/// default proc of 0 adds no chained effects.
/// </summary>
static void ProcDamage(RoR2.DamageReport report){if(!CommonItemSupport.Active(enabled)||!UnityEngine.Networking.NetworkServer.active||dealingDamage||report==null||!report.attackerBody||!report.victim||!report.victim.alive||report.damageInfo.rejected||report.damageInfo.procCoefficient<=0)return;int count=CommonItemSupport.Count(report.attackerBody,RoR2.RoR2Content.Items.StunChanceOnHit);float coefficient=CommonItemSupport.Total(damage,damageStack,count)/100f;if(count<=0||coefficient<=0)return;var info=new RoR2.DamageInfo{attacker=report.damageInfo.attacker,inflictor=report.damageInfo.attacker,damage=report.attackerBody.damage*coefficient,crit=report.damageInfo.crit,position=report.damageInfo.position,force=UnityEngine.Vector3.zero,procCoefficient=CommonItemSupport.Total(proc,procStack,count),procChainMask=report.damageInfo.procChainMask,damageColorIndex=RoR2.DamageColorIndex.Bleed};dealingDamage=true;try{report.victim.TakeDamage(info);if(!info.rejected&&info.procCoefficient>0&&RoR2.GlobalEventManager.instance){RoR2.GlobalEventManager.instance.OnHitEnemy(info,report.victim.gameObject);RoR2.GlobalEventManager.instance.OnHitAll(info,report.victim.gameObject);}}finally{dealingDamage=false;}}
/// <summary>
/// Before each conversion call, this pushes argument 1, the DamageReport, and retargets the call to
/// Convert. Once a conversion has been seen, the first SetStun call directly after a 2.0 constant
/// gets Duration between the constant and the call, and ProcDamage after the call, so extra damage
/// follows only that stun. Any count other than exactly one of each throws.
/// </summary>
static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> IL(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code){var c=new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(code);int convert=0;int inserted=0;for(int i=0;i<c.Count;i++){if(c[i].operand is System.Reflection.MethodInfo m&&m.Name=="ConvertAmplificationPercentageIntoReductionPercentage"){c.Insert(i,new(System.Reflection.Emit.OpCodes.Ldarg_1));i++;c[i].opcode=System.Reflection.Emit.OpCodes.Call;c[i].operand=RaldaLio.ReflectionTools.Method(typeof(StunGrenade),nameof(Convert));convert++;}if(inserted==0&&convert>0&&c[i].operand is System.Reflection.MethodInfo set&&set.Name=="SetStun"&&i>0&&c[i-1].LoadsConstant(2d)){c.InsertRange(i,new[]{new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1),new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(StunGrenade),nameof(Duration)))});i+=2;c.InsertRange(i+1,new[]{new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1),new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(StunGrenade),nameof(ProcDamage)))});i+=2;inserted++;}}if(convert!=1||inserted!=1)throw new InvalidOperationException("Stun Grenade native roll/stun anchors changed.");return c;}}
/// <summary>
/// Replaces the barrier the item grants on kill with a chance-based flat plus percentage barrier.
/// </summary>
internal static class TopazBrooch {
static ConfigEntry<bool> enabled;static ConfigEntry<float> flat,flatStack,percent,percentStack,chance,chanceStack;
/// <summary>
/// The native kill handler is transpiled and then followed by the After postfix.
/// </summary>
internal static void Init() {string s=CommonItemSupport.Section("Topaz Brooch");enabled=CommonItemSupport.Enable(s);flat=CommonItemSupport.Num(s,"Flat Barrier",10,"Flat barrier on kill. Vanilla: 15.");flatStack=CommonItemSupport.Num(s,"Flat Barrier Per Stack",0,"Extra flat barrier per additional stack. Vanilla: 15.");percent=CommonItemSupport.Num(s,"Barrier (%)",1,"Barrier based on maximum combined health on kill. Vanilla: 0%.");percentStack=CommonItemSupport.Num(s,"Barrier Per Stack (%)",1,"Additional percentage per extra stack.");chance=CommonItemSupport.Num(s,"Trigger Chance (%)",100,"Chance on each kill. Vanilla: 100%.",0,100);chanceStack=CommonItemSupport.Num(s,"Trigger Chance Per Stack (%)",0,"Extra chance per additional stack.",0,100);if(!enabled.Value)return;var h=CommonItemSupport.Harmony("Topaz");CommonItemSupport.Patch(h,typeof(RoR2.GlobalEventManager),"OnCharacterDeath",typeof(TopazBrooch),null,"After","IL");
// After each reference to the BarrierOnKill field, the next GetItemCountEffective result goes
// through Suppress, so while active the native code sees a count of 0. Unlike the other
// transpilers, this one does not throw when it finds no anchor.
CommonItemSupport.Text("ITEM_BARRIERONKILL_DESC",()=>"Killing an enemy grants <style=cIsHealing>"+Config.ConfigManager.Get<float>(flat)+"</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(flatStack)+" per stack)</style> <style=cIsHealing>barrier</style> plus <style=cIsHealing>"+Config.ConfigManager.Get<float>(percent)+"%</style> <style=cStack>(+"+Config.ConfigManager.Get<float>(percentStack)+"% per stack)</style> maximum combined health.");}static int Suppress(int n)=>CommonItemSupport.Active(enabled)?0:n;static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> IL(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> code){bool pending=false;foreach(var i in code){yield return i;if(i.operand is System.Reflection.FieldInfo f&&f.Name=="BarrierOnKill")pending=true;if(pending&&i.operand is System.Reflection.MethodInfo m&&m.Name=="GetItemCountEffective"){yield return new(System.Reflection.Emit.OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(TopazBrooch),nameof(Suppress)));pending=false;}}}
/// <summary>
/// Server only. The roll uses the configured chance with luck 0 and the attacker's master. With one
/// stack, the defaults of 10 flat and 1%, and 500 combined health, the barrier is 10 + 5 = 15.
/// </summary>
static void After(RoR2.DamageReport damageReport){if(!UnityEngine.Networking.NetworkServer.active||!CommonItemSupport.Active(enabled)||damageReport==null)return;var body=damageReport.attackerBody;int count=CommonItemSupport.Count(body,RoR2.RoR2Content.Items.BarrierOnKill);if(count>0&&body.healthComponent.alive&&RoR2.Util.CheckRoll(CommonItemSupport.Total(chance,chanceStack,count),0,body.master))body.healthComponent.AddBarrier(CommonItemSupport.Total(flat,flatStack,count)+body.healthComponent.fullCombinedHealth*CommonItemSupport.Total(percent,percentStack,count)/100);}
}}
