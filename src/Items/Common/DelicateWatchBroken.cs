/*
 * Gives broken Delicate Watches a stacking damage bonus, optional scrapping into Common Scrap, and
 * optional restoration at each stage start. All hooks are registered only when enabled at load,
 * and each also checks CommonItemSupport.Active at run time.
 */
using BepInEx.Configuration;

using RoR2;

using Config;

using static Tweaks.Items.Common.CommonItemSupport;



namespace Tweaks.Items.Common

{

    internal static class DelicateWatchBroken

    {

        private static ConfigEntry<bool> enabled,scrap,regen;

        private static ConfigEntry<float> damage,extra;

        /// <summary>
        /// Returns 0 when disabled, so callers get no bonus.
        /// </summary>
        internal static float CurrentBonus(int stacks){return CommonItemSupport.Active(enabled)?CommonItemSupport.Total(damage,extra,stacks):0f;}
        internal static void Init()
        {

            string section=CommonItemSupport.Section("Delicate Watch (Broken)");

            enabled=CommonItemSupport.Enable(section);

            scrap=ConfigManager.BindBool(section,"Can Scrap",true,"Allow broken watches to be scrapped into Common Scrap without adding them to normal loot pools.");

            regen=ConfigManager.BindBool(section,"Regenerate At Start Of Stage",true,"Restore all permanent broken watches at the start of each stage.");

            damage=CommonItemSupport.Num(section,"Damage (%)",2.5f,"First broken watch damage bonus. Vanilla: 0%.");

            extra=CommonItemSupport.Num(section,"Damage Per Stack (%)",2.5f,"Bonus per additional broken watch. Vanilla: 0%.");

            if(!enabled.Value)return;



			CommonItemSupport.Ensure();

			CommonItemSupport.ScrapAllowed["FragileDamageBonusConsumed"]=()=>CommonItemSupport.Active(enabled)&&ConfigManager.Get(scrap);

			CommonItemSupport.Stats+=b=>

			{

				if(!CommonItemSupport.Active(enabled))return;

				int count=CommonItemSupport.Count(b,DLC1Content.Items.FragileDamageBonusConsumed);

				// The damage multiplier applies only with at least one broken watch; a Total of 5
				// scales damage by 1.05.
				if(count>0)CommonItemSupport.Set(b,"damage",b.damage*(1f+CommonItemSupport.Total(damage,extra,count)/100f));

			};

			Stage.onStageStartGlobal+=stage=>

			{

				// Skipped under the rework; each master holding permanent broken watches is reset
				// before Regenerate turns broken watches back into working ones.
				if(CommonItemSupport.Active(enabled)&&ConfigManager.Get(regen)&&!DelicateWatchRework.Active)
				{

					foreach(CharacterMaster master in CharacterMaster.readOnlyInstancesList)

						if(master&&master.inventory&&master.inventory.GetItemCountPermanent(DLC1Content.Items.FragileDamageBonusConsumed.itemIndex)>0)DelicateWatchRework.Reset(master);

					CommonItemSupport.Regenerate(DLC1Content.Items.FragileDamageBonusConsumed,DLC1Content.Items.FragileDamageBonus);

				}

			};

			// The restore sentence follows the rework's RepairOnStage when the rework is active,
			// and this section's regen option otherwise.
			CommonItemSupport.Text("ITEM_FRAGILEDAMAGEBONUSCONSUMED_DESC",()=>"Gain <style=cIsDamage>"+ConfigManager.Get(damage)+"%</style> <style=cStack>(+"+ConfigManager.Get(extra)+"% per stack)</style> <style=cIsDamage>damage</style>."+((DelicateWatchRework.Active?DelicateWatchRework.RepairOnStage:ConfigManager.Get(regen))?" <style=cIsUtility>Restores</style> at the start of the next stage.":""));

        }

    }

}
