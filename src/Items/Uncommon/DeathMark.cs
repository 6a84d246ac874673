/*
 * Replaces Death Mark's rules. On a hit with a proc coefficient above zero, a target with enough
 * distinct debuffs may be marked for a time scaled by the attacker's item count. Marked targets
 * take bonus damage before it is applied, optionally once per full group of debuffs. The marking
 * attacker's item count is stored per victim for the damage hook.
 */
using R2API;
using RoR2;
using System.Linq;
using System.Runtime.CompilerServices;
using Tweaks.Items.Common;
using UnityEngine;

namespace Tweaks.Items.Uncommon {
    internal static class DeathMark {
        static UncommonConfig c; static readonly ConditionalWeakTable<CharacterBody,State> states=new ConditionalWeakTable<CharacterBody,State>(); sealed class State { internal int Stacks; }
        internal static void Init() {
            c=new UncommonConfig("Death Mark","DeathMark",true,"02 Uncommon");
            c.Pair("Damage Bonus (%)",10,0,"Bonus damage taken per qualifying debuff group. Vanilla: 50%, independent of item count.",0);
            c.N("Required Debuffs",1,"Distinct debuffs required to mark. Vanilla: 4.",1,100000);
            c.B("Damage Per Required Debuffs",true,"Each full group of the required number of debuffs grants another damage bonus.");
            c.Pair("Duration",7,7,"Mark duration in seconds. Vanilla: 7 per stack.",0);
            c.Pair("Trigger Chance (%)",100,0,"Chance on hit to mark a qualifying target. Vanilla: 100%.",0);
            c.Suppress("RoR2.GlobalEventManager","ProcDeathMark",null);
            c.Literal("RoR2.HealthComponent","TakeDamageProcess",1.5f,()=>1f,"DeathMark",0,40);
            UncommonItemSupport.Ensure(); UncommonItemSupport.Hit+=Hit; UncommonItemSupport.BeforeDamage+=Damage;
            c.Text(()=>"Enemies with "+c.V("Required Debuffs","","cIsUtility")+" or more debuffs are <style=cIsDamage>marked for death</style> for "+c.V("Duration","s","cIsUtility")+", taking "+c.V("Damage Bonus (%)","%","cIsDamage")+" bonus damage"+(c.B("Damage Per Required Debuffs")?" for each full group of "+c.F("Required Debuffs")+" debuffs":"")+".",()=>"Debuffed enemies are <style=cIsDamage>marked for death</style> and take more damage.");
        }
        internal static int Debuffs(CharacterBody b) {
            var types=new System.Collections.Generic.HashSet<BuffIndex>();
            // Counts distinct debuff buffs, excluding the mark itself.
            foreach(BuffIndex i in BuffCatalog.debuffBuffIndices) if(i!=RoR2Content.Buffs.DeathMark.buffIndex&&b.HasBuff(i)) types.Add(i);
            int custom=0; DotController c=DotController.FindDotController(b.gameObject);
            // Checks active DoTs among the first 14 indices. A DoT with an associated buff adds
            // that buff to the set, so it is not counted twice; one without counts separately.
            // Here c is the DotController, not the config.
            if(c) for(DotController.DotIndex i=0;(int)i<14;i=(DotController.DotIndex)((int)i+1)) if(c.HasDotActive(i)) { DotController.DotDef def=DotController.GetDotDef(i); if(def.associatedBuff) types.Add(def.associatedBuff.buffIndex); else custom++; }
            return types.Count+custom;
        }
        /// <summary>
        /// Each qualifying hit re-marks the victim with this attacker's item count, and clears the
        /// old mark before adding a new timed one, so the duration restarts.
        /// </summary>
        static void Hit(DamageReport r) { int n=c.Count(r.attackerBody); CharacterBody b=r.victimBody; if(n==0||!b||r.damageInfo.procCoefficient<=0) return; int count=Debuffs(b), required=Mathf.Max(1,Mathf.CeilToInt(c.F("Required Debuffs"))); if(count<required||!UncommonItemSupport.Roll(c.Total("Trigger Chance (%)",n),r.attackerBody)) return; states.GetOrCreateValue(b).Stacks=n; b.ClearTimedBuffs(RoR2Content.Buffs.DeathMark); b.AddTimedBuff(RoR2Content.Buffs.DeathMark,c.Total("Duration",n)); }
        /// <summary>
        /// Example: with 2 required debuffs, 5 present and a 10% bonus, 5/2=2 groups give damage
        /// *1.2. Below the requirement the group count is 0 and damage is unchanged. Without a
        /// stored state, one stack is assumed.
        /// </summary>
        static void Damage(HealthComponent target,DamageInfo info) { if(!c.Active||!target.body.HasBuff(RoR2Content.Buffs.DeathMark)) return; State state; int stacks=states.TryGetValue(target.body,out state)?state.Stacks:1; int count=c.B("Damage Per Required Debuffs")?Debuffs(target.body)/Mathf.Max(1,Mathf.CeilToInt(c.F("Required Debuffs"))):1; info.damage*=1+c.Total("Damage Bonus (%)",stacks)*count/100; }
    }
}
