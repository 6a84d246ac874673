/*
 * Adjusts two lunar items. MercurialRachis registers a config callback that exposes one literal
 * and several static fields of the random damage zone behaviour, plus its assets and ward prefab.
 * NeutroniumWeight builds its config and, when enabled, adds a hidden "released" item and Harmony
 * patches for inventory removal, stat recalculation, the held-item behaviour, native transfers and
 * the logbook. Under the rework, held stacks scale stats down with diminishing returns. Each
 * removed stack becomes a released stack, whose count adds a permanent bonus. The released item's
 * icon is copied from the source item at load and turned grey.
 */
using EntityStates;
using HarmonyLib;
using KinematicCharacterController;
using On.EntityStates;
using R2API;
using Tweaks.Items.Common;
using Tweaks.Items.Uncommon;
using R2API.ContentManagement;
using RoR2;
using RoR2.CharacterAI;
using RoR2.CharacterSpeech;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using Tweaks;
using Tweaks.ModCompatibility;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = System.Object;
namespace Tweaks.Items.Lunar
{
    internal static class MercurialRachis
    {
        const string Body = "RoR2.CharacterBody";
        const string Health = "RoR2.HealthComponent";
        const string Events = "RoR2.GlobalEventManager";

/// <summary>
/// Configure runs when LunarConfigSupport invokes it for the "RandomDamageZone" key, not at the
/// moment Init is called.
/// </summary>
internal static void Init() => LunarConfigSupport.Register("RandomDamageZone", Configure);
        static void Configure(LunarConfig c)
        {
            var u = c.Values;
    // Exposes the 0.5 constant in CharacterBody.RecalculateStats as the damage increase setting;
    // the remaining arguments go to LunarConfig.Literal unchanged.
    c.Literal(Body, "RecalculateStats", 0.5f, "Damage Increase (%)", 100, 0, "PowerBuff", 20);
            // Names the behaviour's FixedUpdate in Type|Method form and is passed to each
            // StaticField call below.
            const string flow = "RoR2.Items.RandomDamageZoneBodyBehavior|FixedUpdate";
            c.StaticField("RoR2.Items.RandomDamageZoneBodyBehavior", "wardDuration", new[] {flow});
            c.StaticField("RoR2.Items.RandomDamageZoneBodyBehavior", "wardRespawnRetryTime", new[] {flow});
            c.StaticField("RoR2.Items.RandomDamageZoneBodyBehavior", "baseWardRadius", new[] {flow});
            c.StaticField("RoR2.Items.RandomDamageZoneBodyBehavior", "wardRadiusMultiplierPerStack", new[] {flow});
            c.Literal("RoR2.Items.RandomDamageZoneBodyBehavior", "FindWardSpawnPosition", 50, "Find Ward Spawn Position - Value", 1, 0);
            c.Assets("RoR2.Items.RandomDamageZoneBodyBehavior");
            c.Prefab(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/DamageZoneWard"));
        }
    }

    internal static class NeutroniumWeight
    {
        /// <summary>
        /// Config shared by every patch and callback below; most of them read Rework through it on
        /// each call, so a toggle takes effect without re-patching.
        /// </summary>
        static UncommonConfig c;
        /// <summary>
        /// Released item created in Init; it stays null when the item is disabled, which is why
        /// later code tests it before use.
        /// </summary>
        static ItemDef consumed;
        /// <summary>
        /// Captured at load so the vanilla text can be shown again while Rework is off.
        /// </summary>
        static string vanillaDescription;
        /// <summary>
        /// Index-aligned with properties; indices 3 and 4 (maximum health and shield) are the
        /// capacity stats that Apply handles separately.
        /// </summary>
        static readonly string[] stats = {"Damage", "Attack Speed", "Movement Speed", "Maximum Health", "Maximum Shield", "Regeneration", "Armour", "Critical Chance", "Jump Power", "Acceleration"};
        static readonly string[] properties = {"damage", "attackSpeed", "moveSpeed", "maxHealth", "maxShield", "regen", "armor", "crit", "jumpPower", "acceleration"};
        /// <summary>
        /// Holds the generated grey textures and sprites so they stay referenced for the whole
        /// session.
        /// </summary>
        static readonly List<UnityEngine.Object> iconAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Reflection handles into the game's held-debuff behaviour, read and invoked by
        /// HeldUpdate.
        /// </summary>
        static FieldInfo heldBuff, heldAttachment;
        static MethodInfo heldOnEnable, destroyAttachment;
        internal static void Init()
        {
            UncommonItemSupport.Ensure();
            c = new UncommonConfig("Neutronium Weight", "TransferDebuffOnHit", true, "Lunar");
            c.B("Rework", true, "Replace transfers on hit/death with a held stat penalty and a permanent consumed-item bonus when removed. Vanilla: false.");
            c.B("Show Held Debuff Effect", false, "Show the native debuff icon and visual/audio effect continuously while holding the reworked item. Cosmetic only; stat penalties apply regardless. Vanilla: combat only.");
            // Each Pair also yields a key plus " Per Stack" entry, read elsewhere. The first three
            // stats default to 20 base and 10 per stack; the rest default to 0.
            for(int i=0;i<stats.Length;i++)c.Pair(stats[i]+" Reduction (%)", i<3?20:0, i<3?10:0, "Held stat reduction. Rework default: 20% +10% for damage/attack speed/movement speed; other stats 0%.");
            c.N("Stats Gained On Removal (%)", 50, "Consumed-item stat bonus as a percentage of the configured reduction: default 10% +5% per stack for the three affected stats.", 0, 100000f);
            c.N("Maximum Stat Reduction (%)", 99, "Cap on held penalties, to keep maximum health and movement above zero.", 0, 99.99f);

            // Patches are installed only if the item is enabled at startup. The text and stat
            // registrations after this block always run.
            if(c.Enabled.Value)
            {
                // A NoTier, non-removable, consumed item that the removal hooks grant in place of
                // each removed stack.
                consumed=ScriptableObject.CreateInstance<ItemDef>();consumed.name="SelriNiaNeutroniumWeightConsumed";consumed.nameToken="MELREVEX_NEUTRONIUM_CONSUMED_NAME";
                consumed.pickupToken="MELREVEX_NEUTRONIUM_CONSUMED_PICKUP";consumed.descriptionToken="MELREVEX_NEUTRONIUM_CONSUMED_DESC";consumed.loreToken=string.Empty;consumed.deprecatedTier=ItemTier.NoTier;consumed.canRemove=false;consumed.isConsumed=true;
                consumed.hidden=false;consumed.tags=new[] {ItemTag.OnKillEffect,ItemTag.AIBlacklist};ContentAddition.AddItemDef(consumed);
                UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(RoR2.UI.LogBook.LogBookController),"BuildPickupEntries"),
                    postfix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(HideReleasedLogbookEntry)));

                c.Suppress("RoR2.GlobalEventManager","ProcessHitEnemy",()=>c.B("Rework"));
                c.Suppress("RoR2.GlobalEventManager","HandleCharacterDeath",()=>c.B("Rework"));

                // A removal through this overload lowers the permanent count. The prefix records
                // the count before the call and the postfix compares it with the count after.
                UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(Inventory),nameof(Inventory.GiveItemPermanent),new[] {typeof(ItemIndex),typeof(int)}),
                    prefix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(RemoveBefore)),postfix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(RemoveAfter)));
                UncommonItemSupport.Harmony.Patch(RaldaLio.ReflectionTools.Method(typeof(CharacterBody),nameof(CharacterBody.RecalculateStats)),transpiler:new HarmonyMethod(typeof(NeutroniumWeight),nameof(StatsIL)));
                // Passing true makes GetType throw, so a renamed game type stops Init here instead
                // of leaving null handles.
                var held=typeof(CharacterBody).Assembly.GetType("RoR2.Items.TransferDebuffOnHitHeldBehavior",true);
                heldBuff=AccessTools.Field(held,"buff");heldAttachment=AccessTools.Field(held,"attachment");
                heldOnEnable=AccessTools.Method(held,"OnEnable");destroyAttachment=AccessTools.Method(held,"DestroyAttachment");
                UncommonItemSupport.Harmony.Patch(heldOnEnable,prefix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(HeldEnable)));
                UncommonItemSupport.Harmony.Patch(AccessTools.Method(held,"FixedUpdate"),prefix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(HeldUpdate)));
                var utils=typeof(CharacterBody).Assembly.GetType("RoR2.Items.TransferDebuffOnHitUtils",true);
                // Each prefix returns false under the rework, so Harmony skips the native
                // projectile and transfer methods.
                foreach(var m in utils.GetMethods(BindingFlags.Public|BindingFlags.Static))if(m.Name=="FireProjectile"||m.Name=="TransferItem"||m.Name=="TransferItemToNearest")UncommonItemSupport.Harmony.Patch(m,prefix:new HarmonyMethod(typeof(NeutroniumWeight),nameof(AllowNativeTransfer)));
                // Only the non-capacity stats are applied through this event; capacities are
                // applied by the call that StatsIL injects.
                UncommonItemSupport.Stats+=Stats;
            }
            // Copies icon and model fields by reflection and skips any field name that does not
            // exist, then copies the matching PickupDef fields before greying the icon.
            RoR2Application.onLoad+=()=>{var u=c.Item;if(u){vanillaDescription=Language.GetString(u.descriptionToken);if(consumed){foreach(var name in new[] {"pickupIconSprite","pickupIconSpriteReference","pickupModelPrefab","pickupModelReference"}){var f=RaldaLio.ReflectionTools.Field(typeof(ItemDef),name);if(f!=null)f.SetValue(consumed,f.GetValue(u));}
                        var released=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(consumed.itemIndex));var source=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(u.itemIndex));
                        if(released!=null&&source!=null)foreach(var name in new[] {"iconSprite","iconSpriteReference","iconTexture","displayPrefab","displayPrefabReference"}){var f=RaldaLio.ReflectionTools.Field(typeof(PickupDef),name);if(f!=null)f.SetValue(released,f.GetValue(source));}
                        RecolourIcon(consumed);}}};
            CommonItemSupport.Text("MELREVEX_NEUTRONIUM_CONSUMED_NAME",()=>"Neutronium Weight (Released)");
            CommonItemSupport.Text("MELREVEX_NEUTRONIUM_CONSUMED_PICKUP",()=>"Permanently increases damage, attack speed and movement speed.");
            CommonItemSupport.Text("MELREVEX_NEUTRONIUM_CONSUMED_DESC",BonusDescription);
            LookingGlassStatRegistry.RegisterItem(()=>consumed?consumed.itemIndex:ItemIndex.None,(master,n,_)=>ReleasedStats(n),()=>Reworked);
            c.ShowStat=key=>c.B("Rework")&&key.EndsWith(" Reduction (%)",StringComparison.Ordinal);
            // Under the rework, reduction entries display the capped diminishing percent for the
            // given stack count instead of the raw value.
            c.StatValue=(key,count,value)=>c.B("Rework")&&key.EndsWith(" Reduction (%)",StringComparison.Ordinal)?Mathf.Min(c.F("Maximum Stat Reduction (%)"),DiminishingPercent(c.F(key),c.F(key+" Per Stack"),count)):value;
            c.Text(()=>c.B("Rework")?StatDescription(false)+" "+StatDescription(true,true):vanillaDescription,()=>c.B("Rework")?"<style=cIsHealth>Reduce stats while held.</style> Removing it permanently increases stats.":"Reduces stats in combat. Transfers to enemies on hit.");
        }

static void HideReleasedLogbookEntry(ref RoR2.UI.LogBook.Entry[] __result)
{
    // Removes every logbook entry that carries the released item's name token; the array is
    // rebuilt only when a match exists.
    if(__result!=null&&Array.Exists(__result,entry=>entry?.nameToken==consumed.nameToken))
        __result=Array.FindAll(__result,entry=>entry?.nameToken!=consumed.nameToken);
}


        static string BonusDescription()
        {
            var s=StatDescription(true);
            return string.IsNullOrEmpty(s)?"Grants no stat bonuses with the current settings.":s;
        }
        /// <summary>
        /// Builds one line per stat with a nonzero bonus. For example, if Total gives 30 and the
        /// gain setting is 50, the line shows +15%.
        /// </summary>
        static string ReleasedStats(int count)
        {
            var text="";
            foreach(var key in stats){var v=c.Total(key+" Reduction (%)",count)*c.F("Stats Gained On Removal (%)")/100;if(v!=0)text=LookingGlassStatRegistry.AddValue(text,key+" Bonus",v,"%","#E5C962","+");}
            return text;
        }
        /// <summary>
        /// Stats with the same scaled base and per-stack values share one sentence. With the
        /// defaults, damage, attack speed and movement speed form one group: "Reduce … by 20%" for
        /// the penalty, and 10% (+5% per stack) for the bonus at a 50% gain.
        /// </summary>
        static string StatDescription(bool bonus,bool removal=false)
        {
            var factor=bonus?c.F("Stats Gained On Removal (%)")/100:1;
            return string.Join(" ",stats
            .Where(s=>c.F(s+" Reduction (%)")!=0||c.F(s+" Reduction (%) Per Stack")!=0)
            .GroupBy(s=>new{First=c.F(s+" Reduction (%)")*factor,Extra=c.F(s+" Reduction (%) Per Stack")*factor})
            .Select(g=>{var labels=g.Select(s=>s.ToLowerInvariant()).ToArray();var names=labels.Length<2?labels[0]:string.Join(", ",labels.Take(labels.Length-1))+" and "+labels.Last();var style=bonus?"cIsUtility":"cIsHealth";return (removal?"Removing this item permanently increases ":bonus?"Increase ":"Reduce ")+names+" by <style="+style+">"+g.Key.First.ToString("0.##")+"%</style>"+(g.Key.Extra==0?"":bonus?" <style=cStack>(+"+g.Key.Extra.ToString("0.##")+"% per stack)</style>":" <style=cStack>(diminishing with additional stacks)</style>")+".";}));
        }
        /// <summary>
        /// Requires the item to be active and Rework on; every hook below falls back to native
        /// behaviour otherwise.
        /// </summary>
        static bool Reworked=>c.Active&&c.B("Rework");
        static bool AllowNativeTransfer()=>!Reworked;
        /// <summary>
        /// Returning false skips the native OnEnable, so no debuff visuals appear unless the
        /// cosmetic option is set.
        /// </summary>
        static bool HeldEnable()=>!Reworked||c.B("Show Held Debuff Effect");
        /// <summary>
        /// Replaces the native FixedUpdate under the rework. On clients it does nothing. On the
        /// server it keeps a single debuff stack while visible and strips all stacks otherwise. It
        /// then destroys or recreates the attachment through the game's own methods.
        /// </summary>
        static bool HeldUpdate(object __instance)
        {
            if(!Reworked)return true;if(!NetworkServer.active)return false;
            var component=__instance as Component;var body=component?component.GetComponent<CharacterBody>():null;if(!body)return false;
            BuffDef debuff=heldBuff?.GetValue(null) as BuffDef;
            bool visible=c.B("Show Held Debuff Effect")&&c.Count(body)>0;
            if(debuff){if(visible&&!body.HasBuff(debuff))body.AddBuff(debuff);else if(!visible)while(body.HasBuff(debuff))body.RemoveBuff(debuff);}
            var attachment=heldAttachment?.GetValue(__instance) as UnityEngine.Object;if(!visible&&attachment)destroyAttachment.Invoke(__instance,null);else if(visible&&!attachment)heldOnEnable.Invoke(__instance,null);
            return false;
        }
        /// <summary>
        /// A state of 0 makes RemoveAfter do nothing. A count is recorded only on the server, under
        /// the rework, and for this item.
        /// </summary>
        static void RemoveBefore(Inventory __instance,ItemIndex itemIndex,out int __state)=>__state=NetworkServer.active&&Reworked&&c.Item&&itemIndex==c.Item.itemIndex?__instance.GetItemCountPermanent(itemIndex):0;
        static void RemoveAfter(Inventory __instance,ItemIndex itemIndex,int __state)
        {
            // For example, 3 stacks before and 1 after gives 2 released stacks. Increases give a
            // non-positive difference and are ignored.
            if(__state<=0||!consumed)return;var gained=__state-__instance.GetItemCountPermanent(itemIndex);
            if(gained>0){__instance.GiveItemPermanent(consumed,gained);var m=__instance.GetComponent<CharacterMaster>();if(m)CharacterMasterNotificationQueue.SendTransformNotification(m,c.Item.itemIndex,consumed.itemIndex,CharacterMasterNotificationQueue.TransformationType.Default);}
        }

        /// <summary>
        /// Uses a direct sprite if one is set. Otherwise it uses an addressable reference's loaded
        /// asset, or loads it asynchronously and applies the icon on completion. An invalid
        /// reference leaves the icon unchanged.
        /// </summary>
        static void RecolourIcon(ItemDef item)
        {
            var source=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSprite")?.GetValue(item) as Sprite;
            if(source) {ApplyIcon(item,source);return;}
            var reference=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSpriteReference")?.GetValue(item) as UnityEngine.AddressableAssets.AssetReferenceT<Sprite>;
            if(reference==null||!reference.RuntimeKeyIsValid())return;
            var existing=reference.Asset as Sprite;
            if(existing!=null){ApplyIcon(item,existing);return;}
            var handle=reference.OperationHandle.IsValid()?reference.OperationHandle.Convert<Sprite>():reference.LoadAssetAsync();
            handle.Completed+=operation=>{if(operation.Status==UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded&&operation.Result)ApplyIcon(item,operation.Result);};
        }

        /// <summary>
        /// Blits the whole texture into a temporary render texture and reads back only the sprite's
        /// rect, since the sprite may sit in an atlas. Each pixel becomes 70% of its grayscale
        /// value with alpha kept. The new sprite is then set on the item and pickup, and their
        /// references are replaced with new instances.
        /// </summary>
        static void ApplyIcon(ItemDef item,Sprite source)
        {
            RenderTexture temporary=null;RenderTexture previous=RenderTexture.active;Texture2D readable=null;
            try
            {
                var rect=source.textureRect;temporary=RenderTexture.GetTemporary(source.texture.width,source.texture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
                Graphics.Blit(source.texture,temporary);RenderTexture.active=temporary;
                readable=new Texture2D((int)rect.width,(int)rect.height,TextureFormat.RGBA32,false);readable.ReadPixels(rect,0,0);
                var pixels=readable.GetPixels();
                for(int i=0;i<pixels.Length;i++)
                {
                    var pixel=pixels[i];var gray=pixel.grayscale*0.7f;pixels[i]=new Color(gray,gray,gray,pixel.a);
                }
                readable.SetPixels(pixels);readable.Apply();readable.name="melreVexNeutroniumWeightReleasedIcon";
                var icon=Sprite.Create(readable,new Rect(0,0,readable.width,readable.height),new Vector2(.5f,.5f),source.pixelsPerUnit);icon.name=readable.name;
                iconAssets.Add(readable);iconAssets.Add(icon);
                RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSprite")?.SetValue(item,icon);
                    var reference=RaldaLio.ReflectionTools.Field(typeof(ItemDef),"pickupIconSpriteReference");
                    if(reference!=null)reference.SetValue(item,Activator.CreateInstance(reference.FieldType,""));
                var pickup=PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(item.itemIndex));
                if(pickup!=null)
                {
                    RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconTexture")?.SetValue(pickup,readable);
                    RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconSprite")?.SetValue(pickup,icon);
                    var pickupReference=RaldaLio.ReflectionTools.Field(typeof(PickupDef),"iconSpriteReference");if(pickupReference!=null)pickupReference.SetValue(pickup,Activator.CreateInstance(pickupReference.FieldType,""));
                }
            }catch(Exception e){if(readable)UnityEngine.Object.Destroy(readable);RaldaLio.Log.Warning("Released Neutronium Weight icon creation failed: "+e);}
            finally{RenderTexture.active=previous;if(temporary)RenderTexture.ReleaseTemporary(temporary);}
        }
        /// <summary>
        /// The capacities flag selects either indices 3 and 4 or all the others. The penalty comes
        /// from held stacks, capped by the maximum setting. The bonus comes from effective released
        /// stacks. Both are passed to Scale separately.
        /// </summary>
        static void Apply(CharacterBody body,bool capacities)
        {
            if(!Reworked||!body.inventory)return;var count=c.Count(body);var removed=consumed?body.inventory.GetItemCountEffective(consumed):0;
            for(int i=0;i<stats.Length;i++)
            {
                if((i==3||i==4)!=capacities)continue;
                var key=stats[i]+" Reduction (%)";var percent=Mathf.Min(c.F("Maximum Stat Reduction (%)"),DiminishingPercent(c.F(key),c.F(key+" Per Stack"),count));
                var bonus=c.Total(stats[i]+" Reduction (%)",removed)*c.F("Stats Gained On Removal (%)")/100;
                UncommonItemSupport.Scale(body,properties[i],-percent);UncommonItemSupport.Scale(body,properties[i],bonus);
            }
        }

        /// <summary>
        /// Converts each percent to odds, p/(100−p), adds them and converts back. With first 20,
        /// extra 10 and 2 stacks: 0.25+0.111=0.361, giving 26.5%. One stack returns 20%, and the
        /// result stays below 100%.
        /// </summary>
        static float DiminishingPercent(float first,float extra,int count)
        {
            if(count<=0)return 0;
            double firstFraction=Math.Max(0,Math.Min(99.99,first));
            double extraFraction=Math.Max(0,Math.Min(99.99,extra));
            double additive=firstFraction/(100-firstFraction)+(count-1)*extraFraction/(100-extraFraction);
            return (float)(100*additive/(1+additive));
        }
        static void Stats(CharacterBody body)=>Apply(body,false);
        static void Capacities(CharacterBody body)=>Apply(body,true);
        /// <summary>
        /// Inserted after the native check of the held debuff, it forces that check false under the
        /// rework so the native penalty is not applied.
        /// </summary>
        static bool NativePenalty(bool native)=>Reworked?false:native;
        /// <summary>
        /// Finds get_maxHealth, get_maxShield, add and set_maxBarrier at offsets −4, −2, −1 and 0.
        /// It inserts ldarg.0 and a call to Capacities six instructions back, moving labels and
        /// blocks onto the new first instruction so branches still reach it. The first HasBuff
        /// after the Buffs.TransferDebuffOnHit field gets a NativePenalty call.
        /// </summary>
        static IEnumerable<CodeInstruction> StatsIL(IEnumerable<CodeInstruction> input)
        {
            var code=input.ToList();int editedCapacities=0;int editedPenalties=0;
            for(int i=6;i<code.Count;i++)if(code[i].operand is MethodInfo method&&method.Name=="set_maxBarrier"&&code[i-1].opcode==OpCodes.Add
                &&code[i-2].operand is MethodInfo shield&&shield.Name=="get_maxShield"
                &&code[i-4].operand is MethodInfo health&&health.Name=="get_maxHealth")
            {
                var capacity=new CodeInstruction(OpCodes.Ldarg_0){labels=code[i-6].labels};code[i-6].labels=new List<Label>();capacity.blocks.AddRange(code[i-6].blocks);code[i-6].blocks.Clear();
                code.InsertRange(i-6,new[]{capacity,new CodeInstruction(OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(NeutroniumWeight),nameof(Capacities)))});
                editedCapacities++;i+=2;
            }
            bool matchedDebuff=false;
            for(int i=0;i<code.Count;i++)
            {
                if(code[i].operand is FieldInfo debuff&&debuff.Name=="TransferDebuffOnHit"&&debuff.DeclaringType.Name=="Buffs")matchedDebuff=true;
                if(matchedDebuff&&code[i].operand is MethodInfo has&&has.Name=="HasBuff")
                {
                    code.Insert(i+1,new CodeInstruction(OpCodes.Call,RaldaLio.ReflectionTools.Method(typeof(NeutroniumWeight),nameof(NativePenalty))));
                    editedPenalties++;matchedDebuff=false;i++;
                }
            }
            // Each anchor must match exactly once; otherwise patching throws instead of producing
            // a partly edited method.
            if(editedCapacities!=1||editedPenalties!=1)throw new InvalidOperationException("Neutronium stat anchors changed: "+editedCapacities+"/"+editedPenalties);
            return code;
        }
    }
}
