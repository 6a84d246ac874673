/*
 * Tracks wear per inventory and turns it into a shrinking Delicate Watch damage bonus and into
 * watch breaks. DamageTaken adds wear and breaks watches while the wear covers BreakThreshold for
 * the current count. Bonus scales the configured damage by how far the wear still falls short of
 * that threshold. Synchronize and Reset drop the wear when no watch remains or at a stage start.
 * All of these share the weakly keyed states table, and Init must run first: it binds every
 * setting and installs DelicateWatch and the stage hook only when the rework is enabled at
 * startup.
 */
using System.Runtime.CompilerServices;

using BepInEx.Configuration;

using RoR2;

using Config;

using UnityEngine;



namespace Tweaks.Items.Common

{

    /// <summary>
    /// Optional wear-down rework of Delicate Watch: damage taken wears the watches out, lowering
    /// their bonus, and once the wear reaches the break threshold one watch breaks.
    /// </summary>
    internal static class DelicateWatchRework

    {

        /// <summary>
        /// enabled is read once in Init to decide whether anything is installed; repair is read at
        /// every stage start through RepairOnStage.
        /// </summary>
        private static ConfigEntry<bool> enabled,repair;

        /// <summary>
        /// damage and extra set the unworn bonus used by Bonus; durability and durabilityExtra set
        /// BreakThreshold.
        /// </summary>
        private static ConfigEntry<float> damage,extra,durability,durabilityExtra;

        /// <summary>
        /// Wear is damage taken since the last break, as a percentage of maximum combined health.
        /// </summary>
        private sealed class State{internal float Wear;}

        /// <summary>
        /// Keys are held weakly, so an entry never keeps its Inventory alive and goes away with it;
        /// a missing entry means zero wear.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory,State> states=new ConditionalWeakTable<Inventory,State>();

        internal static bool Active=>CommonItemSupport.Active(enabled);

        /// <summary>
        /// Null until Init binds it, so before then the stage repair is off and Description leaves
        /// out the repair sentence.
        /// </summary>
        internal static bool RepairOnStage=>repair!=null&&ConfigManager.Get(repair);



        internal static void Init()
        {

            string section=CommonItemSupport.Section("Delicate Watch (Wear-Down Rework)");

            enabled=ConfigManager.BindStartupBool(section,"Enabled",false,"Replace the break-at-low-health rule: taking damage wears the watches out, lowering their bonus, until one breaks. Restart to apply.");

            damage=CommonItemSupport.Num(section,"Damage (%)",20f,"First-stack damage bonus while unworn. Vanilla: 20%.");

            extra=CommonItemSupport.Num(section,"Damage Per Stack (%)",20f,"Extra damage per additional stack while unworn. Vanilla: 20%.");

            durability=CommonItemSupport.Num(section,"Break Threshold (%)",100f,"Damage taken, as a percentage of maximum combined health, that breaks one watch.",1f);

            durabilityExtra=CommonItemSupport.Num(section,"Break Threshold Per Stack (%)",50f,"Extra threshold per additional watch.");

            repair=ConfigManager.BindBool(section,"Repair At Start Of Stage",true,"Restore all permanent broken watches at the start of each stage.");

            // The settings above are bound either way, so they still appear in the config; the
            // hooks below are installed only when the rework is on at startup.
            if(!enabled.Value)return;

            DelicateWatch.Install();

            // Subscribed once; Active and RepairOnStage are checked again at every stage start, so
            // turning repair off later stops the repair.
            Stage.onStageStartGlobal+=stage=>
            {
                if(!Active||!RepairOnStage)return;
                // Wear is cleared for every master before the watches are regenerated.
                foreach(CharacterMaster master in CharacterMaster.readOnlyInstancesList)Reset(master);
                CommonItemSupport.Regenerate(DLC1Content.Items.FragileDamageBonusConsumed,DLC1Content.Items.FragileDamageBonus);
            };
        }



        /// <summary>
        /// Always called with the current working-watch count, so the threshold follows the number
        /// of watches left.
        /// </summary>
        internal static float BreakThreshold(int stacks)=>CommonItemSupport.Total(durability,durabilityExtra,stacks);

        /// <summary>
        /// A missing body, a missing inventory or no entry all read as zero wear.
        /// </summary>
        private static float Wear(CharacterBody body)=>body&&body.inventory&&states.TryGetValue(body.inventory,out State state)?state.Wear:0f;

        /// <summary>
        /// The bonus falls linearly with wear: half worn gives half the bonus.
        /// </summary>
        internal static float Bonus(CharacterBody body,int stacks)
        {
            // A zero or negative threshold gives no bonus and avoids dividing by it.
            float threshold=BreakThreshold(stacks);
            if(threshold<=0f)return 0f;
            // Clamp01 keeps the factor within 0 to 1: with a threshold of 150, wear 75 gives half
            // the bonus, and wear 150 or more gives none.
            return CommonItemSupport.Total(damage,extra,stacks)*Mathf.Clamp01(1f-Wear(body)/threshold);
        }



        internal static void DamageTaken(CharacterBody body,DamageInfo damageInfo)
        {
            // Nothing happens while the rework is inactive, for a body without an inventory or
            // health component, or for a null damage info.
            if(!Active||!body||!body.inventory||!body.healthComponent||damageInfo==null)return;
            float full=body.healthComponent.fullCombinedHealth;
            // Zero or negative damage adds nothing, so wear only ever drops here through a break,
            // and the division below never uses zero health.
            if(full<=0f||damageInfo.damage<=0f)return;
            State state=states.GetOrCreateValue(body.inventory);
            // Wear is a percentage of full combined health: 50 damage against 200 health adds 25.
            state.Wear+=damageInfo.damage/full*100f;
            // Each full threshold of wear breaks one watch. The rest carries over to the next.
            for(int stacks=CommonItemSupport.Count(body,DLC1Content.Items.FragileDamageBonus);stacks>0&&BreakThreshold(stacks)>0f&&state.Wear>=BreakThreshold(stacks);stacks=CommonItemSupport.Count(body,DLC1Content.Items.FragileDamageBonus))
            {
                // Stacks are counted again after each break, so the next break uses the threshold
                // for the watches left. If the thresholds are 150 at two watches and 100 at one,
                // wear 260 breaks one watch (110 left) and then the other (10 left). The loop also
                // stops at zero watches or at a non-positive threshold.
                state.Wear-=BreakThreshold(stacks);
                CommonItemSupport.Consume(body,DLC1Content.Items.FragileDamageBonus,DLC1Content.Items.FragileDamageBonusConsumed,1);
            }
            // Wear alone changes Bonus, so stats are marked dirty after every counted hit, not
            // only after a break.
            body.MarkAllStatsDirty();
        }



        /// <summary>
        /// Wear left over when no working watch remains is dropped, so new watches start unworn.
        /// </summary>
        internal static void Synchronize(CharacterBody body)
        {
            // A body that still holds a working watch keeps its wear.
            if(body&&body.inventory&&CommonItemSupport.Count(body,DLC1Content.Items.FragileDamageBonus)<=0)states.Remove(body.inventory);
        }

        internal static void Reset(CharacterMaster master)
        {
            // Clears the wear kept for the master's inventory; a master with no entry is left as
            // it is.
            if(master&&master.inventory)states.Remove(master.inventory);
        }



        internal static string Description()
        {
            // Built from the live settings each time it is called, so edited values appear in the
            // text; the repair sentence appears only while RepairOnStage holds.
            return"Increase damage by <style=cIsDamage>"+ConfigManager.Get(damage)+"%</style> <style=cStack>(+"+ConfigManager.Get(extra)+"% per stack)</style>. Taking damage <style=cIsHealth>wears the watches out</style>, lowering the bonus; each <style=cIsHealth>"+ConfigManager.Get(durability)+"%</style> <style=cStack>(+"+ConfigManager.Get(durabilityExtra)+"% per stack)</style> of maximum health taken breaks a watch."+(RepairOnStage?" Broken watches <style=cIsUtility>repair</style> at the start of the next stage.":"");
        }
    }
}
