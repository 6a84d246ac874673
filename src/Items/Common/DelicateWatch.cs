/*
 * Reworks Delicate Watch's damage bonus and breaking, deferring to DelicateWatchRework whenever
 * that is active. Install hooks body stats to scale damage, hooks hits to break watches at low
 * health, adds a Looking Glass stat line and, once content loads, rebinds the item's description.
 * CurrentBonus is the shared source of the bonus for stats and display.
 */
using System;

using BepInEx.Configuration;

using R2API;

using RoR2;

using Config;
using Tweaks.ModCompatibility;

using static Tweaks.Items.Common.CommonItemSupport;

using static RaldaLio.Log;



namespace Tweaks.Items.Common

{

    internal static class DelicateWatch

    {

        private static ConfigEntry<bool> enabled;

        private static ConfigEntry<float> damage,extra,threshold;

        private static bool installed;

        private static bool contentLoaded;

        private const string DescriptionToken="MELREVEX_ITEM_FRAGILEDAMAGEBONUS_DESC";

        private static string nativeDescriptionToken;

        private static bool descriptionLogged;

        /// <summary>
        /// True under either the rework or this tweak, so the hooks stay live when only the rework
        /// is on.
        /// </summary>
        internal static bool Active=>DelicateWatchRework.Active||CommonItemSupport.Active(enabled);



        internal static void Init()
        {

            string section=CommonItemSupport.Section("Delicate Watch");

            enabled=CommonItemSupport.Enable(section);

            damage=CommonItemSupport.Num(section,"Damage (%)",15f,"First-stack damage bonus. Vanilla: 20%.");

            extra=CommonItemSupport.Num(section,"Damage Per Stack (%)",15f,"Extra damage per additional stack. Vanilla: 20%.");

            threshold=CommonItemSupport.Num(section,"Break Threshold (%)",25f,"Break all watches after taking damage while at or below this combined health and shield percentage. Ignored by the optional wear-down rework. Vanilla: 25%.",0f,100f);

            if(!enabled.Value)return;
            Install();
        }



        internal static void Install()
        {
            // Guards against double hooking, since Install can be reached apart from Init.
            if(installed)return;
            installed=true;

			CommonItemSupport.Ensure();

			CommonItemSupport.Suppressed["FragileDamageBonus"]=()=>Active;

			CommonItemSupport.Suppressed["fragileDamageBonus"]=()=>Active;

			CommonItemSupport.Stats+=Stats;

			CommonItemSupport.Hit+=Hit;
			LookingGlassStatRegistry.RegisterItem(()=>(ItemIndex)(DLC1Content.Items.FragileDamageBonus?DLC1Content.Items.FragileDamageBonus.itemIndex:ItemIndex.None),(master,stacks,text)=>
			{
				if(!Active)return text;
				float value=CurrentBonus(master?master.GetBody():null,stacks);
				// Replaces an existing Bonus Damage value when the text has one, otherwise appends
				// a line.
				if(text.IndexOf("Bonus Damage:",StringComparison.OrdinalIgnoreCase)>=0)text=LookingGlassStatRegistry.ReplaceValue(text,"Bonus Damage:",value,"#E5C962","");
				else text=LookingGlassStatRegistry.AddValue(text,"Current Damage Bonus",value,"%","#E5C962","");
				if(DelicateWatchRework.Active)text=LookingGlassStatRegistry.AddValue(text,"Break Threshold",DelicateWatchRework.BreakThreshold(stacks),"%","#E58262","");
				return text;
			},()=>Active);

			RoR2Application.onLoad+=()=>
			{
				contentLoaded=true;
				RefreshDescription();
			};
        }



        internal static void RefreshDescription()
        {
            if(!contentLoaded)return;
            ItemDef definition=DLC1Content.Items.FragileDamageBonus;
            if(!definition)return;
            if(nativeDescriptionToken==null)nativeDescriptionToken=definition.descriptionToken;
            Text(DescriptionToken,Description);
            if(!string.IsNullOrEmpty(nativeDescriptionToken))Text(nativeDescriptionToken,Description);
            Text("ITEM_FRAGILEDAMAGEBONUS_DESC",Description);
            // The description is bound under three tokens before the definition is pointed at the
            // custom one.
            definition.descriptionToken=DescriptionToken;
            if(!descriptionLogged)
            {
                descriptionLogged=true;
                Info("Delicate Watch description bound to "+DescriptionToken+(DelicateWatchRework.Active?" (wear-down rework).":" (normal Watch)."));
            }
        }



        private static string Description()
        {
            if(DelicateWatchRework.Active)return DelicateWatchRework.Description();
            if(!CommonItemSupport.Active(enabled))return"Increase damage by <style=cIsDamage>20%</style> <style=cStack>(+20% per stack)</style>. Breaks below <style=cIsHealth>25% health</style> after taking damage.";
            return"Increase damage by <style=cIsDamage>"+ConfigManager.Get(damage)+"%</style> <style=cStack>(+"+ConfigManager.Get(extra)+"% per stack)</style>. Breaks below <style=cIsHealth>"+ConfigManager.Get(threshold)+"% health</style> after taking damage.";
        }



        internal static float CurrentBonus(CharacterBody body,int stacks)
        {
            if(DelicateWatchRework.Active)return DelicateWatchRework.Bonus(body,stacks);
            // Without the tweak this is the vanilla 20 per stack, so 3 stacks give 60.
            return CommonItemSupport.Active(enabled)?Total(damage,extra,stacks):20*stacks;
        }



        private static void Stats(CharacterBody b)
        {
            if(!Active)return;
            if(DelicateWatchRework.Active)DelicateWatchRework.Synchronize(b);
            int stacks=Count(b,DLC1Content.Items.FragileDamageBonus);
            float value=CurrentBonus(b,stacks);
            // A bonus of 45 scales damage by 1.45; a zero bonus leaves it untouched.
            if(value!=0f)Set(b,"damage",b.damage*(1f+value/100f));
        }



        private static void Hit(DamageReport r)
        {
            CharacterBody body=r.victimBody;
            if(Active&&body&&Count(body,DLC1Content.Items.FragileDamageBonus)>0)
            {
                if(DelicateWatchRework.Active)
                {
                    DelicateWatchRework.DamageTaken(body,r.damageInfo);
                }
                else if(body.healthComponent.combinedHealth<=body.healthComponent.fullCombinedHealth*ConfigManager.Get(threshold)/100f)Consume(body,DLC1Content.Items.FragileDamageBonus,DLC1Content.Items.FragileDamageBonusConsumed,int.MaxValue);
            }
        }
    }
}
