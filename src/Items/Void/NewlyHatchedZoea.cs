/*
 * Reworks Newly Hatched Zoea's ally summoning through an UncommonConfig. Field and literal
 * bindings override the cooldown, spawn distances and per-species spawn weights inside
 * VoidMegaCrabItemBehavior. Two Harmony patches cap the ally count and record each spawned ally's
 * owner, and the Stats and Tick callbacks apply a damage bonus based on the owner's stack count.
 * Ownership is kept in a weak table keyed by the ally's master, so no entry keeps a master alive.
 */
using System.Runtime.CompilerServices;
using RoR2;
using Tweaks.Items.Uncommon;
using UnityEngine;

namespace Tweaks.Items.Void;

internal static class NewlyHatchedZoea {
    static UncommonConfig c;
    internal static void Init() {
        UncommonItemSupport.Ensure();
        c=new UncommonConfig("Newly Hatched Zoea","VoidMegaCrabItem",true,"Void");
        c.N("Respawn Cooldown",60,"Seconds between ally spawn attempts. Vanilla: 60 seconds divided by item count.",.1f);
        c.Pair("Cooldown Reduction (%)",0,0,"Multiplicative reduction to respawn cooldown; each extra stack contributes its configured reduction. Vanilla instead divides by item count.");
        c.Pair("Ally Damage Bonus (%)",0,100,"Additional ally damage. Vanilla: no bonus from stacking.");
        c.Pair("Maximum Allies",1,0,"Maximum living allies. Vanilla: 1 +1 per stack.");
        c.N("Minimum Spawn Distance",3,"Minimum distance in metres. Vanilla: 3.");
        c.N("Maximum Spawn Distance",40,"Maximum distance in metres. Vanilla: 40.");
        c.N("Void Jailer Spawn Weight",15,"Relative chance to summon a Void Jailer. Vanilla: 15.");
        c.N("Void Reaver Spawn Weight",15,"Relative chance to summon a Void Reaver. Vanilla: 15.");
        c.N("Void Devastator Spawn Weight",1,"Relative chance to summon a Void Devastator. Vanilla: 1.");
        // Duration is multiplied by the stack count to cancel the per-count division that the
        // description attributes to vanilla; with 3 stacks and a 48.6-second Duration, the field
        // receives 145.8.
        c.Field("RoR2.VoidMegaCrabItemBehavior","FixedUpdate","baseSecondsPerSpawn",()=>Duration(c.Count(UncommonNative.Body))*Mathf.Max(1,c.Count(UncommonNative.Body)));
        c.Field("RoR2.VoidMegaCrabItemBehavior","OnEnable","minSpawnDist",()=>c.F("Minimum Spawn Distance"));
        // A maximum set below the minimum is raised to the minimum, so the distance range is never
        // inverted.
        c.Field("RoR2.VoidMegaCrabItemBehavior","OnEnable","maxSpawnDist",()=>Mathf.Max(c.F("Minimum Spawn Distance"),c.F("Maximum Spawn Distance")));
        c.Literal("RoR2.VoidMegaCrabItemBehavior","OnEnable",15,()=>SpawnWeight("Void Jailer Spawn Weight",15));
        c.Literal("RoR2.VoidMegaCrabItemBehavior","OnEnable",15,()=>SpawnWeight("Void Reaver Spawn Weight",15),null,1);
        c.Literal("RoR2.VoidMegaCrabItemBehavior","OnEnable",1,()=>SpawnWeight("Void Devastator Spawn Weight",1));
        if(c.Enabled.Value){
            UncommonItemSupport.Patch(typeof(VoidMegaCrabItemBehavior),"GetMaxProjectiles",typeof(NewlyHatchedZoea),null,"Maximum");
            UncommonItemSupport.Patch(typeof(VoidMegaCrabItemBehavior),"OnMasterSpawned",typeof(NewlyHatchedZoea),null,"Spawned");
            UncommonItemSupport.Stats+=Stats;UncommonItemSupport.Tick+=Tick;
        }
        // Only the cooldown stat is replaced, by Duration at that stack count; every other key
        // passes its value through.
        c.StatValue=(key,n,_)=>key=="Respawn Cooldown"?Duration(n):_;
        // The damage and reduction clauses are omitted when both their base and per-stack values
        // are zero.
        c.Text(()=>"Every <style=cIsUtility>"+c.F("Respawn Cooldown").ToString("0.##")+" seconds</style>, gain a random <style=cIsVoid>Void ally</style>. Can have up to "+c.V("Maximum Allies","","cIsUtility")+" allies at a time."+(c.F("Ally Damage Bonus (%)")==0&&c.F("Ally Damage Bonus (%) Per Stack")==0?"":" Allies gain "+c.V("Ally Damage Bonus (%)","%","cIsDamage")+" bonus damage.")+(c.F("Cooldown Reduction (%)")==0&&c.F("Cooldown Reduction (%) Per Stack")==0?"":" Reduce the summon cooldown by "+c.V("Cooldown Reduction (%)","%","cIsUtility")+".")+" <style=cIsVoid>Corrupts all yellow items</style>.",()=>"Periodically recruit a Void ally. <style=cIsVoid>Corrupts all yellow items</style>.");
    }
    /// <summary>
    /// If the three weights add up to zero or less, each species falls back to its vanilla weight
    /// so a spawn can still be picked.
    /// </summary>
    static float SpawnWeight(string key,float vanilla)=>c.F("Void Jailer Spawn Weight")+c.F("Void Reaver Spawn Weight")+c.F("Void Devastator Spawn Weight")>0?c.F(key):vanilla;
    /// <summary>
    /// Example: 60 seconds, 0% base reduction, 10% per stack and 3 stacks give 60 × 1 × 0.9² =
    /// 48.6. Each factor is floored at zero and the result at 0.1 seconds.
    /// </summary>
    internal static float Duration(int n)=>Mathf.Max(.1f,c.F("Respawn Cooldown")*Mathf.Max(0,1-c.F("Cooldown Reduction (%)")/100)*Mathf.Pow(Mathf.Max(0,1-c.F("Cooldown Reduction (%) Per Stack")/100),Mathf.Max(0,n-1)));
    static void Maximum(Inventory inventory,ref int __result){
        // Replaces the computed ally cap: zero without the item, otherwise the rounded configured
        // total, never negative.
        if(c.Active&&inventory){int n=inventory.GetItemCountEffective(c.Item);__result=n>0?Mathf.Max(0,Mathf.RoundToInt(c.Total("Maximum Allies",n))):0;}
    }
    sealed class Ally {
        internal CharacterMaster Owner;
        /// <summary>
        /// NaN never equals any value, so the first Tick always recalculates.
        /// </summary>
        internal float Damage=float.NaN;
    }
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CharacterMaster,Ally> allies=new();
    static void Spawned(VoidMegaCrabItemBehavior __instance,SpawnCard.SpawnResult spawnResult){
        if(!c.Active||!spawnResult.spawnedInstance)return;var m=spawnResult.spawnedInstance.GetComponent<CharacterMaster>();if(!m)return;
        // The owner comes from the body on the item behavior's object; recalculating stats at once
        // applies the damage bonus without waiting for Tick.
        var x=allies.GetOrCreateValue(m);x.Owner=__instance.GetComponent<CharacterBody>()?.master;var b=m.GetBody();if(b)b.RecalculateStats();
    }
    /// <summary>
    /// Reads the owner's current item count and gives 0 once the owner or its inventory is gone.
    /// </summary>
    static int OwnerCount(CharacterMaster owner)=>c.Active&&owner&&owner.inventory?owner.inventory.GetItemCountEffective(c.Item):0;
    static void Stats(CharacterBody body){
        if(body.master&&allies.TryGetValue(body.master,out var x))UncommonItemSupport.Scale(body,"damage",c.Total("Ally Damage Bonus (%)",OwnerCount(x.Owner)));
    }
    static void Tick(CharacterBody body){
        if(!body.master||!allies.TryGetValue(body.master,out var x))return;float f=c.Total("Ally Damage Bonus (%)",OwnerCount(x.Owner));
        // Recalculates only when the bonus changes, so an owner gaining or losing stacks updates
        // its allies without a recalculation on every tick.
        if(x.Damage!=f){x.Damage=f;body.RecalculateStats();}
    }
}
