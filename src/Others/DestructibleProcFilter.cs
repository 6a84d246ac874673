/*
 * Stops destructible props from triggering item effects by placing first-priority Harmony prefixes
 * on GlobalEventManager hit, death and damage handlers and on UncommonItemSupport.Damage. Each
 * prefix resolves the victim's HealthComponent or damage report, classifies it with IsCharacter,
 * and returns false to skip the original for props. All checks pass everything through when the
 * setting is off.
 */
using HarmonyLib; using RoR2; using System.Reflection; using Tweaks.Items.Uncommon; using UnityEngine; using Config;
using BepInEx.Configuration; using RaldaLio; using RoR2.Projectile;
namespace Tweaks.Others
{
 internal static class DestructibleProcFilter
 {
  private static ConfigEntry<bool> enabled; private static bool Active {get=>enabled!=null&&ConfigManager.Get(enabled);}
  internal static void Init()
  {
   enabled=ConfigManager.BindStartupBool("Other - Destructible Props","Prevent Item Procs",true,"Destructible props cannot trigger on-hit or on-kill item effects. Normal damage, destruction and objective death notifications are preserved. Restart to apply. Vanilla: false.");
   if(!enabled.Value) return;var harmony=new Harmony("quameTia.sybeVia.DestructibleProcFilter");
   Patch(harmony,"OnHitEnemy","HitEnemy");Patch(harmony,"ProcessHitEnemy","HitEnemy");Patch(harmony,"OnHitAll","HitAll");Patch(harmony,"OnHitAllProcess","HitAll");
   Patch(harmony,"TriggerCharacterDeathProc","DeathProc");Patch(harmony,"OnCharacterDeath","CharacterDeath");Patch(harmony,"ServerDamageDealt","DamageEvent");
   harmony.Patch(ReflectionTools.Method(typeof(UncommonItemSupport),"Damage"),prefix:new HarmonyMethod(typeof(DestructibleProcFilter),nameof(ItemDamage)){priority=Priority.First});
  }
  /// <summary>
  /// Handlers missing from GlobalEventManager are silently skipped, so only the names that resolve
  /// get patched.
  /// </summary>
  private static void Patch(Harmony harmony,string method,string prefix){var target=ReflectionTools.Method(typeof(GlobalEventManager),method);if(target!=null)harmony.Patch(target,prefix:new HarmonyMethod(typeof(DestructibleProcFilter),prefix){priority=Priority.First});}
  private static bool IsCharacter(CharacterBody body,CharacterMaster master,bool includeNewt=false)
  {
   if(!body||!master||!body.teamComponent)return false;TeamIndex team=body.teamComponent.teamIndex;
   // Any team other than Neutral or None counts as a character; a Neutral body counts only with
   // includeNewt and a ShopkeeperBody index, so the shopkeeper is never treated as a prop there.
   return team!=TeamIndex.Neutral?team!=TeamIndex.None:(includeNewt&&body.bodyIndex!=BodyIndex.None&&body.bodyIndex==BodyCatalog.FindBodyIndex("ShopkeeperBody"));
  }
  private static HealthComponent Health(GameObject target)
  {
   // Prefers the HurtBox's HealthComponent, then one on the object, then one on a parent.
   if(!target)return null;HurtBox box=target.GetComponent<HurtBox>();return box&&box.healthComponent?box.healthComponent:target.GetComponent<HealthComponent>()??target.GetComponentInParent<HealthComponent>();
  }
  private static bool IsProp(HealthComponent health){return health&&!IsCharacter(health.body,health.body?health.body.master:null,true);}
  /// <summary>
  /// Unlike HitAll, a target with no HealthComponent also skips the original here.
  /// </summary>
  private static bool HitEnemy(DamageInfo __0,GameObject __1){if(!Active)return true;HealthComponent health=Health(__1);return health&&!IsProp(health);}
  private static bool HitAll(DamageInfo __0,GameObject __1){return !Active||!IsProp(Health(__1));}
  private static bool DeathProc(DamageReport __0)
  {
   if(!Active||__0==null||IsCharacter(__0.victimBody,__0.victimMaster))return true;
   // Non-character victims, including a Neutral shopkeeper since includeNewt is false, keep the
   // original only when they carry a DeathProjectile component.
   DeathProjectile proc;return __0.victim&&__0.victim.TryGetComponent(out proc);
  }
  private static bool CharacterDeath(DamageReport __0)
  {
   // When the death handler is skipped, the global death event is still raised for other listeners.
   if(DeathProc(__0))return true;
   (AccessTools.Field(typeof(GlobalEventManager),"onCharacterDeathGlobal")?.GetValue(null) as System.Action<DamageReport>)?.Invoke(__0);return false;
  }
  /// <summary>
  /// Damage reports with no report or a character victim, the shopkeeper included, proceed.
  /// </summary>
  private static bool DamageEvent(DamageReport __0){return !Active||__0==null||IsCharacter(__0.victimBody,__0.victimMaster,true);}
  private static bool ItemDamage(HealthComponent __0){return !Active||!IsProp(__0);}
 }
}
