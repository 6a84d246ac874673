/*
 * Item tweaks for uncommon items, each a static class whose Init builds an UncommonConfig,
 * registers settings, patches or event handlers, and tooltip text. FireDamageSupport is separate:
 * it classifies damage as fire through a thread-static depth counter that Harmony prefix/finalizer
 * pairs raise around matched methods, and by tagging projectile prefabs with FireTag. The item
 * classes read settings through their shared config object, and most act only through the
 * UncommonItemSupport events Hit, Kill, Tick and Stats, subscribed after Ensure(). Hunter's
 * Harpoon also keeps per-body timers and, on load, moves itself to the legendary tier and
 * recolours its icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using Tweaks.Items.Common;
using UnityEngine;
using UnityEngine.AddressableAssets;
namespace Tweaks.Items.Uncommon {
 internal static class FireDamageSupport {
  /// <summary>
  /// Substrings matched by Named against names that have underscores and hyphens removed and are
  /// lowercased, so each entry is written in that form.
  /// </summary>
  static readonly string[] names={"flamebolt","firebolt","flamethrower","fireball","magmaball","firetornado","firemeatball","molten","molotov","hellfire","helfire","igniteonkill","gasoline","willowisp","willo'wisp","explodeondeathvoid","voidsent","wyrm","chefsear","incinerator","lavabolt","nanoeruption","solarflare","convectioncurrent"};
  /// <summary>
  /// Looked up once through reflection; null when the game has no matching IsConsideredFire, in
  /// which case NativeFire returns false.
  /// </summary>
  static readonly MethodInfo nativeFire=RaldaLio.ReflectionTools.Method(typeof(DamageInfo),"IsConsideredFire",new[]{typeof(CharacterBody)},null);
  /// <summary>
  /// Replaced on every Enable call, so the latest delegate decides whether patched methods raise
  /// Depth and whether projectiles are tagged.
  /// </summary>
  static Func<bool> active;
  static bool installed;
  /// <summary>
  /// Nesting count of patched methods running on this thread; any value above zero makes IsFire
  /// true for damage dealt meanwhile.
  /// </summary>
  [ThreadStatic] internal static int Depth;
  internal sealed class FireTag:MonoBehaviour {}
  /// <summary>
  /// "Fire_Ball-Projectile" becomes "fireballprojectile", which contains "fireball" and matches;
  /// null becomes empty and matches nothing.
  /// </summary>
  static bool Named(string value){value=(value??"").Replace("_","").Replace("-","").ToLowerInvariant();return names.Any(value.Contains);}
  /// <summary>
  /// Damage counts as fire if any of these holds: the game's own check, an open Depth scope, a
  /// burn-type DoT, the IgniteOnHit damage flag, or an inflictor carrying FireTag or a matching
  /// name.
  /// </summary>
  internal static bool IsFire(DamageInfo info)=>NativeFire(info) || Depth>0 || info.dotIndex==DotController.DotIndex.Burn || info.dotIndex==DotController.DotIndex.Helfire || info.dotIndex==DotController.DotIndex.StrongerBurn || (ulong)(info.damageType & (DamageTypeCombo)DamageType.IgniteOnHit)!=0 || (bool)info.inflictor && (info.inflictor.GetComponent<FireTag>() || Named(info.inflictor.name));
  static bool NativeFire(DamageInfo info)=>nativeFire!=null && (bool)nativeFire.Invoke(info,new object[]{info.attacker ? info.attacker.GetComponent<CharacterBody>() : null});
  internal static void Enable(Func<bool> enabled){
   active=enabled;
   if(installed)return;
   installed=true;
   var h=UncommonItemSupport.Harmony;
   // Prefix on every projectile spawn, so a projectile fired inside a fire scope is marked for the
   // damage it deals later.
   h.Patch(RaldaLio.ReflectionTools.Method(typeof(ProjectileManager),"FireProjectile",new[]{typeof(FireProjectileInfo)},null),prefix:new HarmonyMethod(typeof(FireDamageSupport),"Projectile"));
   // Deferred to onLoad so assemblies loaded later are included; dynamic assemblies are skipped,
   // and a partial type load still patches the types that did load. ProcIgniteOnKill is wrapped as
   // a fire scope when present.
   RoR2Application.onLoad+=()=>{foreach(var assembly in AppDomain.CurrentDomain.GetAssemblies()){if(assembly.IsDynamic)continue;Type[] types;try{types=assembly.GetTypes();}catch(ReflectionTypeLoadException e){types=e.Types.Where(t=>t!=null).ToArray();}foreach(var type in types){if(type!=null)PatchFireType(h,type);}}var proc=RaldaLio.ReflectionTools.Method(typeof(GlobalEventManager),"ProcIgniteOnKill",null,null);if(proc!=null)h.Patch(proc,new HarmonyMethod(typeof(FireDamageSupport),"Before"),finalizer:new HarmonyMethod(typeof(FireDamageSupport),"Finish"));};
  }
  static void PatchFireType(Harmony harmony,Type type){
   // DelayBlast is always inspected; other types need both an EntityState base and a name match.
   // The catch skips types whose dependencies cannot be resolved instead of aborting the whole
   // scan.
   try{var explosive=(type==typeof(DelayBlast));if(!explosive&&(!Named(type.FullName)||!typeof(EntityStates.EntityState).IsAssignableFrom(type)))return;
    foreach(var method in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.DeclaredOnly)){
     if(method.IsAbstract||method.ContainsGenericParameters)continue;
     // Only OnEnter, FixedUpdate and Fire* methods qualify, plus methods containing "Detonate" on
     // DelayBlast.
     if(method.Name!="OnEnter" && method.Name!="FixedUpdate" && !method.Name.StartsWith("Fire",StringComparison.Ordinal) && (!explosive || method.Name.IndexOf("Detonate",StringComparison.OrdinalIgnoreCase)<0))continue;
     // Methods without an IL body cannot be patched, so they are skipped.
     if(method.GetMethodBody()==null)continue;
     harmony.Patch(method,new HarmonyMethod(typeof(FireDamageSupport),"Before"),finalizer:new HarmonyMethod(typeof(FireDamageSupport),"Finish"));
    }
   }catch(Exception e) when(e is TypeLoadException or System.IO.FileNotFoundException or System.IO.FileLoadException){RaldaLio.Log.Debug("Fire damage: skipped a type with an unavailable dependency: "+e.Message);}
  }
  /// <summary>
  /// The previous depth is saved before any change. A DelayBlast instance raises the depth only
  /// when its object name matches, so generic blasts stay non-fire.
  /// </summary>
  static void Before(object __instance,out int __state){__state=Depth;if(active() && (!(__instance is DelayBlast blast) || Named(blast.name)))Depth++;}
  /// <summary>
  /// Runs even when the method throws, restoring the saved depth so the counter cannot stay raised;
  /// the exception is returned unchanged so it still propagates.
  /// </summary>
  static Exception Finish(int __state,Exception __exception){Depth=__state;return __exception;}
  /// <summary>
  /// Adds the tag to the prefab itself, at most once, so later spawns from that prefab carry it
  /// too.
  /// </summary>
  static void Projectile(ref FireProjectileInfo fireProjectileInfo){var prefab=fireProjectileInfo.projectilePrefab;if(active() && prefab && (Depth>0 || Named(prefab.name)) && !prefab.GetComponent<FireTag>())prefab.AddComponent<FireTag>();}
 }
 internal static class FuelCell {
  static UncommonConfig c;
  internal static void Init(){
   c=new UncommonConfig("Fuel Cell","EquipmentMagazine",false);
   c.Pair("Equipment Charges",1f,1f,"Additional equipment charges. Vanilla: 1 per stack.");c.Pair("Cooldown Reduction (%)",15f,15f,"Multiplicative reduction for the first and each additional item. Vanilla: 15% per stack.");
   if(c.Enabled.Value){CommonItemSupport.Patch(UncommonItemSupport.Harmony,typeof(Inventory),"GetEquipmentSlotMaxCharges",typeof(FuelCell),null,"Charges",null,Type.EmptyTypes);UncommonItemSupport.Patch(typeof(Inventory),"CalculateEquipmentCooldownScale",typeof(FuelCell),null,"Cooldown");}
   // Shown total reduction compounds per stack: with 15% and 15% at two stacks it is
   // 100*(1-0.85*0.85) = 27.75%.
   c.StatValue=(key,n,value)=>key=="Cooldown Reduction (%)"?100f*(1f-(1f-Mathf.Clamp01(c.F("Cooldown Reduction (%)")/100))*Mathf.Pow(1-Mathf.Clamp01(c.F("Cooldown Reduction (%) Per Stack")/100),n-1)):value;c.Text(()=>"Gain "+c.V("Equipment Charges","","cIsUtility")+" additional <style=cIsUtility>equipment charges</style>. Reduce equipment cooldown by "+c.V("Cooldown Reduction (%)","%","cIsUtility")+".",()=>"Gain an additional <style=cIsUtility>equipment charge</style> and reduce equipment cooldown.");
  }
  /// <summary>
  /// Subtracts one charge per stack before adding the configured total, then keeps the result
  /// within 1 to 255.
  /// </summary>
  static void Charges(Inventory __instance,ref int __result){if(!c.Active)return;int n=__instance.GetItemCountEffective(c.Item);if(n>0)__result=Mathf.Clamp(__result-n+Mathf.RoundToInt(c.Total("Equipment Charges",n)),1,255);}
  /// <summary>
  /// Divides out 0.85 per stack and applies the configured factors instead; with both settings at
  /// 15% and n=2 the factor is 0.85*0.85/0.7225 = 1, leaving the result unchanged.
  /// </summary>
  static void Cooldown(Inventory __instance,ref float __result){if(!c.Active)return;int n=__instance.GetItemCountEffective(c.Item);if(n>0)__result=__result*(Mathf.Pow(1-Mathf.Clamp01(c.F("Cooldown Reduction (%)")/100),1)*Mathf.Pow(1-Mathf.Clamp01(c.F("Cooldown Reduction (%) Per Stack")/100),n-1)/Mathf.Pow(1-.15f,n));}
 }
 internal static class GhorsTome {
  static UncommonConfig c;
  internal static void Init(){
   c=new UncommonConfig("Ghor's Tome","BonusGoldPackOnKill");
   c.Pair("Trigger Chance (%)",4f,4f,"Chance on kill to drop a gold treasure. Vanilla: 4% per stack.");c.N("Gold",25f,"Base gold per treasure, scaled by difficulty. Vanilla: 25.",0,1e5f);
   c.NativeCount("RoR2.GlobalEventManager","OnCharacterDeath",4f,"Trigger Chance (%)");
   MoneyPackSupport.Register(c);
   c.Text(()=>c.V("Trigger Chance (%)","%","cIsUtility")+" chance on kill to drop a treasure worth <style=cIsUtility>$"+c.F("Gold")+"</style>. Value increases over time.",()=>"Chance on kill to drop a <style=cIsUtility>gold treasure</style>.");
  }
 }
 internal static class GreenScrap {
  static UncommonConfig c;
  internal static void Init(){
   c=new UncommonConfig("Item Scrap, Green","ScrapGreen");
   c.B("Prioritize At Printers",true,"Use green scrap before ordinary green items at printers. Vanilla: true.");
   // Runs after load, when item tags are final. The Scrap tag is added without duplication or
   // removed, depending on the setting.
   RoR2Application.onLoad+=()=>{if(c.Enabled.Value && c.Item){var t=new List<ItemTag>(c.Item.tags);if(c.B("Prioritize At Printers")){if(!t.Contains(ItemTag.Scrap))t.Add(ItemTag.Scrap);}else t.Remove(ItemTag.Scrap);c.Item.tags=t.ToArray();}};
   c.Text(()=>"Does nothing. "+(c.B("Prioritize At Printers")?"<style=cIsUtility>Prioritized</style> when using uncommon 3D Printers.":"Can be exchanged at uncommon 3D Printers."),()=>"Can be exchanged at <style=cIsUtility>uncommon 3D Printers</style>.");
  }
 }
 internal static class HarvesterScythe {
  static UncommonConfig c;
  internal static void Init(){
   c=new UncommonConfig("Harvester's Scythe","HealOnCrit",true);
   c.Pair("Healing",4f,2f,"Flat healing on a critical hit. Vanilla: 8 +4 per stack.");c.Pair("Damage Healed (%)",5f,2f,"Heal this percentage of damage dealt on critical hits. Vanilla: 0%.");c.Pair("Critical Chance (%)",5f,0f,"Critical chance. Vanilla: 5% at any stack count.");c.Pair("Trigger Chance (%)",100f,0f,"Chance on each critical hit. Vanilla: 100%.");c.B("Scale Healing With Proc Coefficient",true,"Scale healing with the triggering hit's proc coefficient. Vanilla: true.");
   // Stops the game's own crit healing and crit bonus, which Hit and the Stats handler below
   // replace.
   c.Suppress("RoR2.GlobalEventManager","OnCrit",null);c.Suppress("RoR2.CharacterBody","RecalculateStats",null);
   UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=Hit;UncommonItemSupport.Stats+=b=>UncommonItemSupport.Add(b,"crit",c.Total("Critical Chance (%)",c.Count(b)));
   c.Text(()=>"Gain "+c.V("Critical Chance (%)","%","cIsDamage")+" <style=cIsDamage>critical chance</style>. Critical hits heal for "+c.V("Healing","","cIsHealing")+" plus "+c.V("Damage Healed (%)","%","cIsHealing")+" of damage dealt.",()=>"Critical strikes <style=cIsHealing>heal</style> you. Gain critical chance.");
  }
  /// <summary>
  /// Skips hits with zero proc coefficient and chains that already include HealOnCrit. The heal's
  /// mask carries HealOnCrit so the heal cannot chain back into this item. With totals of 4 healing
  /// and 5%, a 100-damage crit heals 9, or 4.5 at proc coefficient 0.5 when scaling is on.
  /// </summary>
  static void Hit(DamageReport r){var n=c.Count(r.attackerBody);if(n>0&&r.damageInfo.crit&&r.damageInfo.procCoefficient>0&&!r.damageInfo.procChainMask.HasProc(ProcType.HealOnCrit)&&UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",n),r.attackerBody)){var mask=r.damageInfo.procChainMask;mask.AddProc(ProcType.HealOnCrit);float h=c.Total("Healing",n)+r.damageDealt*c.Total("Damage Healed (%)",n)/100;r.attackerBody.healthComponent.Heal(h*(c.B("Scale Healing With Proc Coefficient")?r.damageInfo.procCoefficient:1),mask,true);}}
 }
 internal static class HopooFeather {
  static UncommonConfig c;
  internal static void Init(){
   c=new UncommonConfig("Hopoo Feather","Feather");
   c.Pair("Extra Jumps",1f,1f,"Additional airborne jumps. Vanilla: 1 per stack.");c.N("Air Jump Horizontal Multiplier",1.5f,"Horizontal speed multiplier for additional jumps. Vanilla: 1.5.",0,1e5f);c.N("Air Jump Vertical Multiplier",1.5f,"Vertical jump multiplier for additional jumps. Vanilla: 1.5.",0,1e5f);
   c.Suppress("RoR2.CharacterBody","RecalculateStats",null);
   // maxJumpCount is written through reflection after the game's stat pass and rounded to whole
   // jumps.
   UncommonItemSupport.Ensure();UncommonItemSupport.Stats+=b=>{var n=c.Count(b);if(n>0){var p=RaldaLio.ReflectionTools.Property(typeof(CharacterBody),"maxJumpCount");p.SetValue(b,b.maxJumpCount+Mathf.RoundToInt(c.Total("Extra Jumps",n)),null);}};
   // Both calls replace the 1.5 literal in ProcessJump; each points it at a different setting.
   c.Literal("EntityStates.GenericCharacterMain","ProcessJump",1.5f,()=>c.F("Air Jump Horizontal Multiplier"),"JumpBoost", 0, 90);
   c.Literal("EntityStates.GenericCharacterMain","ProcessJump",1.5f,()=>c.F("Air Jump Vertical Multiplier"),"JumpBoost", 1, 90);
   c.Text(()=>"Gain "+c.V("Extra Jumps","","cIsUtility")+" additional jumps in the air.",()=>"Gain an additional <style=cIsUtility>jump</style>.");
  }
 }
 internal static class HuntersHarpoon {
  static UncommonConfig c;
  /// <summary>
  /// speed is the visible haste buff. clock is hidden, and while fading is enabled its stack count
  /// holds the remaining time in tenths of a second.
  /// </summary>
  static BuffDef speed,clock;
  static readonly List<UnityEngine.Object> iconAssets=new List<UnityEngine.Object>();
  /// <summary>
  /// Weak table keyed by body, so timers are dropped along with their bodies.
  /// </summary>
  static readonly ConditionalWeakTable<CharacterBody,State> states=new ConditionalWeakTable<CharacterBody,State>();
  sealed class State{internal float Remaining;}
  internal static void Init(){
   c=new UncommonConfig("Hunter's Harpoon","MoveSpeedOnKill",true);
   c.B("Rework",true,"Critical hits reduce skill cooldowns instead of granting speed on kill.");
   c.B("Change Rarity To Legendary",true,"Move Hunter's Harpoon into Legendary loot pools. Restart to apply. Vanilla: false.");
   c.Pair("Critical Chance (%)",10f,0f,"Rework critical chance. Vanilla: 0%.");c.Pair("Cooldown Reduction",1f,1f,"Seconds removed from skill cooldowns on a critical hit, multiplied by the triggering attack's proc coefficient. Vanilla: 0.");
   c.Pair("Movement Speed (%)",50f,0f,"Movement speed after a kill in normal mode. Vanilla: 125%.");c.B("Fade Speed Over Duration",false,"Speed falls as the remaining duration decreases. Vanilla: true.");c.Pair("Duration",1f,1f,"Seconds gained per kill in normal mode. Vanilla: 1 +0.5 per stack.");c.B("Duration Stacks",true,"Kills add duration to the remaining speed buff. Vanilla: true.");c.Pair("Maximum Duration",25f,5f,"Maximum seconds of speed. Vanilla: no practical cap.");c.Pair("Trigger Chance (%)",100f,0f,"Chance on a qualifying critical hit or kill. Vanilla: 100%.");c.Suppress("RoR2.GlobalEventManager","OnCharacterDeath",null);
   speed=UncommonItemSupport.Buff("Harpoon Haste",false,()=>DLC1Content.Buffs.KillMoveSpeed,()=>"Increased <style=cIsUtility>movement speed</style>.");clock=UncommonItemSupport.Buff("Harpoon Duration",false,()=>DLC1Content.Buffs.KillMoveSpeed,()=>"Remaining harpoon haste duration.");clock.isHidden=true;
   UncommonItemSupport.Ensure();UncommonItemSupport.Hit+=Hit;UncommonItemSupport.Kill+=Kill;UncommonItemSupport.Tick+=Tick;UncommonItemSupport.Stats+=Stats;RoR2Application.onLoad+=ChangeRarity;
   // In rework mode only the crit, cooldown and trigger settings are shown; otherwise crit and
   // cooldown are hidden.
   c.ShowStat=key=>c.B("Rework")?key.StartsWith("Critical Chance")||key.StartsWith("Cooldown Reduction")||key.StartsWith("Trigger Chance"):!key.StartsWith("Critical Chance")&&!key.StartsWith("Cooldown Reduction");
   c.Text(()=>c.B("Rework")?"Gain "+c.V("Critical Chance (%)","%","cIsDamage")+" <style=cIsDamage>critical chance</style>. Critical hits reduce <style=cIsUtility>skill cooldowns</style> by "+c.V("Cooldown Reduction","s","cIsUtility")+".":"Kills increase <style=cIsUtility>movement speed</style> by "+c.V("Movement Speed (%)","%","cIsUtility")+" for "+c.V("Duration","s","cIsUtility")+"."+(c.B("Duration Stacks")?" Additional kills extend the duration, up to "+c.V("Maximum Duration","s","cIsUtility")+".":""),()=>c.B("Rework")?"Critical strikes reduce <style=cIsUtility>skill cooldowns</style>. Gain critical chance.":"Kills grant a burst of <style=cIsUtility>movement speed</style>.");
  }
  static void ChangeRarity(){
   // Runs on load; does nothing when the item is inactive, the option is off, or the item is
   // missing.
   if(!(c.Active && c.B("Change Rarity To Legendary")) || !c.Item)return;
   var legendary=ItemTierCatalog.GetItemTierDef(ItemTier.Tier3);c.Item._itemTierDef=legendary;
   // Updates the pickup's tier, colours and droplet so drops look legendary, and
   // PickupTransmutationManager.RebuildPickupGroups below refreshes the transmutation pools.
   var pickup=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(c.Item.itemIndex));if(pickup!=null){pickup.itemTier=ItemTier.Tier3;pickup.baseColor=ColorCatalog.GetColor(legendary.colorIndex);pickup.darkColor=ColorCatalog.GetColor(legendary.darkColorIndex);pickup.dropletDisplayPrefab=legendary.dropletDisplayPrefab;}
   RecolourIcon(c.Item,legendary);PickupTransmutationManager.RebuildPickupGroups();
  }
  static void RecolourIcon(ItemDef item,ItemTierDef tier){
   // Prefers a sprite already assigned on the item; otherwise the addressable reference is used.
   var iconField=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSprite");var direct=iconField?.GetValue(item) as Sprite;if(direct)ApplyIcon(item,tier,direct);
   else{
    var reference=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSpriteReference")?.GetValue(item) as AssetReferenceT<Sprite>;if(reference==null||!reference.RuntimeKeyIsValid())return;
    if(reference.Asset is Sprite loaded){ApplyIcon(item,tier,loaded);return;}
    // Reuses an existing load handle when valid so the asset is not loaded twice. Recolouring
    // happens on completion only if the load succeeded with a sprite.
    var handle=reference.OperationHandle.IsValid()?reference.OperationHandle.Convert<Sprite>():reference.LoadAssetAsync();
    handle.Completed+=operation=>{if(operation.Status==UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded && operation.Result)ApplyIcon(item,tier,operation.Result);};
   }
  }
  static void ApplyIcon(ItemDef item,ItemTierDef tier,Sprite source){
   var iconField=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSprite");
   RenderTexture temp=null;var previous=RenderTexture.active;Texture2D pixels=null;
   try{
    // The texture is copied into a temporary render target so its pixels can be read back even
    // when the source texture itself is not readable.
    var rect=source.textureRect;temp=RenderTexture.GetTemporary(source.texture.width,source.texture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);Graphics.Blit(source.texture,temp);RenderTexture.active=temp;
    // Reads only the sprite's region of the texture into a new texture starting at its origin.
    pixels=new Texture2D((int)rect.width,(int)rect.height,TextureFormat.RGBA32,false);pixels.ReadPixels(rect,0,0);
    var colours=pixels.GetPixels();Color.RGBToHSV(ColorCatalog.GetColor(tier.colorIndex),out var targetHue,out _,out _);
    // Only opaque pixels that count as green change: saturation at least 0.35, hue between 0.16
    // and 0.48, green above red by 8%, and green at least 95% of blue. Each such pixel takes the
    // tier colour's hue and keeps its own saturation, value and alpha.
    for(int i=0;i<colours.Length;i++){var original=colours[i];Color.RGBToHSV(original,out var h,out var s,out var v);var maskedGreen=s>=.35f&&h>=.16f&&h<=.48f&&original.g>original.r*1.08f&&original.g>original.b*.95f;if(original.a<=0||!maskedGreen)continue;var colour=Color.HSVToRGB(targetHue,s,v);colour.a=original.a;colours[i]=colour;}
    pixels.SetPixels(colours);pixels.Apply();pixels.name="melreVexHuntersHarpoonLegendaryIcon";
    // The new texture and sprite are held in iconAssets, then assigned to the item's icon field.
    var picture=Sprite.Create(pixels,new Rect(0,0,pixels.width,pixels.height),new Vector2(.5f,.5f),source.pixelsPerUnit);picture.name=pixels.name;iconAssets.Add(pixels);iconAssets.Add(picture);iconField?.SetValue(item,picture);
    var referenceField=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSpriteReference");if(referenceField!=null)referenceField.SetValue(item,Activator.CreateInstance(referenceField.FieldType,""));
    // The pickup definition receives the same texture and sprite, so pickup displays show the
    // recoloured icon too.
    var pickup=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));if(pickup!=null){RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconTexture")?.SetValue(pickup,pixels);RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconSprite")?.SetValue(pickup,picture);var spriteReference=RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconSpriteReference");if(spriteReference!=null)spriteReference.SetValue(pickup,Activator.CreateInstance(spriteReference.FieldType,""));}
   }catch(Exception e){if(pixels)UnityEngine.Object.Destroy(pixels);RaldaLio.Log.Warning("Hunter's Harpoon icon recolour failed: "+e);}
   finally{RenderTexture.active=previous;if(temp)RenderTexture.ReleaseTemporary(temp);}
  }
  /// <summary>
  /// Rework only: each crit with a positive proc coefficient that passes the roll cuts cooldowns by
  /// the total scaled by that coefficient, for example 1s at 0.5 gives 0.5s.
  /// </summary>
  static void Hit(DamageReport r){var body=r.attackerBody;int n=c.Count(body);if(n>0&&c.B("Rework")&&r.damageInfo.crit&&r.damageInfo.procCoefficient>0&&UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",n),body))UncommonItemSupport.Cooldowns(body,c.Total("Cooldown Reduction",n)*r.damageInfo.procCoefficient);}
  /// <summary>
  /// Normal mode only. Remaining becomes min(maximum, previous-or-zero + duration): at 2.3s left
  /// with 1s duration and a 25s cap it becomes 3.3s, so clock gets ceil(33) = 33 stacks when
  /// fading.
  /// </summary>
  static void Kill(DamageReport r){var body=r.attackerBody;int n=c.Count(body);if(n==0||c.B("Rework")||!UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",n),body))return;var s=states.GetOrCreateValue(body);s.Remaining=Mathf.Min(c.Total("Maximum Duration",n),(c.B("Duration Stacks")?s.Remaining:0)+c.Total("Duration",n));body.SetBuffCount(speed.buffIndex,s.Remaining>0?1:0);body.SetBuffCount(clock.buffIndex,c.B("Fade Speed Over Duration")?Mathf.CeilToInt(s.Remaining*10):0);}
  /// <summary>
  /// Counts down by one fixed step per call and clears the timer when the item is lost or rework is
  /// on. The haste buff is removed at zero, and while fading, stats are marked dirty every tick so
  /// speed follows the timer.
  /// </summary>
  static void Tick(CharacterBody b){if(!states.TryGetValue(b,out var s)||s.Remaining<=0)return;s.Remaining=Mathf.Max(0,s.Remaining-Time.fixedDeltaTime);if(c.Count(b)==0||c.B("Rework"))s.Remaining=0;if(s.Remaining==0)b.SetBuffCount(speed.buffIndex,0);b.SetBuffCount(clock.buffIndex,c.B("Fade Speed Over Duration")?Mathf.CeilToInt(s.Remaining*10):0);if(c.B("Fade Speed Over Duration"))b.MarkAllStatsDirty();}
  /// <summary>
  /// When fading, the factor is remaining time over the per-kill duration, clamped to 0..1; clock
  /// stacks are used only if the body has no timer. At 0.5s left of a 1s duration, 50% speed
  /// becomes 25%.
  /// </summary>
  static void Stats(CharacterBody b){int n=c.Count(b);if(n==0)return;if(c.B("Rework"))UncommonItemSupport.Add(b,"crit",c.Total("Critical Chance (%)",n));else if(b.HasBuff(speed)){float f=c.B("Fade Speed Over Duration")? Mathf.Clamp01((states.TryGetValue(b,out var s)?s.Remaining:b.GetBuffCount(clock)/10f)/Mathf.Max(.01f,c.Total("Duration",n))) : 1;UncommonItemSupport.Scale(b,"moveSpeed",c.Total("Movement Speed (%)",n)*f);}}
 }
}
