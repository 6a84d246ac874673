/*
 * Adjusts the buddy granted by the item named "Orphaned Core" through settings and Harmony patches
 * on its controller, ram state and item-copy behaviour. When automatic cleansing is on, the pet
 * and interaction patches switch off manual petting, and a server-side per-controller countdown in
 * Tick calls Cleanse instead. Ram damage and proc coefficient come from the owner's stack count,
 * found by walking from the buddy's master to its owner. Item inheritance is replaced by a diff
 * that only adds or removes the copies this code placed itself, and any settings change re-runs
 * that copy for every live body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates.FriendUnit;
using RoR2;
using RoR2.Items;
using Tweaks.Items.Uncommon;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Items.Legendary;

internal static partial class OrphanedCore {
    /// <summary>
    /// One countdown per buddy controller, kept in a weak table so an entry goes away with its
    /// controller; -1 means "not started".
    /// </summary>
    private static readonly ConditionalWeakTable<FriendUnitController,Clock> clocks=new ConditionalWeakTable<FriendUnitController,Clock>();
    /// <summary>
    /// Per receiving inventory: the item counts this code copied last time, plus a flag that blocks
    /// nested copying.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory,Copies> copies=new ConditionalWeakTable<Inventory,Copies>();
    /// <summary>
    /// Private countdown on the controller; Interact sets it to zero whenever manual interaction is
    /// suppressed.
    /// </summary>
    private static readonly FieldInfo interactionTimer=RaldaLio.ReflectionTools.Field(typeof(FriendUnitController),"timer");
    /// <summary>
    /// The ram's OverlapAttack, read after OnEnter so its proc coefficient can be overwritten.
    /// </summary>
    private static readonly FieldInfo overlap=RaldaLio.ReflectionTools.Field(typeof(KineticAura),"attack");

    internal enum InheritanceMode { None, Movement, All }
    private static UncommonConfig c;
    private static ConfigEntry<InheritanceMode> inheritance;
    internal static void Init(){
        c=RareItemSupport.Config("Orphaned Core","PhysicsProjectile");
        c.B("Automatic Cleanse",true,"Replace pet-triggered cleansing with a periodic cleanse. Always includes the owner and also cleanses Buddy and nearby allies. Vanilla: false; pet to cleanse.");
        c.Pair("Cleanse Interval",30f,0f,"Seconds between automatic cleanses before stack cooldown reduction. Vanilla: pet interaction, 15-second recharge.");
        c.N("Cleanse Cooldown Reduction Per Stack (%)",10f,"Multiplicative cooldown reduction per additional item. Default: 30, 27, 24.3 seconds at one, two, three stacks.",0,100);
        c.Pair("Damage (%)",400f,400f,"Base ram damage before movement-speed scaling. Vanilla: 400% +400% per stack.");
        c.Pair("Proc Coefficient",1f,0f,"Ram proc coefficient. Vanilla: 1.");
        c.N("Respawn Delay",30f,"Seconds before replacing a lost Buddy. Vanilla: 30.",.1f,100000);
        // Bound directly rather than through c, and read through ConfigManager.Get wherever it is
        // used.
        inheritance=Config.ConfigManager.Bind(c.Section,"Item Inheritance",InheritanceMode.Movement,"Which owner items Buddy inherits: None, Movement (vanilla), or All. All excludes hidden/internal items and Orphaned Core itself to prevent recursive Buddy spawning. Equipment is not copied.");
        // Patches and literal rewrites are installed only when the item is enabled at startup; the
        // stat, description and settings hooks below are registered either way.
        if(c.Enabled.Value){
            // Tick and Ram are passed in the postfix position and return nothing; Pet, Interact
            // and Inherit are prefixes whose false result skips the game's method.
            UncommonItemSupport.Patch(typeof(FriendUnitController),"FixedUpdate",typeof(OrphanedCore),null,"Tick");
            UncommonItemSupport.Patch(typeof(FriendUnitController),"PetFriendUnit",typeof(OrphanedCore),"Pet");
            UncommonItemSupport.Patch(typeof(FriendUnitController),"ForceInteractibilityUpdate",typeof(OrphanedCore),"Interact");
            UncommonItemSupport.Patch(typeof(PhysicsProjectileBehavior),"InheritMovementItems",typeof(OrphanedCore),"Inherit");
            UncommonItemSupport.Patch(typeof(KineticAura),"OnEnter",typeof(OrphanedCore),null,"Ram");
            c.Field("EntityStates.FriendUnit.KineticAura","OnEnter","chargeDamageCoefficient",RamCoefficient);
            c.Field("EntityStates.FriendUnit.KineticAura","FixedUpdate","chargeDamageCoefficient",RamCoefficient);
            // Replaces the 30-second literal in the buddy's FixedUpdate with the configured
            // respawn delay.
            c.Literal("RoR2.Items.PhysicsProjectileBehavior","FixedUpdate",30f,()=>c.F("Respawn Delay"),null);
        }
        // Deferred until the game has loaded, so the radius default and the "Vanilla" text use the
        // game's own cleanse radius.
        RoR2Application.onLoad+=()=>{float r=FriendUnitLovesYou.cleanseRadius;c.Pair("Cleanse Radius",r,0,"Nearby-ally cleanse radius in metres. The owner is always included by automatic cleansing. Vanilla: "+r+".");};
        Config.ConfigManager.EffectiveSettingsChanged+=Refresh;
        // Keys starting with the interval or reduction names are kept out of the generic stat
        // display, since the LookingGlass line below shows the combined interval.
        c.ShowStat=k=>!k.StartsWith("Cleanse Interval")&&!k.StartsWith("Cleanse Cooldown Reduction");
        Tweaks.ModCompatibility.LookingGlassStatRegistry.RegisterItem(()=>c.Item?c.Item.itemIndex:ItemIndex.None,(m,n,_)=>$"Ram Damage: <style=cIsDamage>{Number(c.Total("Damage (%)",n))}%</style>"+(c.B("Automatic Cleanse")?$"\nAutomatic Cleanse: <style=cIsUtility>{Number(Interval(n))}s</style>":""),()=>c.Active);
        c.Text(Description,()=>c.B("Automatic Cleanse")?"Gain a buddy that rams enemies and automatically cleanses you.":"Gain a buddy that rams enemies. Pet it to cleanse negative effects.");
    }
    private static string Number(float f)=>f.ToString("0.##",CultureInfo.InvariantCulture);
    private static string Description(){
        string inh=Config.ConfigManager.Get(inheritance)==InheritanceMode.All?" Inherits your items.":Config.ConfigManager.Get(inheritance)==InheritanceMode.Movement?" Inherits your movement items.":"";
        string clean=c.B("Automatic Cleanse")?$" Automatically <style=cIsUtility>cleanses negative effects</style> from you and nearby allies every <style=cIsUtility>{Number(Interval(1))} seconds</style>{(c.F("Cleanse Cooldown Reduction Per Stack (%)")==0?"":$" <style=cStack>(-{Number(c.F("Cleanse Cooldown Reduction Per Stack (%)"))}% time per stack)</style>")}.":" Pet it to <style=cIsUtility>cleanse negative effects</style>.";
        return $"Gain a friendly <style=cIsUtility>Solus unit</style> that rams enemies for {c.V("Damage (%)","%","cIsDamage")} damage. Deals more damage the faster it moves.{inh}{clean}";
    }
    /// <summary>
    /// Stack count is clamped to at least 1, and each stack after the first multiplies by (1 -
    /// reduction). With a total of 30 and 10%, three stacks give 30 × 0.9² = 24.3. The result never
    /// drops below 0.1 seconds.
    /// </summary>
    private static float Interval(int n)=>Mathf.Max(.1f,c.Total("Cleanse Interval",Mathf.Max(1,n))*Mathf.Pow(1-Mathf.Clamp01(c.F("Cleanse Cooldown Reduction Per Stack (%)")/100),Mathf.Max(0,n-1)));
    /// <summary>
    /// Returns null as soon as any link from the buddy to its owner's body is missing.
    /// </summary>
    private static CharacterBody Owner(CharacterBody buddy)=>buddy&&buddy.master&&buddy.master.minionOwnership&&buddy.master.minionOwnership.ownerMaster?buddy.master.minionOwnership.ownerMaster.GetBody():null;
    private static int Stacks(CharacterBody buddy)=>c.Count(Owner(buddy));
    private static bool Automatic=>c.Active&&c.B("Automatic Cleanse");
    /// <summary>
    /// Prefix on petting: false skips the game's pet cleanse while automatic cleansing is active.
    /// </summary>
    private static bool Pet()=>!Automatic;
    /// <summary>
    /// Keeps the buddy from being interactable and zeroes its timer, then skips the game's update.
    /// </summary>
    private static bool Interact(FriendUnitController __instance){if(!Automatic)return true;__instance.SetInteractibility(false);interactionTimer?.SetValue(__instance,0f);return false;}

    private sealed class Clock { internal float Remaining=-1; }
    private static void Tick(FriendUnitController __instance)
    {
        if(!NetworkServer.active)return;
        Clock clock=clocks.GetOrCreateValue(__instance);var body=__instance.GetComponent<CharacterBody>();var owner=Owner(body);int stacks=c.Count(owner);
        // Any inactive case resets the clock to -1, so the next valid tick starts a full interval
        // instead of firing at once.
        if(!Automatic||stacks==0||!body||!body.healthComponent||!body.healthComponent.alive||!owner.healthComponent||!owner.healthComponent.alive)
        {
            clock.Remaining=-1;return;
        }
        float interval=Interval(stacks);if(clock.Remaining<0)clock.Remaining=interval;
        // Clamping to the current interval makes a new stack shorten the running wait at once. For
        // example, 28 s left with the interval now 27 becomes 27 s before this tick is subtracted.
        clock.Remaining=Mathf.Min(clock.Remaining,interval)-Time.fixedDeltaTime;
        if(clock.Remaining>0)return;
        // The clock is reloaded before cleansing, so the next countdown is a full interval.
        clock.Remaining=interval;Cleanse(body,owner,stacks);
    }
    /// <summary>
    /// Stacks is given UncommonNative.Body and counts items on that body's owner. With a total of
    /// 800 at two stacks, this returns 800/(100×2) = 4. With no stacks, the game's static
    /// coefficient is left unchanged.
    /// </summary>
    private static float RamCoefficient(){CharacterBody owner=UncommonNative.Body;int stacks=Stacks(owner);return stacks==0?KineticAura.chargeDamageCoefficient:c.Total("Damage (%)",stacks)/(100*stacks);}
    /// <summary>
    /// The proc coefficient is written only when the reflected field holds an OverlapAttack.
    /// </summary>
    private static void Ram(KineticAura __instance){int stacks=Stacks(__instance.characterBody);if(stacks==0)return;if(overlap?.GetValue(__instance) is OverlapAttack i)i.procCoefficient=c.Total("Proc Coefficient",stacks);}

    private sealed class Copies { internal bool Updating; internal readonly Dictionary<ItemIndex,int> Counts=new Dictionary<ItemIndex,int>(); }
    private static bool Inherit(PhysicsProjectileBehavior __instance,Inventory inventory)
    {
        if(!c.Active)return true;
        // Off the server, or when either inventory is missing, the game's copy is skipped as well.
        // The Updating flag makes a nested call for the same inventory do nothing while this one
        // applies its changes.
        if(!(NetworkServer.active&&inventory&&__instance.body&&__instance.body.inventory))return false;var d=copies.GetOrCreateValue(inventory);if(d.Updating)return false;d.Updating=true;
        try
        {
            Inventory buddy=__instance.body.inventory;InheritanceMode mode=Config.ConfigManager.Get(inheritance);var next=new Dictionary<ItemIndex,int>();
            // Items are copied only while the source body holds this item, and only when the mode
            // is not None. Hidden items and this item itself are excluded, and Movement mode also
            // needs the MovementRelated tag.
            if(c.Count(__instance.body)>0&&mode!=InheritanceMode.None)foreach(ItemIndex item in buddy.itemAcquisitionOrder.ToArray()){var def=ItemCatalog.GetItemDef(item);if(!def||def.hidden||item==c.Item.itemIndex||mode==InheritanceMode.Movement&&!def.ContainsTag(ItemTag.MovementRelated))continue;int n=buddy.GetItemCountEffective(item);if(n>0)next[item]=n;}
            // Items the receiver got elsewhere are kept: external = current - last copied, and
            // target = external + new copy. For example, holding 3 of which 2 were copied, with 4
            // now wanted, target is 1 + 4 = 5, so 2 are given. An item no longer wanted drops back
            // to its external count.
            foreach(ItemIndex item in d.Counts.Keys.Concat(next.Keys).Distinct().ToArray()){var old=d.Counts.TryGetValue(item,out int value)?value:0;var applied=next.TryGetValue(item,out int replacement)?replacement:0;int current=inventory.GetItemCountPermanent(item);int external=Mathf.Max(0,current-old);int target=external+applied;if(target>current)inventory.GiveItemPermanent(item,target-current);else if(current>target)inventory.RemoveItemPermanent(item,current-target);}
            // Records what was applied, so the next call can tell copied items from external ones.
            d.Counts.Clear();foreach(var pair in next)d.Counts.Add(pair.Key,pair.Value);
        }
        finally{d.Updating=false;}
        return false;
    }
    private static void Refresh()
    {
        if(c==null||!c.Active||!NetworkServer.active)return;
        // Iterates a snapshot, since updating items can change the body list; each body with the
        // behaviour recomputes its inherited items under the new settings.
        foreach(CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
        {
            if(!body)continue;var behavior=body.GetComponent<PhysicsProjectileBehavior>();if(behavior)behavior.UpdateFriendUnitMovementItems();
        }
    }
}
