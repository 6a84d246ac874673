/*
 * Tunes Faraday Spur by rewriting constants in the game's discharge code: the 4.0 and 2.8 damage
 * coefficients become the configured percentages divided by 100, and the proc coefficient is
 * assigned from the holder's item count.
 */
using R2API;
using RoR2.Items;
using RaldaLio;

namespace Tweaks.Items.Uncommon {
    internal static class FaradaySpur {
        static UncommonConfig c;
        internal static void Init() {
            c=new UncommonConfig("Faraday Spur","JumpDamageStrike",false,"02 Uncommon");
            c.Pair("Damage (%)",400,280,"Discharge base damage. Vanilla: 400 +280 per stack.",0);
            c.Pair("Proc Coefficient",1,0,"Discharge proc coefficient. Vanilla: 1.",0);
            c.N("Minimum Charge",25,"Minimum charge required to discharge. Vanilla: 25.",1,100);
            c.N("Maximum Charge",100,"Maximum stored charge. Vanilla: 100.",1,100);
            c.Pair("Radius",12.5f,7.5f,"Base discharge radius. Vanilla: 12.5 +7.5 per stack, plus charge growth.",0);
            c.N("Radius Per Charge",0.2f,"Radius added per charge beyond the first. Vanilla: 0.2 metres.",0,100000);
            // Example: a 400% setting becomes 4.0, which matches vanilla.
            c.Literal("RoR2.Items.JumpDamageStrikeBodyBehavior","DischargeEffects",4.0f,()=>c.F("Damage (%)")/100);
            c.Literal("RoR2.Items.JumpDamageStrikeBodyBehavior","DischargeEffects",2.8f,()=>c.F("Damage (%) Per Stack")/100);
            // The lambda counts JumpDamageStrike stacks on UncommonNative.Body each time it is
            // evaluated.
            c.Assign("RoR2.Items.JumpDamageStrikeBodyBehavior","DischargeEffects","procCoefficient",()=>c.Total("Proc Coefficient",UncommonItemSupport.Count(UncommonNative.Body,"JumpDamageStrike")));
            FaradaySupport.Register(c);
            c.Text(()=>"Sprinting builds charge. Jumping discharges it, striking nearby enemies for "+c.V("Damage (%)","%","cIsDamage")+" base damage.",()=>"Sprint to charge a <style=cIsDamage>lightning strike</style>, then jump to release it.");
        }
    }
}
