/*
 * Gives player-controlled Frost Drones four configurable frost skills, and patches shared game
 * code for weapon lockout, field armour, held freezes and a higher freeze execution threshold.
 * Bind reads the settings, Register builds the skill and buff definitions, Refresh pushes settings
 * into them, Install equips a body and applies the Harmony patches, and RegisterPrefabs creates
 * the one networked Visual prefab that discs, spears, fields and bursts are spawned from.
 * DiscFlight, SpearFlight and FrostArea components on those visuals run the gameplay on the
 * server. Control holds per-owner state and syncs it to clients, and Hit applies shatter marks,
 * Frost, Freeze and damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drone.DroneCopycat;
using EntityStates.Mage.Weapon;
using EntityStates.Railgunner.Backpack;
using HarmonyLib;
using R2API;
using R2API.ContentManagement;
using RoR2;
using RoR2.Audio;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;
using static Config.ConfigManager;
using static Tweaks.Others.RemoteOperation.RemoteDroneSkills;
namespace Tweaks.Others.RemoteOperation
{
    internal static class RemoteFreezeDrone
    {
        /// <summary>
        /// Root prefixes every configuration section name. P, U, X and H are state machine names
        /// that Install adds to the body. S is passed to the native disc skill and is not added
        /// here, so that machine must already exist on the body.
        /// </summary>
        private const string Root = "Remote Operation - Frost Drone", P = "MELREVEXFrostDiscs", S = "Weapon", U="MELREVEXFrostField", X="MELREVEXFrostSpecial", H="MELREVEXFrostHold";
        private const string DiscName = "Frost Disc", NativeName = "Freeze Disc", FieldName = "Frost Field", SpearName = "Absolute Zero";
        /// <summary>
        /// Lists each entity state class declared in this type, kept in one array for code outside
        /// this class that needs the state types.
        /// </summary>
        internal static readonly Type[] States = [typeof(ThrowDisc),typeof(LaunchDisc),typeof(AimField),typeof(PlaceField),typeof(ChargeSpear),typeof(LaunchSpear),typeof(Overloaded), typeof(HoldingDiscs)];
        private static ConfigEntry<bool> enabled, discOn, nativeOn, fieldOn, spearOn, nativeLoS, fieldHoldFreeze;
        private static ConfigEntry<float> discDamage, discProc, discInterval, discRange, discSpeed, returnSpeed, discHitRadius, spinDamage, spinProc, spinInterval, spinRadius, spinFrostInterval, frostDuration;
        private static ConfigEntry<float> nativeDamage, nativeProc, nativeCooldown, nativeDuration, nativeRange, nativeSpeed, nativeBounceDamage, nativeTierSpeed, nativeTierProc;
        private static ConfigEntry<float> nativeTargetRange, nativeTargetAngle, nativeTargetFrequency;
        private static ConfigEntry<float> fieldRadius, fieldDuration, fieldSlow, fieldInterval, fieldArmour, fieldCooldown, fieldRange, fieldDamage, fieldDamageInterval, fieldProc, fieldExtension, fieldFrostArmour;
        private static ConfigEntry<float> chargeTime, holdTime, spearMinDamage, spearMaxDamage, spearMinRadius, spearMaxRadius, spearProc, spearSpeed, spearHitRadius, spearLifetime, freezeTime, frostBonus, frozenBonus, specialCooldown, overloadRate, overloadMax;
        private static ConfigEntry<float> shatterDamage, shatterRadius, shatterProc, iceRadius, iceDuration, iceInterval, iceExtension, iceExecuteThreshold;
        private static ConfigEntry<int> discFrost, spinFrost, nativeBounces, nativeTierBounces, fieldFrost, armourCap, shatterFrost, iceFrost;
        private static ConfigEntry<float> N(string group, string key, float value, string help)=>Number(Root+" - "+group, key, value, help);
        private static ConfigEntry<int> I(string group, string key, int value, string help)=>Number(Root+" - "+group, key, value, help);
        /// <summary>
        /// F reads a float setting floored at zero and gives 0 for an unbound entry, so a negative
        /// value in the config acts as 0. T also floors at 0.02 and is used wherever a value
        /// divides or sets a tick interval. A 0 s interval then ticks at most 50 times per second
        /// instead of dividing by zero.
        /// </summary>
        private static float F(ConfigEntry<float> value)=>value==null?0f:Mathf.Max(0f,Get(value));
        private static float T(ConfigEntry<float> value)=>Mathf.Max(.02f,F(value));
        /// <summary>
        /// Integer settings are floored at zero, so a negative stack or bounce count acts as 0.
        /// </summary>
        private static int Count(ConfigEntry<int> value)=>Mathf.Max(0,Get(value));
        /// <summary>
        /// Shared clock for every deadline in this class: NextThrow, OverloadUntil, field End, cast
        /// Expires and mark expiry are all compared against this value.
        /// </summary>
        private static float Now=>Run.FixedTimeStamp.now.t;
        /// <summary>
        /// False for a null body, a body without a health component, or a dead one. Most entry
        /// points use it to stop work for dead owners.
        /// </summary>
        private static bool Alive(CharacterBody body)=>body && body.healthComponent && body.healthComponent.alive;
        /// <summary>
        /// Per-skill startup switch. Install reads it once to decide whether to equip that skill,
        /// so a change takes effect only after a restart.
        /// </summary>
        private static ConfigEntry<bool> Toggle(string group)=>BindStartupBool(Root+" - "+group, "Changes Enabled", true, "Enable "+group+" for player-controlled Frost Drones. Restart to apply.");
        /// <summary>
        /// Must run before Register and Install, which read enabled and the per-skill toggles
        /// through .Value without a null check.
        /// </summary>
        internal static void Bind()
        {
            enabled=BindStartupBool(Root,"Changes Enabled",true,"Enable player-controlled Frost Drone skills. AI drones retain their native skills. Restart to apply.");
            discOn=Toggle(DiscName); nativeOn=Toggle(NativeName); fieldOn=Toggle(FieldName); spearOn=Toggle(SpearName);
            frostDuration=N("Frost", "Stack Duration (s)", 8, "Lifetime of each Frost stack applied by these skills. Uses the native Frost buff and its six-stack freeze interaction.");
            discDamage=N(DiscName,"Travel Damage (%)",150,"Damage once per enemy on the outward flight and once on the return."); discProc=N(DiscName,"Travel Proc Coefficient",.5f,"Proc coefficient of outward and return hits."); discInterval=N(DiscName,"Throw Interval (s)",.5f,"Minimum interval between throws at base attack speed. Attack speed reduces this interval."); discRange=N(DiscName,"Placement Range (m)",30,"Distance to each disc's hovering position. Terrain can shorten this distance.");
            discSpeed=N(DiscName,"Outward Speed (m/s)",60,"Outward flight speed."); returnSpeed=N(DiscName,"Return Speed (m/s)",80,"Homing speed when returning to the owner.");
            discHitRadius=N(DiscName,"Travel Hit Radius (m)",.75f,"Collision forgiveness for damaging enemies during travel.");
            discFrost=I(DiscName,"Travel Frost Stacks",1,"Frost applied by each outward or return hit.");
            spinDamage=N(DiscName,"Spinning Damage Per Tick (%)",50,"Damage per spinning tick to every enemy in range."); spinProc=N(DiscName,"Spinning Proc Coefficient",.2f,"Proc coefficient of each spinning damage tick."); spinInterval=N(DiscName,"Spinning Tick Interval (s)",.25f,"Seconds between spinning damage ticks. Frost has its own interval.");
            spinRadius=N(DiscName,"Spinning Radius (m)",3,"Damage and Frost radius around each hovering disc.");
            spinFrost=I(DiscName,"Spinning Frost Stacks",1,"Frost applied per spinning Frost tick, separately for each disc.");
            spinFrostInterval=N(DiscName,"Spinning Frost Interval (s)",1f,"Seconds between Frost ticks. The first tick occurs when the disc starts hovering.");
            nativeDamage=N(NativeName,"Damage (%)",200,"Native disc damage. Vanilla: 200%."); nativeCooldown=N(NativeName,"Cooldown (s)",15,"Recharge time after the disc is released."); nativeDuration=N(NativeName,"Cast Duration (s)",1,"Cast duration at base attack speed. Vanilla: 1s.");
            nativeBounces=I(NativeName,"Additional Bounces",6,"Native additional bounce count before drone upgrades. Vanilla: 6."); nativeRange=N(NativeName,"Bounce Range (m)",36,"Native distance between targets. Vanilla: 36m."); nativeSpeed=N(NativeName,"Travel Speed (m/s)",75,"Native orb travel speed. Vanilla: 75m/s."); nativeProc=N(NativeName,"Proc Coefficient",1,"Native base proc coefficient. Vanilla: 1.");
            nativeBounceDamage=N(NativeName,"Damage Retained Per Bounce (%)",100,"Native damage multiplier on each bounce. Vanilla: 100%."); nativeTierBounces=I(NativeName,"Extra Bounces Per Drone Tier",6,"Native upgrade scaling. Vanilla: 6."); nativeTierSpeed=N(NativeName,"Extra Speed Per Drone Tier (m/s)",37.5f,"Native upgrade scaling. Vanilla: 37.5m/s."); nativeTierProc=N(NativeName,"Extra Proc Per Drone Tier",.5f,"Native upgrade scaling. Vanilla: 0.5.");
            nativeTargetRange=N(NativeName,"Targeting Range (m)",60,"Maximum native target acquisition distance. Vanilla: 60m."); nativeTargetAngle=N(NativeName,"Targeting Angle (degrees)",30,"Native target acquisition angle. Vanilla: 30 degrees."); nativeTargetFrequency=N(NativeName,"Targeting Updates Per Second",3,"Native target acquisition frequency. Vanilla: 3.");
            // The section string equals Root + " - " + NativeName, so this option sits in the
            // Freeze Disc section even though it is bound directly rather than through N.
            nativeLoS=BindBool("Remote Operation - Frost Drone - Freeze Disc","Require Line Of Sight",true,"Require line of sight to acquire the initial target. Vanilla: True.",false);
            fieldRadius=N(FieldName,"Radius (m)",18,"Radius of the stationary field."); fieldDuration=N(FieldName,"Duration (s)",8,"Field duration."); fieldSlow=N(FieldName,"Slow (%)",50,"Additional movement slow while an enemy is in the field.");
            fieldFrost=I(FieldName,"Frost Stacks Per Tick",1,"Frost applied immediately and at each interval."); fieldInterval=N(FieldName,"Frost Interval (s)",1,"Seconds between Frost applications.");
            fieldDamage=N(FieldName,"Damage Per Tick (%)",25,"Damage dealt to each enemy inside the field per damage tick."); fieldDamageInterval=N(FieldName,"Damage Tick Interval (s)",.5f,"Seconds between damage ticks, independently of Frost applications."); fieldProc=N(FieldName,"Proc Coefficient",.2f,"Proc coefficient of each damage tick.");
            fieldExtension=N(FieldName,"Frozen Execution Extension (s)",1.5f,"Time added when an enemy is executed by Freeze inside the field.");
            // Armour from this setting and the next is summed in Control.BonusArmour and added in
            // the Stats postfix.
            fieldArmour=N(FieldName,"Armour Per Frozen Enemy",15,"Armour granted to the owner per distinct frozen enemy inside their utility fields.");
            fieldFrostArmour=N(FieldName,"Armour Per Frost Stack",2,"Additional armour granted for each Frost stack on enemies inside your utility fields.");
            // Bound directly with a section string matching the Frost Field section. HoldFreeze
            // reads it each FrozenState tick.
            fieldHoldFreeze=BindBool("Remote Operation - Frost Drone - Frost Field","Keep Enemies Frozen",true,"Enemies already Frozen cannot thaw while inside the blizzard.",false);
            // Control.FixedUpdate treats 0 as no cap and otherwise clamps the frozen-enemy count
            // to this value.
            armourCap=I(FieldName,"Maximum Counted Enemies",0,"Maximum frozen enemies contributing armour. 0 means no limit.");
            fieldCooldown=N(FieldName,"Cooldown (s)",15,"Cooldown starts when the field is deployed."); fieldRange=N(FieldName,"Placement Range (m)",100,"Maximum terrain targeting range.");
            chargeTime=N(SpearName,"Charge Time (s)",5,"Real time to fully charge. Attack speed does not shorten this."); holdTime=N(SpearName,"Full Charge Hold (s)",5,"Additional hold time before automatically firing.");
            spearMinDamage=N(SpearName,"Minimum Damage (%)",1000,"Explosion damage at minimum charge."); spearMaxDamage=N(SpearName,"Maximum Damage (%)",5000,"Explosion damage at full charge.");
            spearMinRadius=N(SpearName,"Minimum Radius (m)",8,"Explosion radius at minimum charge."); spearMaxRadius=N(SpearName,"Maximum Radius (m)",25,"Explosion radius at full charge.");
            spearProc=N(SpearName,"Proc Coefficient",1,"Proc coefficient of the spear explosion."); spearSpeed=N(SpearName,"Travel Speed (m/s)",120,"Projectile travel speed. Native Nano-Spear: 120m/s."); spearHitRadius=N(SpearName,"Hit Radius (m)",.75f,"Collision forgiveness. The spear explodes on the first enemy or terrain impact."); spearLifetime=N(SpearName,"Lifetime (s)",10,"Maximum travel time. Native Nano-Spear: 10s.");
            freezeTime=N(SpearName,"Freeze Duration (s)",2,"Direct Freeze duration, subject to native immunities."); frostBonus=N(SpearName,"Damage Bonus Per Frost Stack (%)",10,"Bonus evaluated before damage and Freeze are applied."); frozenBonus=N(SpearName,"Damage Bonus Against Frozen (%)",100,"Replaces the per-Frost-stack bonus for already frozen targets.");
            specialCooldown=N(SpearName,"Cooldown After Overload (s)",25,"Cooldown starts when the post-shot overload ends."); overloadRate=N(SpearName,"Overload Per Charge Second (s)",1,"Weapon lockout per second actually spent charging. Held full-charge time is excluded."); overloadMax=N(SpearName,"Maximum Overload (s)",5,"Maximum weapon lockout. Utility remains usable.");
            shatterDamage=N(SpearName,"Shatter Damage (%)",300,"Damage of execution shatter explosions."); shatterRadius=N(SpearName,"Shatter Radius (m)",8,"Radius of each shatter."); shatterFrost=I(SpearName,"Shatter Frost Stacks",3,"Frost applied by each shatter. Each enemy can shatter once per cast."); shatterProc=N(SpearName,"Shatter Proc Coefficient",.5f,"Proc coefficient of shatter explosions.");
            iceRadius=N(SpearName,"Full Charge Field Radius (m)",20,"Radius of the icy field left by a fully charged impact."); iceDuration=N(SpearName,"Full Charge Field Duration (s)",12,"Duration of the full-charge icy field."); iceInterval=N(SpearName,"Full Charge Field Frost Interval (s)",1,"Seconds between full-charge field Frost applications.");
            iceExtension=N(SpearName,"Full Charge Field Execution Extension (s)",1.5f,"Time added when an enemy is executed by Freeze inside the full-charge field.");
            iceExecuteThreshold=N(SpearName,"Full Charge Field Freeze Execute Threshold (%)",50,"Frozen non-boss enemies inside the full-charge field can be executed at this combined health percentage. The native minimum is 30%.");
            iceFrost=I(SpearName,"Full Charge Field Frost Stacks",1,"Frost applied immediately and at each field interval.");
        }
        /// <summary>
        /// Four stock settings per skill. They are kept so Refresh can re-apply them to the live
        /// SkillDef.
        /// </summary>
        private sealed class StockOptions
        {
            internal ConfigEntry<int> Maximum,Required,Consumed,Recharged;
            internal StockOptions(string group,int maximum){Maximum=I(group,"Base Stocks",maximum,"Maximum skill stocks."); Required=I(group,"Stocks Required",1,"Stocks required to use the skill."); Consumed=I(group,"Stocks Consumed",1,"Stocks consumed per use. A returning primary disc refunds the stocks spent on that disc."); Recharged=I(group,"Stocks Recharged",1,"Stocks restored per cooldown. The primary restores its spent stocks when caught instead.");}
            /// <summary>
            /// Maximum, required and recharged stocks are clamped to at least 1. Consumed may be 0,
            /// and then a thrown primary disc records Spent 0 and refunds nothing when it returns.
            /// </summary>
            internal void Apply(SkillDef def){def.baseMaxStock=Mathf.Max(1,Count(Maximum));def.requiredStock=Mathf.Max(1,Count(Required));def.stockToConsume=Count(Consumed);def.rechargeStock=Mathf.Max(1,Count(Recharged));}
        }
        /// <summary>
        /// Maps each built SkillDef to its stock options, so Refresh can walk it and re-apply
        /// current values.
        /// </summary>
        private static readonly Dictionary<SkillDef,StockOptions> stocks=[];
        /// <summary>
        /// Builds the def through MakeSkill, then binds and applies stock options under the skill's
        /// display title. Maximum defaults to 1; only the primary passes 3.
        /// </summary>
        private static SkillDef Skill(string name,string title,Type state,string machine,float cooldown,SkillDef def,int maximum=1,bool onEnd=false)
        {
            SkillDef skill=MakeSkill(name,title,"",state,machine,cooldown,null,onEnd,def,false);
            stocks[skill]=new StockOptions(title,maximum);stocks[skill].Apply(skill);return skill;
        }
        /// <summary>
        /// Empty until Register has created armourBuff, so callers collecting buffs before
        /// registration get no entries.
        /// </summary>
        internal static BuffDef[] Buffs=>armourBuff?[armourBuff,slowBuff]:Array.Empty<BuffDef>();
        /// <summary>
        /// Returns at once when the master switch is off. primary then stays null, and Refresh,
        /// Install and RegisterPrefabs check it to become no-ops. The secondary runs the game's own
        /// FireLaserDisc state on machine S, so it keeps native behaviour and is only retuned
        /// through the FireLaserDisc and LaserDiscOrb patches.
        /// </summary>
        internal static void Register()
        {
            if(!enabled.Value)return;
            primary=Skill("FreezeDisc",DiscName,typeof(ThrowDisc),P,0,ScriptableObject.CreateInstance<DiscSkill>(),3);secondary=Skill("FreezeNative",NativeName,typeof(FireLaserDisc),S,F(nativeCooldown),ScriptableObject.CreateInstance<NativeSkill>(),1,true);
            utility=Skill("FreezeField",FieldName,typeof(AimField),U,F(fieldCooldown),ScriptableObject.CreateInstance<FieldSkill>(),1,true);special=Skill("FreezeSpear",SpearName,typeof(ChargeSpear),X,F(specialCooldown),ScriptableObject.CreateInstance<SpearSkill>(),1,true);
            // With its cooldown blocked and hidden, and DiscSkill's empty OnFixedUpdate, the
            // primary gets stocks back only through returning discs (see Control.FixedUpdate). The
            // other three need a fresh key press per use.
            primary.hideCooldown=true;primary.isCooldownBlockedUntilManuallyReset=true;secondary.mustKeyPress=utility.mustKeyPress=special.mustKeyPress=true;
            // The armour buff stacks so Control can show the rounded bonus as a stack count. The
            // armour itself is added in the Stats postfix from Control.BonusArmour. The slow buff
            // is a timed marker that Stats checks.
            armourBuff=ScriptableObject.CreateInstance<BuffDef>();armourBuff.name="MELREVEXFrostFieldArmour";armourBuff.buffColor=Ice;armourBuff.canStack=true;
            slowBuff=ScriptableObject.CreateInstance<BuffDef>();slowBuff.name="MELREVEXFrostFieldSlow";slowBuff.buffColor=Ice;slowBuff.isDebuff=true;
            LanguageAPI.Add("MELREVEX_REMOTE_FROST_KEYWORD","<style=cKeywordName>Frost</style><style=cSub>Stacks slow enemies. Six stacks trigger the native freeze interaction.</style>");
            primary.keywordTokens=utility.keywordTokens=["MELREVEX_REMOTE_FROST_KEYWORD"];special.keywordTokens=["KEYWORD_FREEZING","MELREVEX_REMOTE_FROST_KEYWORD"];
            Refresh();
        }

        /// <summary>
        /// Re-applies current settings to the built definitions and to live target trackers, then
        /// re-registers descriptions as lambdas. The text is therefore built from settings at the
        /// time it is evaluated, not at registration.
        /// </summary>
        internal static void Refresh()
        {
            if(!primary)return;
            // Stock values are re-applied in place, so bodies that already hold these SkillDefs
            // see the new limits.
            foreach(var pair in stocks)pair.Value.Apply(pair.Key);
            if(FreezeBody)ConfigureTracker(FreezeBody.GetComponent<TargetTracker>());
            // Bodies carrying Control are the ones Install equipped. Their trackers get the
            // current targeting range, angle, frequency and line-of-sight settings.
            foreach(var body in CharacterBody.readOnlyInstancesList)if(body&&body.GetComponent<Control>())ConfigureTracker(body.GetComponent<TargetTracker>());
            secondary.baseRechargeInterval=F(nativeCooldown);utility.baseRechargeInterval=F(fieldCooldown);special.baseRechargeInterval=F(specialCooldown);
            SurvivorSettings.SetSkillText(primary,()=>$"Throw a disc for <style=cIsDamage>{F(discDamage):0.##}% damage</style> and <style=cIsUtility>{Count(discFrost)} Frost</style> on the way out and back. Hold to keep discs spinning, dealing <style=cIsDamage>{F(spinDamage):0.##}% damage every {F(spinInterval):0.##}s</style> and applying <style=cIsUtility>{Count(spinFrost)} Frost every {F(spinFrostInterval):0.##}s</style>. Release to recall them and <style=cIsUtility>restore their stocks</style>.");
            SurvivorSettings.SetSkillText(secondary,()=>$"Fire a <style=cIsUtility>Freezing</style> disc for <style=cIsDamage>{F(nativeDamage):0.##}% damage</style>, bouncing up to <style=cIsUtility>{Count(nativeBounces)} additional times</style>. Drone upgrades improve its bounces, speed, and proc coefficient.");
            // The slow is clamped to 0–99 % here and in Stats, so the text matches the applied
            // value. For example, a configured 150 shows and applies as 99 %.
            SurvivorSettings.SetSkillText(utility,()=>$"Deploy a blizzard for <style=cIsUtility>{F(fieldDuration):0.##}s</style>. Enemies inside take <style=cIsDamage>{F(fieldDamage):0.##}% damage every {F(fieldDamageInterval):0.##}s</style>, are <style=cIsUtility>slowed by {Mathf.Clamp(F(fieldSlow),0,99):0.##}%</style>, and gain <style=cIsUtility>{Count(fieldFrost)} Frost every {F(fieldInterval):0.##}s</style>.{(Get(fieldHoldFreeze)?" <style=cIsUtility>Frozen</style> enemies cannot thaw inside.":"")} Gain <style=cIsUtility>{F(fieldFrostArmour):0.##} armour per Frost stack</style> and <style=cIsUtility>{F(fieldArmour):0.##} armour per frozen enemy</style> inside your blizzards. Frozen executions inside extend the field by <style=cIsUtility>{F(fieldExtension):0.##}s</style>.");
            // The execution sentence appears only when IceThreshold exceeds the native 0.3. A
            // setting of 30 % or lower leaves native behaviour and omits the claim.
            SurvivorSettings.SetSkillText(special,()=>$"Charge an ice spear that explodes for <style=cIsDamage>{F(spearMinDamage):0.##}–{F(spearMaxDamage):0.##}% damage</style> and <style=cIsUtility>Freezes</style> enemies for <style=cIsUtility>{F(freezeTime):0.##}s</style>. Deal <style=cIsDamage>{F(frostBonus):0.##}% more damage per Frost stack</style>, or <style=cIsDamage>{F(frozenBonus):0.##}% more</style> against frozen enemies. Executions shatter for <style=cIsDamage>{F(shatterDamage):0.##}% damage</style> and <style=cIsUtility>{Count(shatterFrost)} Frost</style>, causing further shatters. Full charge leaves an icy field for <style=cIsUtility>{F(iceDuration):0.##}s</style>, applying <style=cIsUtility>{Count(iceFrost)} Frost every {F(iceInterval):0.##}s</style>.{(IceThreshold>NativeFreezeThreshold?$" Frozen non-boss enemies inside can be <style=cIsDamage>executed at {IceThreshold*100f:0.##}% health</style>.":"")} Frozen executions inside extend the field by <style=cIsUtility>{F(iceExtension):0.##}s</style>. <style=cDeath>Overloads your weapons for up to {F(overloadMax):0.##}s</style> after firing.");
            LookingGlassSkillStats.Register(primary,()=>$"\nThrow Interval: {F(discInterval):0.##}s / attack speed\nPlacement Range: {F(discRange):0.##}m\nSpinning Radius: {F(spinRadius):0.##}m\nSpinning Proc Coefficient: {F(spinProc):0.##}\nTravel Frost: {Count(discFrost)}",()=>F(discProc));
            LookingGlassSkillStats.Register(secondary,()=>$"\nBounce Range: {F(nativeRange):0.##}m\nAdditional Bounces Per Drone Tier: {Count(nativeTierBounces)}\nAdditional Proc Per Drone Tier: {F(nativeTierProc):0.##}",()=>F(nativeProc));
            LookingGlassSkillStats.Register(utility,()=>$"\nRadius: {F(fieldRadius):0.##}m\nFrozen Enemy Armour Limit: {(Count(armourCap)==0?"Unlimited":Count(armourCap).ToString())}",()=>F(fieldProc));
            LookingGlassSkillStats.Register(special,()=>$"\nCharge Time: {F(chargeTime):0.##}s\nFull Charge Hold: {F(holdTime):0.##}s\nRadius: {F(spearMinRadius):0.##}–{F(spearMaxRadius):0.##}m\nShatter Radius: {F(shatterRadius):0.##}m\nShatter Proc Coefficient: {F(shatterProc):0.##}\nIcy Field Radius: {F(iceRadius):0.##}m\nIcy Field Frost: {Count(iceFrost)} every {F(iceInterval):0.##}s",()=>F(spearProc));
        }
        /// <summary>
        /// Equips one body. Icons are ice-tinted copies of icons found through VanillaIcon. The
        /// secondary copies the icon and activation settings of the body's first native primary
        /// variant.
        /// </summary>
        internal static void Install(GameObject body)
        {
            if(!primary)return;
            var native=body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef;
            primary.icon=IceIcon(VanillaIcon("HuntressBody","Secondary",native.icon,0));secondary.icon=native.icon;
            utility.icon=IceIcon(VanillaIcon("MageBody","Utility",native.icon,0));special.icon=IceIcon(VanillaIcon("MageBody","Secondary",native.icon,1));
            secondary.cancelSprintingOnActivation=native.cancelSprintingOnActivation;secondary.mustKeyPress=native.mustKeyPress;secondary.interruptPriority=native.interruptPriority;secondary.attackSpeedBuffsRestockSpeed=native.attackSpeedBuffsRestockSpeed;
            // Extra machines let the disc throw (P), field aim (U), spear charge (X) and disc
            // holding (H) run at the same time, without taking over the Weapon machine that the
            // secondary uses.
            foreach(var machine in new[]{P,U,X,H})AddMachine(body,machine);
            if(discOn.Value)SetSkill(body,"Primary",primary);
            if(nativeOn.Value)SetSkill(body,"Secondary",secondary);
            // The tracker is configured only when the native disc is enabled, because
            // NativeSkill.HasTarget and the indicator logic depend on it.
            if(nativeOn.Value)ConfigureTracker(body.GetComponent<TargetTracker>());
            if(fieldOn.Value)SetSkill(body,"Utility",utility);
            if(spearOn.Value)SetSkill(body,"Special",special);
            // Control is added only if missing, so a repeated Install on the same body does not
            // stack components.
            if(!body.GetComponent<Control>())body.AddComponent<Control>();
            // Assets are loaded once the game has finished loading. ChargeSpear and Visual also
            // call LoadAssets and retry if it did not complete.
            RoR2Application.onLoad+=LoadAssets;
            HarmonyMethod Patch(string name)=>new(typeof(RemoteFreezeDrone),name);
            var harmony=new Harmony("quameTia.sybeVia.RemoteFreezeDrone");
            // CheckSkill on both CanExecute and IsReady enforces the overload lockout. The other
            // patches swap icons, add armour and slow, retune the native disc, track frozen
            // victims for shatters, raise the freeze execution threshold in fields, and hold
            // freezes in blizzards.
            harmony.Patch(AccessTools.Method(typeof(GenericSkill),"CanExecute"),prefix:Patch(nameof(CheckSkill)));
            harmony.Patch(AccessTools.Method(typeof(GenericSkill),"IsReady"),prefix:Patch(nameof(CheckSkill)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(GenericSkill),"icon"),postfix:Patch(nameof(LockedIcon)));
            harmony.Patch(AccessTools.Method(typeof(CharacterBody),"RecalculateStats"),postfix:Patch(nameof(Stats)));
            harmony.Patch(AccessTools.Method(typeof(FireLaserDisc),"OnEnter"),postfix:Patch(nameof(NativeCastDuration)));
            harmony.Patch(AccessTools.Method(typeof(FireLaserDisc),"Fire"),prefix:Patch(nameof(NativeScope)),finalizer:Patch(nameof(EndNativeScope)));
            harmony.Patch(AccessTools.Method(typeof(LaserDiscOrb),"Begin"),prefix:Patch(nameof(NativeOrb)));
            harmony.Patch(AccessTools.Method(typeof(HealthComponent),"TakeDamage"),prefix:Patch(nameof(CaptureFrozen)));
            harmony.Patch(AccessTools.Method(typeof(HealthComponent),"TakeDamageProcess"),transpiler:Patch(nameof(FreezeExecuteThreshold)));
            harmony.Patch(AccessTools.Method(typeof(HealthComponent),"GetHealthBarValues"),postfix:Patch(nameof(FreezeCullBar)));
            // The prefix and postfix pair extends FrozenState's duration only for the length of
            // its own FixedUpdate and then restores the stored value.
            harmony.Patch(AccessTools.Method(typeof(EntityStates.FrozenState),"FixedUpdate"),prefix:Patch(nameof(HoldFreeze)),postfix:Patch(nameof(RestoreFreezeDuration)));
            harmony.Patch(AccessTools.Method(typeof(GlobalEventManager),"OnCharacterDeath"),postfix:Patch(nameof(AfterDeath)));
            // Server-side executions feed ExtendFields, which lengthens fields when a frozen enemy
            // is executed inside them.
            GlobalEventManager.onServerCharacterExecuted+=ExtendFields;
        }
        /// <summary>
        /// Per-owner state. Discs and Casts are filled on the server. Flags and NextThrow are set
        /// by the entity states. returned, frozenCount, frostStacks and OverloadUntil are
        /// serialized to clients.
        /// </summary>
        private sealed class Control:NetworkBehaviour
        {
            internal readonly List<DiscFlight> Discs=[];internal readonly List<CastContext> Casts=[];internal float NextThrow,OverloadUntil;internal bool Charging,Holding;
            /// <summary>
            /// Example: 2 frozen enemies at 15 armour and 9 Frost stacks at 2 armour give 30 + 18 =
            /// 48 bonus armour. returned counts stocks refunded by discs on the server, and
            /// observedReturns is how many of them the authority has already added back.
            /// </summary>
            internal float BonusArmour=>frozenCount*F(fieldArmour)+frostStacks*F(fieldFrostArmour);private int frozenCount,frostStacks,returned,observedReturns;float nextArmourUpdate;
            /// <summary>
            /// Runs on the owning side only, while the secondary is this file's native disc. It
            /// drives the tracker's private indicator so the reticle matches what the skill will
            /// actually fire at.
            /// </summary>
            void LateUpdate()
            {
                CharacterBody body=GetComponent<CharacterBody>();if(!body||!body.hasEffectiveAuthority||!body.skillLocator)return;
                GenericSkill skill=body.skillLocator.secondary;if(!skill||skill.skillDef!=secondary)return;
                TargetTracker tracker=GetComponent<TargetTracker>();Indicator indicator=tracker&&TrackerIndicator.GetValue(tracker) is Indicator value?value:null;if(indicator==null)return;
                // During a native cast the reticle follows the orb target the state already chose,
                // and stays visible until the disc is fired. Otherwise it follows the tracker
                // target while the skill reports ready, which also accounts for the overload
                // lockout.
                var native=skill.stateMachine?skill.stateMachine.state as FireLaserDisc:null;var target=native!=null?NativeInitialTarget.GetValue(native) as HurtBox:tracker.GetTrackingTarget();indicator.targetTransform=target?target.transform:null;indicator.active=Alive(body)&&target&&(native!=null?!(bool)NativeHasFired.GetValue(native):skill.IsReady());
            }
            /// <summary>
            /// Locked skips the utility, so the field stays usable during overload. With
            /// includeCharge it also locks other skills while the spear charges. Example:
            /// OverloadUntil 105 at Now 102 gives Remaining 3 and locks the primary, secondary and
            /// special.
            /// </summary>
            internal float Remaining=>Mathf.Max(0,OverloadUntil-Now);internal bool Locked(GenericSkill skill,bool includeCharge=true){var locator=GetComponent<SkillLocator>();return locator&&skill!=locator.utility && (Remaining>0||(includeCharge&&Charging));}
            /// <summary>
            /// StartOverload marks state dirty only on the server, which serializes it; the
            /// authority sets its copy locally as well. Return drops the disc and adds its Spent
            /// stocks to returned, which syncs to the owner so the stocks come back there.
            /// </summary>
            internal void StartOverload(float duration){OverloadUntil=Now+duration;if(NetworkServer.active)SetDirtyBit(1);}internal void Return(DiscFlight disc){Discs.Remove(disc);returned+=disc.Spent;SetDirtyBit(1);}
            void FixedUpdate()
            {
                var owner=GetComponent<CharacterBody>();if(!Alive(owner))return;
                if(owner.hasEffectiveAuthority&&owner.skillLocator.primary&&owner.skillLocator.primary.skillDef==primary)
                {
                    // Holding the primary input while the H machine is idle enters HoldingDiscs.
                    // That sets Holding, which makes arriving discs hover instead of returning.
                    var machine=GetComponents<EntityStateMachine>().FirstOrDefault(m=>m.customName==H);var input=GetComponent<InputBankTest>();
                    if(machine&&input&&input.skill1.down&&machine.state is Idle)machine.SetNextState(new HoldingDiscs());
                }
                // The difference between the synced returned total and what this side has already
                // applied is the number of stocks to restore. observedReturns advances even when
                // the primary has been swapped, so those refunds are dropped rather than applied
                // later.
                if(owner.hasEffectiveAuthority&&returned!=observedReturns)
                {
                    int recovered=returned-observedReturns;observedReturns=returned;
                    var skill=owner.skillLocator.primary;if(recovered>0&&skill&&skill.skillDef==primary)skill.AddStocks(recovered);
                }
                // Everything below is server-only bookkeeping: disc cleanup, shatter draining and
                // field armour.
                if(!NetworkServer.active)return;
                // Discs destroyed without reaching OnDestroy's Return are still pruned here, so
                // the disc cap in ThrowReady is not held by dead references.
                foreach(var disc in Discs.ToArray())if(!disc)Discs.Remove(disc);
                // A cast stays listed until its expiry has passed and its shatter queue is empty,
                // so late deaths still shatter.
                foreach(var context in Casts.ToArray()){context.Drain();if(Now>=context.Expires&&context.Pending.Count==0)Casts.Remove(context);}
                // Armour is recounted at most every 0.1 s, since it needs a sphere search per
                // field.
                if(Now<nextArmourUpdate)return;nextArmourUpdate=Now+.1f;
                var represented=new HashSet<HealthComponent>();int frozen=0,frost=0;
                foreach(var field in fields)if(field&&field.Utility&&field.Owner==owner&&Now<field.End)foreach(var box in Around(owner,field.transform.position,field.Radius))
                {
                    // An enemy counts only if alive, its core position is inside the radius (the
                    // sphere search hits hurtboxes, which can reach in while the core is outside),
                    // and it has not been counted in another of the owner's fields.
                    var health=box.healthComponent;if(!health.alive||!ContainsEnemy(owner,health.body,field.transform.position,field.Radius)||!represented.Add(health))continue;
                    if(health.isInFrozenState)frozen++;frost+=health.body.GetBuffCount(DLC2Content.Buffs.Frost);
                }
                // Only the frozen count is capped. Frost stacks always count in full.
                int count=Count(armourCap)>0?Math.Min(frozen,Count(armourCap)):frozen;
                // Nothing is sent or recalculated unless a count changed. The buff stack count is
                // the armour rounded up, for display; for example 48.5 shows as 49.
                if(count==frozenCount&&frost==frostStacks)return;frozenCount=count;frostStacks=frost;SetDirtyBit(1);owner.SetBuffCount(armourBuff.buffIndex,Mathf.CeilToInt(BonusArmour));owner.MarkAllStatsDirty();
            }
            /// <summary>
            /// Disabling the owner removes its live discs and every field it owns from the network,
            /// which also triggers their OnDestroy handlers.
            /// </summary>
            void OnDisable(){if(!NetworkServer.active)return;foreach(var disc in Discs.ToArray())if(disc)NetworkServer.Destroy(disc.gameObject);foreach(var field in fields.ToArray())if(field&&field.Owner&&field.Owner.gameObject==gameObject)NetworkServer.Destroy(field.gameObject);}
            /// <summary>
            /// The initial state writes the payload without a mask. Later updates write the dirty
            /// mask first and send nothing more when it is 0. OnDeserialize must read in exactly
            /// this order.
            /// </summary>
            public override bool OnSerialize(NetworkWriter writer,bool initialState)
            {if(!initialState)writer.WritePackedUInt32(syncVarDirtyBits);if(!initialState&&syncVarDirtyBits==0)return false;writer.Write(returned);writer.Write(frozenCount);writer.Write(frostStacks);writer.Write(OverloadUntil);return true;}
            /// <summary>
            /// Mirrors OnSerialize. When the frozen or Frost counts change, stats are marked dirty
            /// so the client recomputes armour from the new BonusArmour.
            /// </summary>
            public override void OnDeserialize(NetworkReader reader,bool initialState)
            {
                if(!initialState&&reader.ReadPackedUInt32()==0)return;returned=reader.ReadInt32();int oldFrozen=frozenCount,oldFrost=frostStacks;frozenCount=reader.ReadInt32();frostStacks=reader.ReadInt32();OverloadUntil=reader.ReadSingle();
                if((oldFrozen!=frozenCount||oldFrost!=frostStacks)&&GetComponent<CharacterBody>())GetComponent<CharacterBody>().MarkAllStatsDirty();
            }
        }
        /// <summary>
        /// The primary's stocks are not recharged over time. They return only when discs come back.
        /// </summary>
        private sealed class DiscSkill:SkillDef
        {
            public override void OnFixedUpdate(GenericSkill skill,float dt){}
            public override bool IsReady(GenericSkill skill)=>base.IsReady(skill)&&ThrowReady(skill);public override bool CanExecute(GenericSkill skill)=>base.CanExecute(skill)&&ThrowReady(skill);
            /// <summary>
            /// A throw needs Control, the throw interval elapsed, no lockout (including spear
            /// charging), and fewer flying discs than the skill's maximum stock.
            /// </summary>
            static bool ThrowReady(GenericSkill skill){var control=skill.GetComponent<Control>();return control&&Now>=control.NextThrow&&!control.Locked(skill)&&control.Discs.Count<skill.maxStock;}
        }
        /// <summary>
        /// Runs on machine H for as long as the primary input is held. Its only effect is the
        /// Holding flag that DiscFlight reads.
        /// </summary>
        public sealed class HoldingDiscs:BaseState
        {
            public override void OnEnter(){base.OnEnter();var control=GetComponent<Control>();if(control)control.Holding=true;}
            /// <summary>
            /// The authority leaves the state when input is released or missing. OnExit then clears
            /// Holding and hovering discs start returning.
            /// </summary>
            public override void FixedUpdate(){base.FixedUpdate();if(isAuthority&&(!inputBank||!inputBank.skill1.down))outer.SetNextStateToMain();}
            public override void OnExit(){var control=GetComponent<Control>();if(control)control.Holding=false;base.OnExit();}
        }
        /// <summary>
        /// Without a tracked target the native disc reports not ready and cannot be cast.
        /// </summary>
        private sealed class NativeSkill:SkillDef
        {
            public override bool IsReady(GenericSkill skill)=>base.IsReady(skill)&&HasTarget(skill);public override bool CanExecute(GenericSkill skill)=>base.CanExecute(skill)&&HasTarget(skill);
            static bool HasTarget(GenericSkill skill){var tracker=skill.GetComponent<TargetTracker>();return tracker&&tracker.GetTrackingTarget();}
        }
        private sealed class FieldSkill:SkillDef
        {
            public override bool IsReady(GenericSkill skill)=>base.IsReady(skill)&&HasTerrain(skill);public override bool CanExecute(GenericSkill skill)=>base.CanExecute(skill)&&HasTerrain(skill);
            /// <summary>
            /// The field is usable only while the aim ray hits world geometry within the placement
            /// range.
            /// </summary>
            static bool HasTerrain(GenericSkill skill){var input=skill.GetComponent<InputBankTest>();return input&&Ground(input.GetAimRay(),F(fieldRange),out _);}
        }
        private sealed class SpearSkill:SkillDef
        {
            /// <summary>
            /// The special's cooldown does not advance while charging or while overloaded, so the
            /// recharge begins when the overload ends.
            /// </summary>
            public override void OnFixedUpdate(GenericSkill skill,float dt){var control=skill.GetComponent<Control>();if(!control||(!control.Charging&&control.Remaining<=0))base.OnFixedUpdate(skill,dt);}
        }
        public sealed class ThrowDisc:BaseState
        {
            /// <summary>
            /// Example: a 0.5 s interval at attack speed 2 sets the next throw 0.25 s ahead. The
            /// authority passes its aim ray into LaunchDisc, which serializes it so the server
            /// throws where the owner aimed.
            /// </summary>
            public override void OnEnter(){base.OnEnter();var control=GetComponent<Control>();if(control)control.NextThrow=Now+T(discInterval)/Mathf.Max(.01f,attackSpeedStat);if(isAuthority)outer.SetNextState(new LaunchDisc{Aim=GetAimRay()});}
        }
        public sealed class LaunchDisc:BaseState
        {
            internal Ray Aim;
            /// <summary>
            /// The aim is written and read as origin then direction; the order must match on both
            /// sides.
            /// </summary>
            public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Aim.origin);writer.Write(Aim.direction);}public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Aim=new Ray(reader.ReadVector3(),reader.ReadVector3());}
            public override void OnEnter()
            {
                base.OnEnter();
                if(NetworkServer.active)
                {
                    var control=GetComponent<Control>();
                    // Only the server spawns discs, and only while fewer than maxStock discs are
                    // flying. The authority still returns to the main state below.
                    if(control&&control.Discs.Count<characterBody.skillLocator.primary.maxStock)
                    {
                        // The hover point is at placement range along the aim, or 0.3 m short of a
                        // terrain hit, floored at zero. Example: range 30 and a wall at 12 m give
                        // 11.7 m.
                        float distance=F(discRange);if(Ground(Aim,distance,out var hit))distance=Mathf.Max(0,hit.distance-NativeFreezeThreshold);var muzzle=FindModelChild("Muzzle")?FindModelChild("Muzzle").position:characterBody.corePosition;
                        // Spent records the def's stockToConsume for the later refund. Crit is
                        // rolled once, so every hit from this disc shares it.
                        var visual=Spawn(Kind.Disc,characterBody,muzzle);var flight=visual.gameObject.AddComponent<DiscFlight>();flight.Owner=characterBody;flight.Control=control;flight.Destination=Aim.GetPoint(distance);flight.Spent=Mathf.Max(0,primary.stockToConsume);flight.Crit=RollCrit();control.Discs.Add(flight);
                    }
                }
                if(isAuthority)outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Server-side disc movement. Phase 0 flies out to Destination, phase 1 hovers and pulses
        /// while the owner holds, and phase 2 homes back to the owner.
        /// </summary>
        private sealed class DiscFlight:MonoBehaviour
        {
            internal CharacterBody Owner;internal Control Control;internal Vector3 Destination;internal int Spent;internal bool Crit;
            /// <summary>
            /// Separate visited sets let one enemy be hit once on the way out and once on the way
            /// back. Zeroed timers make the first hover tick happen on arrival.
            /// </summary>
            readonly HashSet<HealthComponent> outward=[],inward=[];int phase;float nextDamage,nextFrost;bool refunded;
            void FixedUpdate()
            {
                // The disc is removed as soon as the owner dies or Control is gone.
                if(!NetworkServer.active)return;if(!Alive(Owner)||!Control){NetworkServer.Destroy(gameObject);return;}
                var position=transform.position;
                // Arrival is a squared distance of 0.001 or less. The hover phase is entered only
                // if the owner is holding at that moment; otherwise the disc heads straight back.
                if(phase==0){var next=Vector3.MoveTowards(position,Destination,T(discSpeed)*Time.fixedDeltaTime);TravelHits(position,next,outward);transform.position=next;if((next-Destination).sqrMagnitude<=.001f)phase=Control.Holding?1:2;}
                else if(phase==1)
                {
                    // Releasing the hold while hovering starts the return on the next step.
                    if(!Control.Holding)phase=2;else
                    {
                    // Damage and Frost have separate clocks. Example: 0.25 s damage and 1 s Frost
                    // give a combined hit at 0, damage alone at 0.25, 0.5 and 0.75, and both again
                    // at 1.0.
                    bool frost=Now>=nextFrost,damage=Now>=nextDamage;if(!frost&&!damage)return;
                    if(frost)nextFrost=Now+T(spinFrostInterval);if(damage)nextDamage=Now+T(spinInterval);
                    // On a damage tick, Frost rides along in Hit only when the Frost tick is also
                    // due. A Frost-only tick applies stacks without damage.
                    foreach(var box in Around(Owner,position,F(spinRadius)))if(damage)Hit(Owner,box,Owner.damage*F(spinDamage)/100,F(spinProc),frost?Count(spinFrost):0,0,null,Crit);else Frost(box.healthComponent.body,Count(spinFrost));
                    }
                }
                else
                {
                    // Homes on the owner's moving core position at return speed and is destroyed
                    // within 1 m of it. OnDestroy then refunds the stocks.
                    var next=Vector3.MoveTowards(position,Owner.corePosition,T(returnSpeed)*Time.fixedDeltaTime);TravelHits(position,next,inward);transform.position=next;if((next-Owner.corePosition).sqrMagnitude<=1)NetworkServer.Destroy(gameObject);
                }
            }
            /// <summary>
            /// Gathers enemies overlapping the start point and those swept between from and to,
            /// then damages each one not yet in this leg's visited set.
            /// </summary>
            void TravelHits(Vector3 from,Vector3 to,HashSet<HealthComponent> visited)
            {
                var delta=to-from;var boxes=new List<HurtBox>(Around(Owner,from,F(discHitRadius)));
                // The sweep is skipped for near-zero movement. Triggers are included because
                // hurtboxes on that layer can be trigger colliders.
                if(delta.sqrMagnitude>1e-5f)foreach(var hit in Physics.SphereCastAll(from,Mathf.Max(.01f,F(discHitRadius)),delta.normalized,delta.magnitude,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))if(hit.collider.GetComponent<HurtBox>() is {} box)boxes.Add(box);
                var teams=TeamMask.GetEnemyTeams(Owner.teamComponent.teamIndex);
                foreach(var box in boxes)
                {
                    // Dead, non-enemy and already-visited bodies are skipped. visited.Add both
                    // tests and records, so a body with several hurtboxes is hit once.
                    if(!box||!box.healthComponent||!Alive(box.healthComponent.body)||!teams.HasTeam(box.healthComponent.body.teamComponent.teamIndex)||!visited.Add(box.healthComponent))continue;
                    Hit(Owner,box,Owner.damage*F(discDamage)/100,F(discProc),Count(discFrost),0,null,Crit);if(discImpact)EffectManager.SpawnEffect(discImpact,new EffectData{origin=box.transform.position},true);
                }
            }
            /// <summary>
            /// The refunded flag stops a second Return if destruction is reported twice. Only the
            /// server refunds, since Discs and returned are server-owned.
            /// </summary>
            void OnDestroy(){if(NetworkServer.active&&Control&&!refunded){refunded=true;Control.Return(this);}}
        }
        /// <summary>
        /// Authority-only placement preview. A ring on the terrain follows the aim until the
        /// utility key is released.
        /// </summary>
        public sealed class AimField:BaseState
        {
            GameObject indicator;LineRenderer edge;Vector3 point;bool valid;
            public override void OnEnter(){base.OnEnter();if(!isAuthority)return;indicator=new GameObject("Frost Field Target");edge=Line(indicator.transform,"Placement",.09f,64,true);UpdateAim();}
            /// <summary>
            /// valid is never reset, so once any aim has hit ground, releasing over empty space
            /// places the field at the last valid point.
            /// </summary>
            void UpdateAim(){if(!isAuthority)return;if(Ground(GetAimRay(),F(fieldRange),out var hit)){point=hit.point;valid=true;if(edge)Ring(edge,point,F(fieldRadius));}if(edge)edge.enabled=valid;}
            /// <summary>
            /// Release places the field if a point was ever found and otherwise cancels. No
            /// cooldown handling happens here; FieldSkill has already checked for terrain.
            /// </summary>
            public override void Update(){base.Update();UpdateAim();}public override void FixedUpdate(){base.FixedUpdate();UpdateAim();if(isAuthority&&inputBank&&!inputBank.skill3.down){if(valid)outer.SetNextState(new PlaceField{Point=point});else outer.SetNextStateToMain();}}
            public override void OnExit(){if(indicator)Destroy(indicator);base.OnExit();}public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Carries the chosen point to the server through serialization; the server creates the
        /// field and rolls its crit.
        /// </summary>
        public sealed class PlaceField:BaseState
        {
            internal Vector3 Point;public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Point);}public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Point=reader.ReadVector3();}
            public override void OnEnter(){base.OnEnter();if(NetworkServer.active)MakeField(characterBody,Point,true,null,RollCrit());if(isAuthority)outer.SetNextStateToMain();}
        }
        /// <summary>
        /// Charges the spear on machine X. Control.Charging locks the other skills except the
        /// utility for the whole charge.
        /// </summary>
        public sealed class ChargeSpear:BaseState
        {
            Control control;GameObject effect;TemporaryOverlayInstance frostOverlay;bool fullCue;uint sound;
            public override void OnEnter()
            {
                // LoadAssets is retried here in case the load at startup missed a native asset.
                base.OnEnter();LoadAssets();control=GetComponent<Control>();if(control)control.Charging=true;
                if(!NetworkClient.active)return;
                var muzzle=FindModelChild("Muzzle")??characterBody.coreTransform;
                if(spearCharge)
                {
                    effect=Instantiate(spearCharge,muzzle.position,muzzle.rotation);effect.transform.SetParent(muzzle,true);
                    // The native charge effect is stretched to the configured charge and hold
                    // time, and its scale curve peaks at full charge.
                    var duration=effect.GetComponent<ScaleParticleSystemDuration>();if(duration)duration.newDuration=T(chargeTime)+F(holdTime);
                    var curve=effect.GetComponent<ObjectScaleCurve>();if(curve)curve.timeMax=T(chargeTime);
                }
                var modelTransform=GetModelTransform();var model=modelTransform?modelTransform.GetComponent<CharacterModel>():null;
                // The frozen overlay lasts 0.2 s longer than the longest possible charge, so it
                // cannot end before the state does.
                if(model&&frozenMaterial){frostOverlay=TemporaryOverlayManager.AddOverlay(gameObject);frostOverlay.originalMaterial=frozenMaterial;frostOverlay.duration=T(chargeTime)+F(holdTime)+.2f;frostOverlay.AddToCharacterModel(model);}
                // The sound is started with the native charge time divided by the configured one
                // as its attack-speed value. Example: 2 s native and 5 s configured give 0.4.
                if(!string.IsNullOrEmpty(chargeSound))sound=Util.PlayAttackSpeedSound(chargeSound,gameObject,nativeChargeTime/T(chargeTime));
            }
            public override void FixedUpdate()
            {
                // Charge rises linearly over real charge time, regardless of attack speed.
                // Example: 2.5 s into a 5 s charge gives 0.5.
                base.FixedUpdate();float charge=Mathf.Clamp01(fixedAge/T(chargeTime));
                if(charge>=1&&!fullCue&&NetworkClient.active){fullCue=true;PlayIceBurst(characterBody.corePosition,2.5f,true,false);}
                // The display fills while charging, then drains over the hold as a countdown to
                // auto-fire. Example: charge 5, hold 5, age 7 gives 1 − 2/5 = 0.6.
                float display=charge<1?charge:Mathf.Clamp01(1-(fixedAge-F(chargeTime))/T(holdTime));
                ChargeDisplay(this,display,charge>=1,Color.Lerp(Ice,Color.white,charge));
                // Fires on release or when the hold runs out. Charged is capped at chargeTime, so
                // held time adds no overload: releasing at 8 s sends Fraction 1 and Charged 5.
                if(isAuthority&&inputBank&&(!inputBank.skill4.down||fixedAge>=F(chargeTime)+F(holdTime)))outer.SetNextState(new LaunchSpear{Aim=GetAimRay(),Fraction=charge,Charged=Mathf.Min(fixedAge,F(chargeTime))});
            }
            /// <summary>
            /// Clears Charging, the effects and the sound on any exit, including interruption, so
            /// the lockout does not persist.
            /// </summary>
            public override void OnExit(){if(control)control.Charging=false;if(effect)Destroy(effect);frostOverlay?.Destroy();if(sound!=0)AkSoundEngine.StopPlayingID(sound);HideCharge(this);base.OnExit();}
            public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Fires the spear and starts the overload. Aim, Fraction and Charged are serialized so the
        /// server uses the owner's values.
        /// </summary>
        public sealed class LaunchSpear:BaseState
        {
            internal Ray Aim;internal float Fraction,Charged;
            public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Aim.origin);writer.Write(Aim.direction);writer.Write(Fraction);writer.Write(Charged);}
            public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Aim=new Ray(reader.ReadVector3(),reader.ReadVector3());Fraction=reader.ReadSingle();Charged=reader.ReadSingle();}
            public override void OnEnter()
            {
                // Example: 3 s charged at 1 s per second with a 5 s cap gives 3 s. A full 5 s
                // charge at rate 2 gives 10, capped to 5.
                base.OnEnter();float overload=Mathf.Min(F(overloadMax),Charged*F(overloadRate));var control=GetComponent<Control>();
                // The authority starts its lockout at once, and the server sets the synced value
                // that later reaches clients.
                if(control&&(isAuthority||NetworkServer.active))control.StartOverload(overload);
                if(NetworkServer.active)
                {
                    // One context per cast collects that spear's shatter queue and marks. Control
                    // drains it until it expires.
                    var context=new CastContext(characterBody,RollCrit());control.Casts.Add(context);
                    // Only the spear visual's size follows the charge, from 0.9 to 1.65; the
                    // explosion radius is computed on impact.
                    float scale=Mathf.Lerp(.9f,1.65f,Mathf.Clamp01(Fraction));
                    var visual=Spawn(Kind.Spear,characterBody,Aim.origin,scale,T(spearLifetime),Util.QuaternionSafeLookRotation(Aim.direction));
                    var flight=visual.gameObject.AddComponent<SpearFlight>();flight.Owner=characterBody;flight.Context=context;flight.Direction=Aim.direction.normalized;flight.Fraction=Mathf.Clamp01(Fraction);
                    visual.transform.rotation=Util.QuaternionSafeLookRotation(flight.Direction);
                }
                // Without overload the machine returns to main at once; otherwise it waits in
                // Overloaded.
                if(isAuthority){if(overload>0)outer.SetNextState(new Overloaded{Duration=overload});else outer.SetNextStateToMain();}
            }
        }
        /// <summary>
        /// Lockout period after a spear shot. It plays the sounds of the native Offline and Reboot
        /// states and shows the remaining time on the charge display.
        /// </summary>
        public sealed class Overloaded:BaseState
        {
            internal float Duration;LoopSoundManager.SoundLoopPtr coolingLoop;string rebootSound;
            public override void OnSerialize(NetworkWriter writer){base.OnSerialize(writer);writer.Write(Duration);}public override void OnDeserialize(NetworkReader reader){base.OnDeserialize(reader);Duration=reader.ReadSingle();}
            public override void OnEnter()
            {
                base.OnEnter();ChargeDisplay(this,1,true,null);if(!NetworkClient.active)return;
                // The native states are instantiated only so their configured sound fields can be
                // read.
                if(EntityStateCatalog.InstantiateState(typeof(Offline)) is Offline offline)
                {
                    if(!string.IsNullOrEmpty(offline.enterSoundString))Util.PlaySound(offline.enterSoundString,gameObject);
                    if(offline.loopSoundDef)coolingLoop=LoopSoundManager.PlaySoundLoopLocal(gameObject,offline.loopSoundDef);
                }
                if(EntityStateCatalog.InstantiateState(typeof(Reboot)) is Reboot reboot)rebootSound=reboot.enterSoundString;
            }
            public override void FixedUpdate()
            {
                // The synced Control end time takes precedence, so the display and exit follow the
                // server's overload. Without Control it counts down Duration.
                base.FixedUpdate();var control=GetComponent<Control>();float remaining=control?control.Remaining:Mathf.Max(0,Duration-fixedAge);
                ChargeDisplay(this,remaining/Mathf.Max(.02f,Duration),true,null);if(isAuthority&&remaining<=0)outer.SetNextStateToMain();
            }
            public override void OnExit()
            {
                if(coolingLoop.isValid)LoopSoundManager.StopSoundLoopLocal(coolingLoop);
                if(NetworkClient.active&&Alive(characterBody)&&!string.IsNullOrEmpty(rebootSound))Util.PlaySound(rebootSound,gameObject);
                HideCharge(this);base.OnExit();
            }
            public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Server-side behaviour of a blizzard (Utility true) or a full-charge icy field (Utility
        /// false). Both apply Frost on a timer; only the blizzard slows and deals damage.
        /// </summary>
        private sealed class FrostArea:MonoBehaviour
        {
            internal CharacterBody Owner;internal CastContext Context;internal bool Utility,Crit;internal float Radius,End;
            /// <summary>
            /// Enemies that have already extended this field; each can add time once.
            /// </summary>
            readonly HashSet<HealthComponent> extended=[];
            float nextScan,nextFrost,nextDamage;
            /// <summary>
            /// Adds the extension once per victim whose core is inside. The synced Visual lifetime
            /// and the cast's expiry move with it, so clients keep drawing the field and late
            /// shatters still count.
            /// </summary>
            internal bool Extend(HealthComponent victim)
            {
                float amount=F(Utility?fieldExtension:iceExtension);
                if(amount<=0||Now>=End||!ContainsEnemy(Owner,victim.body,transform.position,Radius)||!extended.Add(victim))return false;
                End+=amount;GetComponent<Visual>().ExtendTo(End);if(Context!=null)Context.Expires=Mathf.Max(Context.Expires,End+F(frostDuration)+1);return true;
            }
            void FixedUpdate()
            {
                // The field is removed once its owner dies or its end time passes. OnDestroy takes
                // it out of the static list.
                if(!NetworkServer.active)return;if(!Alive(Owner)||Now>=End){NetworkServer.Destroy(gameObject);return;}
                // A scan runs every 0.1 s even without a tick, to refresh the short slow buff and
                // the shatter marks.
                float now=Now;bool frost=now>=nextFrost;bool damage=Utility&&F(fieldDamage)>0&&now>=nextDamage;if(now<nextScan&&!frost&&!damage)return;
                nextScan=now+.1f;
                // Frost and damage clocks advance independently through AdvanceTick.
                if(frost)nextFrost=AdvanceTick(nextFrost,T(Utility?fieldInterval:iceInterval),now);
                if(damage)nextDamage=AdvanceTick(nextDamage,T(fieldDamageInterval),now);
                foreach(var box in Around(Owner,transform.position,Radius))
                {
                    if(!box||!box.healthComponent||!Alive(box.healthComponent.body))continue;var body=box.healthComponent.body;
                    // The slow lasts 0.25 s and is renewed every 0.1 s, so it ends shortly after
                    // an enemy leaves. Icy fields mark enemies for their cast until the current
                    // End.
                    if(Utility)body.AddTimedBuff(slowBuff,.25f);if(Context!=null)Mark(box.healthComponent,Context,End);
                    int stacks=frost?Count(Utility?fieldFrost:iceFrost):0;
                    // On a damage tick, Frost rides along in Hit when a Frost tick is also due;
                    // otherwise only Frost stacks are applied.
                    if(damage)Hit(Owner,box,Owner.damage*F(fieldDamage)/100,F(fieldProc),stacks,0,null,Crit,false,DamageSource.Utility);else Frost(body,stacks);
                }
            }
            /// <summary>
            /// Keeps ticks on a fixed grid unless they fell behind. Example: deadline 10, interval
            /// 1, now 10.02 gives 11; if now is 11.5, 11 has already passed, so it gives 12.5. A
            /// zero deadline starts from now.
            /// </summary>
            static float AdvanceTick(float deadline,float interval,float now)
            {
                float next=deadline+interval;return deadline<=0||next<=now?now+interval:next;
            }
            void OnDestroy()=>fields.Remove(this);
        }
        /// <summary>
        /// Per-enemy record of the casts whose explosion or icy field touched it, with expiry
        /// times, plus whether it was frozen just before its latest damage.
        /// </summary>
        private sealed class ShatterMark:MonoBehaviour
        {
            internal readonly Dictionary<CastContext,float> Casts=[];internal bool WasFrozen;
            /// <summary>
            /// Expired casts and casts with a dead owner are dropped. The component removes itself
            /// when none remain.
            /// </summary>
            void FixedUpdate(){foreach(var cast in Casts.ToArray())if(Now>cast.Value||!Alive(cast.Key.Owner))Casts.Remove(cast.Key);if(Casts.Count==0)Destroy(this);}
        }
        /// <summary>
        /// Per-spear shatter state. Expires defaults to lifetime + icy field duration + Frost
        /// duration + 1; with the defaults that is 10 + 12 + 8 + 1 = 31 s.
        /// </summary>
        private sealed class CastContext(CharacterBody owner,bool crit)
        {
            internal readonly CharacterBody Owner=owner;internal readonly bool Crit=crit;internal float Expires=Now+T(spearLifetime)+F(iceDuration)+F(frostDuration)+1;
            internal readonly Queue<Vector3> Pending=[];internal readonly HashSet<HealthComponent> Shattered=[];bool processing;
            /// <summary>
            /// Each victim can shatter once per cast, because a repeated Add fails and nothing is
            /// queued.
            /// </summary>
            internal void Enqueue(HealthComponent victim,Vector3 point){if(Shattered.Add(victim))Pending.Enqueue(point);}
            /// <summary>
            /// Processes at most 16 shatters per call; the rest wait for the next
            /// Control.FixedUpdate. Shatter hits can kill more marked enemies, whose deaths enqueue
            /// further points. The processing flag stops a nested Drain.
            /// </summary>
            internal void Drain()
            {
                if(processing||!Alive(Owner))return;processing=true;
                try
                {
                    for(int i=0;i<16&&Pending.Count>0;i++)
                    {
                        var point=Pending.Dequeue();Burst(point,F(shatterRadius));
                        foreach(var box in Around(Owner,point,F(shatterRadius)))Hit(Owner,box,Owner.damage*F(shatterDamage)/100,F(shatterProc),Count(shatterFrost),0,this,Crit);
                    }
                }
                finally{processing=false;}
            }
        }
        /// <summary>
        /// Procedural field visuals: a terrain-following frost floor, drifting fog cards for
        /// blizzards, and animated ice shards.
        /// </summary>
        private sealed class FieldArt:IDisposable
        {
            /// <summary>
            /// A 20 × 20 cell grid over the field's bounding square needs 21 × 21 height samples.
            /// </summary>
            private const int Cells = 20, Stride = Cells + 1;
            struct Mote{internal float Distance,Angle,Phase,Drift,Size;}
            readonly float radius,cellSize;readonly bool blizzard;
            readonly Mesh floorMesh,fogMesh,iceMesh;readonly MeshRenderer floorRenderer;readonly MaterialPropertyBlock floorProperties=new();
            /// <summary>
            /// Heights are relative to the field centre, with NaN where no ground was found. Each
            /// cell has two triangle flags marking whether that triangle was kept as continuous
            /// ground.
            /// </summary>
            readonly float[] groundHeight=new float[Stride*Stride];readonly bool[] continuousGround=new bool[Cells*Cells*2];
            readonly Mote[] fog=[],ice;
            readonly Vector3[] fogVertices,iceVertices;readonly Color32[] fogColours,iceColours;
            internal FieldArt(Transform parent,float radius,bool blizzard)
            {
                // Example: radius 18 gives cells 1.8 m wide.
                this.radius=radius;this.blizzard=blizzard;cellSize=radius*2/Cells;Material fieldMaterial=GetFieldMistMaterial();
                floorRenderer=CreateLayer(parent,"Ground Frost",fieldMaterial,-2,out floorMesh);
                CreateLayer(parent,blizzard?"Windblown Ice":"Rising Ice Crystals",Graphic.defaultGraphicMaterial,0,out iceMesh);
                // Bounds are fixed to the field square plus 1 m a side and 24 m tall, because
                // vertex updates skip bound recalculation.
                BuildFloor(parent.position);var bounds=new Bounds(Vector3.zero,new Vector3(radius*2+2,24,radius*2+2));
                if(blizzard)
                {
                    // Fog count scales with radius and is clamped to 10–64. Radius 18 gives 45
                    // motes, each drawn as two crossed quads (8 vertices).
                    CreateLayer(parent,"Drifting Frost Mist",fieldMaterial,-1,out fogMesh);fog=MakeMotes(Mathf.Clamp(Mathf.RoundToInt(radius*2.5f),10,64),41);
                    fogVertices=new Vector3[fog.Length*8];fogColours=new Color32[fogVertices.Length];
                    var fogUv=new Vector2[fogVertices.Length];var fogIndices=new int[fog.Length*12];
                    // UVs and indices are static; Draw rewrites only positions and colours each
                    // frame.
                    for(int card=0;card<fog.Length*2;card++)
                    {
                        int v=card*4,i=card*6;
                        fogUv[v]=Vector2.zero;fogUv[v+1]=Vector2.right;fogUv[v+2]=Vector2.one;fogUv[v+3]=Vector2.up;
                        fogIndices[i]=v;fogIndices[i+1]=v+1;fogIndices[i+2]=v+2;fogIndices[i+3]=v;fogIndices[i+4]=v+2;fogIndices[i+5]=v+3;
                    }
                    fogMesh.vertices=fogVertices;fogMesh.uv=fogUv;fogMesh.SetIndices(fogIndices,MeshTopology.Triangles,0,false);fogMesh.bounds=bounds;
                }
                // Shard count scales with area, clamped to 30–245. Radius 18 gives 168, radius 20
                // gives 208.
                ice=MakeMotes(Mathf.Clamp(Mathf.RoundToInt(radius*radius*.52f),30,245),127);
                iceVertices=new Vector3[ice.Length*6];iceColours=new Color32[iceVertices.Length];
                var iceUv=new Vector2[iceVertices.Length];var iceIndices=new int[ice.Length*24];
                // Each shard has four equator vertices and two tips, joined into eight triangles
                // (24 indices) forming a double pyramid.
                for(int shard=0;shard<ice.Length;shard++)for(int face=0;face<4;face++)
                {
                    int v=shard*6;int i=shard*24+face*6;int lower=v+face,upper=v+(face+1)%4;
                    iceIndices[i]=lower;iceIndices[i+1]=upper;iceIndices[i+2]=v+4;iceIndices[i+3]=upper;iceIndices[i+4]=lower;iceIndices[i+5]=v+5;
                }
                iceMesh.vertices=iceVertices;iceMesh.uv=iceUv;iceMesh.SetIndices(iceIndices,MeshTopology.Triangles,0,false);iceMesh.bounds=bounds;
            }
            /// <summary>
            /// Creates a child object with a dynamic mesh and an unshadowed renderer. The sort
            /// value orders the floor, fog and ice layers.
            /// </summary>
            static MeshRenderer CreateLayer(Transform parent,string name,Material material,int sort,out Mesh mesh)
            {
                var obj=new GameObject(name);obj.transform.SetParent(parent,false);mesh=new Mesh{name=name};mesh.MarkDynamic();obj.AddComponent<MeshFilter>().sharedMesh=mesh;
                var render=obj.AddComponent<MeshRenderer>();render.sharedMaterial=material;render.sortingOrder=sort;render.shadowCastingMode=ShadowCastingMode.Off;render.receiveShadows=false;return render;
            }
            /// <summary>
            /// Samples the ground under each grid point, raycasting down 14 m from 7 m above the
            /// centre's height, and lifts the floor 0.19 m above the hits.
            /// </summary>
            void BuildFloor(Vector3 centre)
            {
                var vertices=new Vector3[groundHeight.Length];var colours=new Color32[vertices.Length];var uv=new Vector2[vertices.Length];var triangles=new List<int>(Cells*Cells*6);
                for(int z=0;z<=Cells;z++)for(int x=0;x<=Cells;x++)
                {
                    int index=z*Stride+x;Vector2 point=new(x*cellSize-radius,z*cellSize-radius);
                    // Points beyond radius plus one cell are not sampled. Their NaN height drops
                    // every triangle using them.
                    var ray=new Ray(centre+new Vector3(point.x,7,point.y),Vector3.down);RaycastHit hit=default;bool physicalGround=point.sqrMagnitude<=(radius+cellSize)*(radius+cellSize)&&Ground(ray,14,out hit);
                    groundHeight[index]=physicalGround?hit.point.y-centre.y:float.NaN;
                    vertices[index]=new Vector3(point.x,physicalGround?groundHeight[index]+.19f:0,point.y);
                    // Alpha fades to zero at the rim through EdgeFade and is zero where no ground
                    // was found.
                    var tint=blizzard?new Color(.43f,.78f,1):new Color(.54f,.69f,1);tint.a=physicalGround?(blizzard?.77f:.62f)*EdgeFade(point.magnitude):0;
                    colours[index]=tint;
                    uv[index]=new Vector2(x/(float)Cells,z/(float)Cells);
                }
                // Each cell is split into two triangles, and whether each was kept is recorded for
                // GroundAt.
                for(int z=0;z<Cells;z++)for(int x=0;x<Cells;x++)
                {
                    int bottomLeft=z*Stride+x;int cell=(z*Cells+x)*2;
                    continuousGround[cell]=AddFloorTriangle(triangles,bottomLeft,bottomLeft+Stride,bottomLeft+1);
                    continuousGround[cell+1]=AddFloorTriangle(triangles,bottomLeft+1,bottomLeft+Stride,bottomLeft+Stride+1);
                }
                floorMesh.vertices=vertices;floorMesh.colors32=colours;floorMesh.uv=uv;floorMesh.SetTriangles(triangles,0);
            }
            /// <summary>
            /// Keeps a triangle only if all three corners hit ground and their heights differ by no
            /// more than max(1.2, 1.5 cells). Example: 1.8 m cells allow 2.7 m, so steep drops
            /// leave gaps instead of stretched sheets.
            /// </summary>
            bool AddFloorTriangle(List<int> triangles,int a,int b,int c)
            {
                float hA=groundHeight[a],hB=groundHeight[b],hC=groundHeight[c];
                if(float.IsNaN(hA)||float.IsNaN(hB)||float.IsNaN(hC))return false;
                float low=Mathf.Min(hA,Mathf.Min(hB,hC)),high=Mathf.Max(hA,Mathf.Max(hB,hC));
                if(high-low>Mathf.Max(1.2f,cellSize*1.5f))return false;
                triangles.Add(a);triangles.Add(b);triangles.Add(c);return true;
            }
            /// <summary>
            /// Returns the floor height under a local point by barycentric interpolation within the
            /// cell's triangle, or NaN where that triangle was dropped; callers then hide the mote.
            /// </summary>
            float GroundAt(Vector2 position)
            {
                float fx=Mathf.Clamp((position.x+radius)/cellSize,0,Cells-.001f),fz=Mathf.Clamp((position.y+radius)/cellSize,0,Cells-.001f);
                int x=(int)fx,z=(int)fz,i=z*Stride+x,cell=(z*Cells+x)*2;float u=fx-x,v=fz-z;
                // u + v ≤ 1 selects the lower triangle (corners i, i+1 and i+Stride), matching the
                // first triangle built in BuildFloor.
                if(u+v<=1)return continuousGround[cell]?groundHeight[i]*(1-u-v)+groundHeight[i+1]*u+groundHeight[i+Stride]*v:float.NaN;
                return continuousGround[cell+1]?groundHeight[i+Stride+1]*(u+v-1)+groundHeight[i+1]*(1-v)+groundHeight[i+Stride]*(1-u):float.NaN;
            }
            /// <summary>
            /// A fixed seed makes the random phases, drift and sizes the same for a given radius on
            /// every client. Distance grows with the square root of the index, which spreads motes
            /// evenly by area.
            /// </summary>
            Mote[] MakeMotes(int count,int seed){var random=new System.Random(seed);var result=new Mote[count];
                for(int i=0;i<count;i++)result[i]=new Mote{Distance=radius*.96f*Mathf.Sqrt((i+.5f)/count),Angle=i*2.3999631f,Phase=(float)random.NextDouble(),Drift=Mathf.Lerp(.72f,1.26f,(float)random.NextDouble()),Size=Mathf.Lerp(.68f,1.35f,(float)random.NextDouble())};
                return result;
            }
            /// <summary>
            /// Opaque up to 86 % of the radius, then linear to zero at the rim. Example: radius 18
            /// and distance 16.74 give 0.5.
            /// </summary>
            float EdgeFade(float distance)=>Mathf.Clamp01((radius-distance)/(radius*.14f));
            /// <summary>
            /// Animates the floor texture scroll and fade, then rebuilds fog and shard vertices for
            /// the given age and fade.
            /// </summary>
            internal void Draw(float age,float fade)
            {
                floorProperties.SetVector("_MainTex_ST",blizzard?new Vector4(1.5f,2.2f,-age*.19f,-age*.08f):new Vector4(2.35f,2.35f,-age*.042f,age*.025f));floorProperties.SetColor("_Color",new Color(1,1,1,fade));floorRenderer.SetPropertyBlock(floorProperties);
                for(int i=0;i<fog.Length;i++)
                {
                    var mote=fog[i];float angle=mote.Angle+age*.35f*mote.Drift;
                    Vector2 local=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*mote.Distance;float ground=GroundAt(local);
                    // Width is capped by 1.3 times the distance to the rim, so cards near the edge
                    // do not poke far outside the field.
                    float pulse=.72f+.28f*Mathf.Sin(age*mote.Drift+mote.Angle);float width=Mathf.Min(radius*.24f*mote.Size,(radius-mote.Distance)*1.3f);
                    // Fog over missing ground is made fully transparent rather than removed, so
                    // the vertex layout stays fixed.
                    float height=Mathf.Min(radius*.15f,1.45f*mote.Size),opacity=float.IsNaN(ground)?0:fade*pulse*EdgeFade(mote.Distance)*.48f;
                    var colour=new Color(.67f,.89f,1,opacity);var centre=new Vector3(local.x,(float.IsNaN(ground)?0:ground)+height*.72f,local.y);
                    var tangent=new Vector3(-Mathf.Sin(angle),0,Mathf.Cos(angle));
                    SetFogCard(i*8,centre,tangent*width,height,colour);SetFogCard(i*8+4,centre,Vector3.Cross(Vector3.up,tangent)*width*.65f,height,colour);
                }
                for(int i=0;i<ice.Length;i++)
                {
                    // life cycles from 0 to 1 at a per-shard rate. Opacity follows sin(π·life), so
                    // each shard fades in and out.
                    var fragment=ice[i];float life=Mathf.Repeat(fragment.Phase+age*(blizzard?.65f:.31f)*fragment.Drift,1);
                    // Blizzard shards orbit one way at full distance. Icy-field shards orbit
                    // slowly the other way and drift outward from 83 % to 100 % of their distance.
                    float angle=fragment.Angle+age*(blizzard?.72f:-.23f)*fragment.Drift;float distance=fragment.Distance*(blizzard?1:.83f+life*.17f);
                    Vector2 local=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*distance;float ground=GroundAt(local);
                    float height=blizzard?.5f+(.7f+fragment.Size)*life:.45f+2.1f*life,y=(float.IsNaN(ground)?0:ground)+height;
                    float opacity=float.IsNaN(ground)?0:Mathf.Sin(Mathf.PI*life)*fade*EdgeFade(distance);
                    var tangent=new Vector3(-Mathf.Sin(angle),0,Mathf.Cos(angle));var side=Vector3.Cross(Vector3.up,tangent);
                    var axis=blizzard?(tangent+Vector3.up*.22f)*(.25f*fragment.Size):Vector3.up*(.28f*fragment.Size);
                    SetIceCrystal(i*6,new Vector3(local.x,y,local.y),tangent,side,axis,fragment.Size,opacity);
                }
                // The fog mesh exists only for blizzards. Bounds stay as set in the constructor.
                if(fogMesh){fogMesh.SetVertices(fogVertices,0,fogVertices.Length,MeshUpdateFlags.DontRecalculateBounds);fogMesh.colors32=fogColours;}
                iceMesh.SetVertices(iceVertices,0,iceVertices.Length,MeshUpdateFlags.DontRecalculateBounds);iceMesh.colors32=iceColours;
            }
            void SetFogCard(int i,Vector3 centre,Vector3 width,float height,Color32 colour)
            {
                var up=Vector3.up*height*.5f;fogVertices[i]=centre-width-up;fogVertices[i+1]=centre+width-up;fogVertices[i+2]=centre+width+up;fogVertices[i+3]=centre-width+up;
                for(int j=0;j<4;j++)fogColours[i+j]=colour;
            }
            void SetIceCrystal(int i,Vector3 centre,Vector3 tangent,Vector3 side,Vector3 axis,float size,float opacity)
            {
                var vertical=(blizzard?Vector3.up:tangent)*(.064f*size);side*=.084f*size;
                iceVertices[i]=centre+side;iceVertices[i+1]=centre+vertical;iceVertices[i+2]=centre-side;iceVertices[i+3]=centre-vertical;iceVertices[i+4]=centre+axis;iceVertices[i+5]=centre-axis;
                iceColours[i]=new Color(.48f,.8f,1,opacity);iceColours[i+1]=new Color(.91f,.97f,1,opacity);iceColours[i+2]=new Color(.64f,.88f,1,opacity);iceColours[i+3]=new Color(.33f,.64f,.96f,opacity);iceColours[i+4]=new Color(.96f,1,1,opacity*.85f);iceColours[i+5]=new Color(.52f,.82f,1,opacity*.42f);
            }
            /// <summary>
            /// Destroys only the meshes created here. Materials are shared and left alone.
            /// </summary>
            public void Dispose(){UnityEngine.Object.Destroy(floorMesh);UnityEngine.Object.Destroy(fogMesh);UnityEngine.Object.Destroy(iceMesh);}
        }
        /// <summary>
        /// The single networked object used for discs, spears, fields and bursts. Kind picks the
        /// client-side visuals, and Lifetime is the only value updated after spawn.
        /// </summary>
        private sealed class Visual:NetworkBehaviour
        {
            internal Kind Kind;internal CharacterBody Owner;internal float Radius,Lifetime,Born;GameObject art;float nextPulse;FieldArt fieldArt;readonly List<LineRenderer> edges=[];int pulseIndex;
            /// <summary>
            /// Called when a field is extended. The dirty bit sends the new lifetime to clients.
            /// </summary>
            internal void ExtendTo(float end){Lifetime=Mathf.Max(0,end-Born);SetDirtyBit(1);}
            /// <summary>
            /// The first send carries kind, owner, radius, lifetime and spawn time. Later sends
            /// carry the mask and, when dirty, only Lifetime; the read order in OnDeserialize must
            /// match.
            /// </summary>
            public override bool OnSerialize(NetworkWriter writer,bool initialState){if(!initialState){writer.WritePackedUInt32(syncVarDirtyBits);if(syncVarDirtyBits==0)return false;writer.Write(Lifetime);return true;}writer.Write((byte)Kind);writer.Write(Owner?Owner.gameObject:null);writer.Write(Radius);writer.Write(Lifetime);writer.Write(Born);return true;}
            public override void OnDeserialize(NetworkReader reader,bool initialState){if(!initialState){if(reader.ReadPackedUInt32()!=0)Lifetime=reader.ReadSingle();return;}Kind=(Kind)reader.ReadByte();var owner=reader.ReadGameObject();Owner=owner?owner.GetComponent<CharacterBody>():null;Radius=reader.ReadSingle();Lifetime=reader.ReadSingle();Born=reader.ReadSingle();}
            /// <summary>
            /// Builds the client-side visuals for this object's kind once it has been spawned on
            /// the client.
            /// </summary>
            public override void OnStartClient()
            {
                base.OnStartClient();LoadAssets();
                if(Kind==Kind.Disc)
                {
                    if(!GetComponent<AkGameObj>())gameObject.AddComponent<AkGameObj>();
                    art=Art(discArt,transform,true,false);if(art)art.transform.localScale=Vector3.one*.7f;
                    if(!string.IsNullOrEmpty(discSound))Util.PlaySound(discSound,gameObject);StartNativeSounds(discArt,gameObject);
                }
                else if(Kind==Kind.Spear)
                {
                    art=Art(spearArt,transform,false,true);if(art)art.transform.localScale=Vector3.one*Radius;
                    // The spear's sound plays on the owner when there is one. If none of the
                    // native projectile's sounds start, the ice burst sound is played instead.
                    var emitter=Owner?Owner.gameObject:gameObject;if(!emitter.GetComponent<AkGameObj>())emitter.AddComponent<AkGameObj>();if(!StartNativeSounds(nativeSpear,emitter))Util.PlaySound(IceBurstSound,emitter);
                    if(spearMuzzle)EffectManager.SpawnEffect(spearMuzzle,new EffectData{origin=transform.position,rotation=transform.rotation},false);
                }
                else if(Kind==Kind.IceImpact){if(Now-Born<.6f)PlayIceBurst(transform.position,Radius,true,false);}
                else
                {
                    clientFields.Add(this);FieldOutline(transform,Radius,edges);
                    // The field art is drawn once immediately with fade 0, so no unanimated mesh
                    // shows before the first LateUpdate.
                    if(Radius>0){fieldArt=new FieldArt(transform,Radius,Kind==Kind.UtilityField);fieldArt.Draw(Mathf.Max(0,Now-Born),0);}
                    nextPulse=Now+1.5f;
                }
            }
            void FieldPulse()
            {
                // The low-discrepancy offsets produce deterministic scattered strikes without allocating per burst.
                float angle=Born+(++pulseIndex)*2.3999631f,distance=Radius*(.22f+.52f*Mathf.Repeat(pulseIndex*.6180340f,1));
                var point=transform.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*distance;
                // The strike snaps to ground within 5 m below a point 2.5 m above, and falls back
                // to the field centre over a gap.
                if(Ground(new Ray(point+Vector3.up*2.5f,Vector3.down),5,out var hit))point=hit.point;else point=transform.position;
                PlayIceBurst(point,5,true,false);
            }
            void LateUpdate()
            {
                if(Kind==Kind.Disc){if(art)art.transform.Rotate(Vector3.up,Time.deltaTime*600f,Space.Self);return;}
                if(Kind!=Kind.UtilityField&&Kind!=Kind.IcyField)return;
                // Fades in over 0.25 s and out over the last 0.5 s. Example: lifetime 8 at age
                // 7.75 gives fade 0.5.
                float age=Mathf.Max(0,Now-Born),fade=Mathf.Clamp01(age/.25f)*Mathf.Clamp01((Lifetime-age)/.5f);
                fieldArt?.Draw(age,fade);var col=Kind==Kind.UtilityField?new Color(.24f,.76f,1,.9f):new Color(.72f,.93f,1f,.9f);col.a*=fade*(.31f+.09f*Mathf.Sin(age*2));
                foreach(var line in edges)line.startColor=line.endColor=col;
                // Icy fields pulse every 2 s on clients, starting 1.5 s after the client set it
                // up.
                if(Kind==Kind.IcyField&&NetworkClient.active&&Now<Born+Lifetime&&Now>=nextPulse){nextPulse=Now+2;FieldPulse();}
            }
            /// <summary>
            /// Leaves the client field list, so InField and the health bar stop counting it, and
            /// frees the mesh and sounds.
            /// </summary>
            void OnDestroy(){if(Kind==Kind.UtilityField||Kind==Kind.IcyField)clientFields.Remove(this);fieldArt?.Dispose();if(NetworkClient.active&&GetComponent<AkGameObj>())AkSoundEngine.StopAll(gameObject);}
        }
        /// <summary>
        /// Serialized as a byte in Visual, so values must not change order.
        /// </summary>
        private enum Kind:byte{Disc,Spear,UtilityField,IcyField,IceImpact}
        private static readonly Color Ice=new(.38f,.85f,1,.9f);
        /// <summary>
        /// fields lists live FrostAreas on the server and clientFields lists field Visuals on
        /// clients. InField uses whichever applies. Cascade is a private CharacterBody method
        /// called after adding Frost.
        /// </summary>
        private static readonly List<FrostArea> fields=[];private static readonly List<Visual> clientFields=[];private static readonly MethodInfo Cascade=AccessTools.Method(typeof(CharacterBody),"HandleCascadingBuffs");
        /// <summary>
        /// Private native fields reached by reflection: the tracker's indicator, FireLaserDisc's
        /// chosen target and fired flag, and a machine's pending state.
        /// </summary>
        private static readonly FieldInfo TrackerIndicator=AccessTools.Field(typeof(TargetTracker),"indicator"), NativeInitialTarget=AccessTools.Field(typeof(FireLaserDisc),"initialOrbTarget"), NativeHasFired=AccessTools.Field(typeof(FireLaserDisc),"hasFired"), PendingState = AccessTools.Field(typeof(EntityStateMachine), "nextState");
        /// <summary>
        /// Set only while a FireLaserDisc belonging to this skill runs Fire. It is per thread so
        /// NativeOrb can tell those orbs apart from others.
        /// </summary>
        [ThreadStatic]private static bool launchingNative;
        /// <summary>
        /// Applies the native disc targeting settings to a tracker. It does nothing when the native
        /// disc is disabled, leaving the tracker as it was.
        /// </summary>
        private static void ConfigureTracker(TargetTracker tracker)
        {
            if(!tracker||!nativeOn.Value)return;
            tracker.maxTrackingDistance=F(nativeTargetRange);tracker.maxTrackingAngle=F(nativeTargetAngle);tracker.trackerUpdateFrequency=T(nativeTargetFrequency);tracker.useLoS=Get(nativeLoS);
        }
        private static GameObject visualPrefab,discArt,nativeCharge,discImpact,spearArt,spearCharge,spearImpact,spearMuzzle, nativeSpear;
        /// <summary>
        /// The 0.3 value is the native freeze execution fraction. The transpiler looks for this
        /// literal in the game code.
        /// </summary>
        private static string discSound,chargeSound;private const string IceBurstSound="Play_item_proc_iceRingSpear";private const float NativeFreezeThreshold=.3f;
        private static Material frozenMaterial,fieldMistMaterial;private static float nativeChargeTime;private static SkillDef primary,secondary,utility,special;private static Sprite offlineIcon;
        private static AsyncOperationHandle<GameObject> spearGhostHandle;private static BuffDef armourBuff,slowBuff;private static bool assetsReady;
        /// <summary>
        /// Transpiler for TakeDamageProcess. It finds the load of FrozenState's execute effect and
        /// replaces the two 0.3 literals within the seven instructions before it with ldarg.0 plus
        /// a call to FrozenThreshold, so the fraction is chosen per victim.
        /// </summary>
        private static IEnumerable<CodeInstruction> FreezeExecuteThreshold(IEnumerable<CodeInstruction> instructions)
        {
            var code=instructions.ToList();
            var frozenEffect=AccessTools.Field(typeof(EntityStates.FrozenState),"executeEffectPrefab");
            int effect=code.FindIndex(i=>i.opcode==OpCodes.Ldsfld&&Equals(i.operand,frozenEffect));
            List<int> thresholds=[];
            for(int i=Math.Max(0,effect-7);i<effect;i++)if(code[i].opcode==OpCodes.Ldc_R4&&Equals(code[i].operand,NativeFreezeThreshold))thresholds.Add(i);
            // If the effect load is missing or the count is not exactly two, the method is left
            // unchanged and a warning is logged.
            if(thresholds.Count!=2){RaldaLio.Log.Warning("Remote Frost Drone: the native Freeze execution threshold could not be patched.");return code;}
            var method=AccessTools.Method(typeof(RemoteFreezeDrone),nameof(FrozenThreshold));
            // Indices are rewritten from last to first, so inserting a call after one literal does
            // not shift the index of the earlier one.
            for(int i=thresholds.Count-1;i>=0;i--){int index=thresholds[i];code[index].opcode=OpCodes.Ldarg_0;code[index].operand=null;code.Insert(index+1,new CodeInstruction(OpCodes.Call,method));}
            return code;
        }
        /// <summary>
        /// The setting as a fraction clamped to [0.3, 1]. Example: 50 gives 0.5, and 10 gives 0.3
        /// (native).
        /// </summary>
        private static float IceThreshold=>Mathf.Clamp(F(iceExecuteThreshold)/100,NativeFreezeThreshold,1);
        private static float FrozenThreshold(HealthComponent health)
        {
            // The raised threshold applies only to non-boss bodies inside an icy field (not a
            // blizzard) and only when it exceeds native; otherwise it returns 0.3.
            var body=health.body;return body&&!body.isBoss&&IceThreshold>NativeFreezeThreshold&&InField(body,false)?IceThreshold:NativeFreezeThreshold;
        }
        /// <summary>
        /// Scales the cull mark on the health bar by the victim's threshold relative to native.
        /// Example: a cull of 0.3 with threshold 0.5 shows 0.5.
        /// </summary>
        private static void FreezeCullBar(HealthComponent __instance,ref HealthComponent.HealthBarValues __result)
        {
            if(__result.cullFraction>0)__result.cullFraction=Mathf.Clamp01(__result.cullFraction*FrozenThreshold(__instance)/NativeFreezeThreshold);
        }
        /// <summary>
        /// While the option is on and the victim is inside a blizzard, duration is pushed just past
        /// the current age so FrozenState does not end this tick. The overlay is kept alive too.
        /// The original duration is stored in __state.
        /// </summary>
        private static void HoldFreeze(EntityStates.FrozenState __instance,ref float ___duration,TemporaryOverlayInstance ___temporaryOverlay,out float __state)
        {
            __state=___duration;
            if(!Get(fieldHoldFreeze)||!InField(__instance.characterBody,true))return;
            ___duration=Mathf.Max(___duration,__instance.fixedAge+.05f);if(___temporaryOverlay!=null)___temporaryOverlay.duration=Mathf.Max(___temporaryOverlay.duration,__instance.age+.25f);
        }
        /// <summary>
        /// Restores the stored duration after FixedUpdate, so leaving the blizzard lets the freeze
        /// end on its native schedule.
        /// </summary>
        private static void RestoreFreezeDuration(ref float ___duration,float __state){___duration=__state;}
        /// <summary>
        /// Reads native disc, charge and spear assets and sounds once. assetsReady is set only when
        /// the key visuals were all found, so a partial load is retried on the next call.
        /// </summary>
        private static void LoadAssets()
        {
            // Forces the preload catalog to load FireLaserDisc's content, passing 0 of the
            // method's second parameter type, before its prefab fields are read.
            if(assetsReady)return;AccessTools.Method(typeof(EntityStatePreloadCatalog),"LoadEntityStateContent").Invoke(null,[EntityStateCatalog.GetStateIndex(typeof(FireLaserDisc)),Enum.ToObject(AccessTools.Method(typeof(EntityStatePreloadCatalog),"LoadEntityStateContent").GetParameters()[1].ParameterType,0)]);
            discArt=NativeGameObject(new FireLaserDisc(),"orbEffectPrefab");nativeCharge=NativeGameObject(new FireLaserDisc(),"chargePrefab");discSound=FireLaserDisc.attackSoundString;
            if(discArt&&discArt.GetComponent<OrbEffect>())discImpact=discArt.GetComponent<OrbEffect>().endEffect;
            var charge=new ChargeIcebomb();spearCharge=charge.chargeEffectPrefab;chargeSound=charge.chargeSoundString;nativeChargeTime=Mathf.Max(.02f,charge.baseDuration);frozenMaterial=LegacyResourcesAPI.Load<Material>("Materials/matIsFrozen");
            var icebomb=new ThrowIcebomb();nativeSpear=icebomb.projectilePrefab;spearMuzzle=icebomb.muzzleflashEffectPrefab;
            if(nativeSpear)
            {
                var controller=nativeSpear.GetComponent<ProjectileController>();
                // The projectile's addressable ghost is loaded synchronously when its reference is
                // valid; otherwise the direct ghost prefab field is used.
                if (AccessTools.Field(typeof(ProjectileController),"ghostPrefabAddress").GetValue(controller) is AssetReference reference&&reference.RuntimeKeyIsValid())
                {
                    spearGhostHandle=Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
                    spearArt=spearGhostHandle.WaitForCompletion();
                }
                else spearArt=AccessTools.Field(typeof(ProjectileController),"ghostPrefab").GetValue(controller) as GameObject;
                var overlap=nativeSpear.GetComponent<ProjectileOverlapAttack>();if(overlap)spearImpact=overlap.impactEffect;
            }
            if(armourBuff&&RoR2Content.Buffs.ArmorBoost)armourBuff.iconSprite=RoR2Content.Buffs.ArmorBoost.iconSprite;
            if(slowBuff&&RoR2Content.Buffs.Slow50)slowBuff.iconSprite=RoR2Content.Buffs.Slow50.iconSprite;
            assetsReady=discArt&&spearArt&&spearCharge&&spearImpact;
            if(!assetsReady)RaldaLio.Log.Warning("Remote Frost Drone: a native disc or Nano-Spear visual is unavailable.");
        }
        /// <summary>
        /// True only for a FireLaserDisc running on the secondary's own state machine of a body
        /// with Control that has this secondary equipped, so native drone use elsewhere is not
        /// retuned.
        /// </summary>
        private static bool NativeState(FireLaserDisc state){var body=state.outer?state.outer.GetComponent<CharacterBody>():null;return body&&body.GetComponent<Control>()&&body.skillLocator.secondary&&body.skillLocator.secondary.skillDef==secondary&&body.skillLocator.secondary.stateMachine==state.outer;}
        private static void NativeCastDuration(FireLaserDisc __instance)
        {
            // Example: a 1 s cast at attack speed 1.5 lasts about 0.667 s. The charge effect's
            // scale curve is set to the same time.
            if(!NativeState(__instance))return;var body=__instance.outer.GetComponent<CharacterBody>();float duration=T(nativeDuration)/Mathf.Max(.01f,body.attackSpeed);
            AccessTools.Field(typeof(FireLaserDisc),"duration").SetValue(__instance,duration);if(AccessTools.Field(typeof(FireLaserDisc),"chargeEffect").GetValue(__instance) is GameObject effect&&effect.GetComponent<RoR2.ObjectScaleCurve>())effect.GetComponent<RoR2.ObjectScaleCurve>().timeMax=duration;
        }
        /// <summary>
        /// Saves the previous flag in __state and sets it for this Fire. EndNativeScope restores it
        /// even if Fire throws, and returns the exception so it still propagates.
        /// </summary>
        private static void NativeScope(FireLaserDisc __instance,out bool __state){__state=launchingNative;launchingNative=NativeState(__instance);}
        private static Exception EndNativeScope(bool __state,Exception __exception){launchingNative=__state;return __exception;}
        private static void NativeOrb(LaserDiscOrb __instance)
        {
            // Retunes orbs started during a flagged Fire. The drone upgrade count scales bounces,
            // speed and proc. Example: tier 2 gives 6 + 2·6 = 18 bounces, 75 + 2·37.5 = 150 m/s
            // and proc 1 + 2·0.5 = 2.
            if(!launchingNative||!__instance.attacker)return;var body=__instance.attacker.GetComponent<CharacterBody>();if(!body)return;int drone=body.inventory?body.inventory.GetItemCountEffective(RoR2.DLC3Content.Items.DroneUpgradeHidden):0;
            __instance.damageValue=body.damage*F(nativeDamage)/100;__instance.bouncesRemaining=Count(nativeBounces)+drone*Count(nativeTierBounces);__instance.speed=Mathf.Max(.01f,F(nativeSpeed)+drone*F(nativeTierSpeed));
            __instance.range=F(nativeRange);__instance.procCoefficient=F(nativeProc)+drone*F(nativeTierProc);__instance.damageCoefficientPerBounce=F(nativeBounceDamage)/100;__instance.damageType.damageSource=DamageSource.Secondary;
        }
        /// <summary>
        /// Prefix for CanExecute and IsReady: during lockout it forces false and skips the
        /// original. Otherwise it lets the original run.
        /// </summary>
        private static bool CheckSkill(GenericSkill __instance,ref bool __result){var control=__instance.GetComponent<Control>();if(!control||!control.Locked(__instance))return true;__result=false;return false;}
        private static void LockedIcon(GenericSkill __instance,ref Sprite __result)
        {
            // The offline icon is shown only during overload, not while charging. It is taken from
            // the first railgun skill that has one and cached.
            var control=__instance.GetComponent<Control>();if(!control||!control.Locked(__instance,false))return;
            if(!offlineIcon)offlineIcon=SkillCatalog.allSkillDefs.OfType<RailgunSkillDef>().Select(d=>d.offlineIcon).FirstOrDefault(s=>s);if(offlineIcon)__result=offlineIcon;
        }
        private static void Stats(CharacterBody __instance)
        {
            var control=__instance.GetComponent<Control>();
            // Armour is added through the property setter after the game's own calculation, so the
            // bonus comes on top and is recomputed on each stats update.
            if(control&&control.BonusArmour>0)AccessTools.Property(typeof(CharacterBody),"armor").SetValue(__instance,__instance.armor+control.BonusArmour);
            float slow=slowBuff&&__instance.HasBuff(slowBuff)?Mathf.Clamp(F(fieldSlow),0,99):0;
            // Example: a 50 % slow halves the final move speed. The clamp keeps at least 1 %
            // speed.
            if(slow>0)AccessTools.Property(typeof(CharacterBody),"moveSpeed").SetValue(__instance,__instance.moveSpeed*(1-slow/100));
        }
        private static HurtBox[] Around(CharacterBody owner,Vector3 point,float radius)
        {
            // Returns nothing for a dead owner or a radius of zero or less, so callers skip work
            // without further checks.
            if(!Alive(owner) || radius<=0)return [];
            // Enemy-team hurtboxes sorted by distance, with one hurtbox per entity, so each body
            // is hit once per search.
            return new SphereSearch{origin=point,radius=radius,mask=LayerIndex.entityPrecise.mask}.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex))
                .OrderCandidatesByDistance().FilterCandidatesByDistinctHurtBoxEntities().GetHurtBoxes();
        }
        private static void Frost(CharacterBody target,int count)
        {
            // Applies count timed Frost stacks, each lasting the configured duration. A Frost
            // duration of zero turns off Frost from these skills.
            if(!NetworkServer.active||!Alive(target)||count<=0||F(frostDuration)<=0)return;
            // After the cascade call, CommitFreeze enters a FrozenState if one is now pending,
            // instead of waiting for the machine's next update.
            for(int i=0;i<count;i++)target.AddTimedBuff(DLC2Content.Buffs.Frost,F(frostDuration));Cascade.Invoke(target,null);CommitFreeze(target);
        }
        private static void CommitFreeze(CharacterBody body)
        {
            // The state is entered only on the side with authority over the machine, and only when
            // the pending state is a FrozenState.
            var hurt=body?body.GetComponent<SetStateOnHurt>():null;var machine=hurt?hurt.targetStateMachine:null;
            if(machine&&Util.HasEffectiveAuthority(machine.gameObject)&&PendingState.GetValue(machine) is FrozenState frozen)machine.SetState(frozen);
        }
        private static bool CanFreeze(CharacterBody body)
        {
            // Checked in Hit before Frost is added, so the Freeze decision uses the target's state
            // before this hit.
            var hurt=body?body.GetComponent<SetStateOnHurt>():null;return hurt&&hurt.canBeFrozen&&!body.HasBuff(DLC2Content.Buffs.FreezeImmune);
        }
        /// <summary>
        /// Containment uses the enemy's core position, not its hurtboxes, and compares squared
        /// distances to avoid a square root.
        /// </summary>
        private static bool ContainsEnemy(CharacterBody owner,CharacterBody enemy,Vector3 center,float radius)=>Alive(owner)&&owner.teamComponent&&enemy&&enemy.teamComponent&&(enemy.corePosition-center).sqrMagnitude<=radius*radius&&TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex).HasTeam(enemy.teamComponent.teamIndex);
        /// <summary>
        /// The server checks live FrostAreas and clients check field Visuals, so the health bar
        /// patch and FrozenState patch work on both sides.
        /// </summary>
        private static bool InField(CharacterBody enemy,bool utilityField)
        {
            if(NetworkServer.active){foreach(var field in fields)if(field&&field.Utility==utilityField&&Now<field.End&&ContainsEnemy(field.Owner,enemy,field.transform.position,field.Radius))return true;}
            else
            {
                var kind=utilityField?Kind.UtilityField:Kind.IcyField;
                foreach(var field in clientFields)if(field&&field.Kind==kind&&Now<field.Born+field.Lifetime&&ContainsEnemy(field.Owner,enemy,field.transform.position,field.Radius))return true;
            }
            return false;
        }
        /// <summary>
        /// World-layer raycast ignoring triggers, used for placement, hover points and terrain
        /// sampling.
        /// </summary>
        private static bool Ground(Ray ray,float distance,out RaycastHit hit)=>Physics.Raycast(ray,out hit,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
        /// <summary>
        /// Projects a point onto the ground 2 m above and up to 100 m below. It returns the point
        /// unchanged when nothing is hit.
        /// </summary>
        private static Vector3 Terrain(Vector3 point){return Ground(new Ray(point+Vector3.up*2,Vector3.down),100,out var hit)?hit.point:point;}
        /// <summary>
        /// Builds the single networked prefab from an inactive template holding NetworkIdentity, a
        /// transform sync at 0.05 s and Visual. It is registered with the content pack so clients
        /// can spawn it.
        /// </summary>
        internal static void RegisterPrefabs(RoR2.ContentManagement.ContentPack content)
        {
            if(!primary)return;var template=new GameObject("MELREVEX Frost Drone Visual Template");template.SetActive(false);template.AddComponent<NetworkIdentity>();
            var sync=template.AddComponent<NetworkTransform>();sync.transformSyncMode=NetworkTransform.TransformSyncMode.SyncTransform;sync.sendInterval=.05f;template.AddComponent<Visual>();
            visualPrefab=PrefabAPI.InstantiateClone(template,"MELREVEXRemoteFrostVisual",true);visualPrefab.SetActive(true);UnityEngine.Object.Destroy(template);content.networkedObjectPrefabs.Add(new[]{visualPrefab});
        }
        private static Visual Spawn(Kind kind,CharacterBody owner,Vector3 point,float radius=0,float lifetime=0,Quaternion? rotation=null)
        {
            // Fields are set before NetworkServer.Spawn so the first serialization sends them to
            // clients.
            var obj=UnityEngine.Object.Instantiate(visualPrefab,point,rotation??Quaternion.identity);var visual=obj.GetComponent<Visual>();visual.Kind=kind;visual.Owner=owner;visual.Radius=radius;visual.Lifetime=lifetime;visual.Born=Now;NetworkServer.Spawn(obj);return visual;
        }
        /// <summary>
        /// An ice impact visual with a 2.8 s lifetime that is destroyed after the same time.
        /// </summary>
        private static void Burst(Vector3 point,float radius)=>UnityEngine.Object.Destroy(Spawn(Kind.IceImpact,null,point,radius,2.8f).gameObject,2.8f);
        private static bool StartNativeSounds(GameObject prefab,GameObject emitter)
        {
            if(!prefab)return false;bool started=false;
            // Posts the prefab's sound events registered for either of the two trigger IDs, by
            // name when the event has one and through its own data otherwise. It reports whether
            // any post returned a playing ID.
            foreach(var sound in prefab.GetComponentsInChildren<AkEvent>(true))if(sound.data!=null&&(sound.triggerList.Contains(1281810935)||sound.triggerList.Contains(-320808462)))
            {
                string name=sound.data.WwiseObjectReference?sound.data.WwiseObjectReference.ObjectName:null;uint id=string.IsNullOrEmpty(name)?sound.data.Post(emitter):Util.PlaySound(name,emitter);started|=id!=0;
            }
            return started;
        }
        private static void PlayIceBurst(Vector3 point,float radius,bool audible,bool cameraShake)
        {
            // Creates a local, non-networked copy of the spear impact effect under a scaled root.
            // It plays the effect's own sound once itself and removes everything after 2.8 s.
            if(!spearImpact)return;
            var root=new GameObject("Frost Drone Ice Burst");root.SetActive(false);root.transform.position=point;
            // Root scale is radius / 4, clamped to 0.65–6. Example: radius 8 gives 2, radius 25
            // gives 6, radius 2.5 gives 0.65.
            root.transform.localScale=Vector3.one*Mathf.Clamp(radius/4,.65f,6);
            var instance=UnityEngine.Object.Instantiate(spearImpact,root.transform,false);
            var effect=instance.GetComponent<EffectComponent>();string sound=effect&&!string.IsNullOrEmpty(effect.soundName)?effect.soundName:IceBurstSound;
            if(effect)
            {
                effect.effectData=new EffectData{origin=point,scale=1};
                effect.soundName=null;
            }
            foreach(var soundEvent in instance.GetComponentsInChildren<AkEvent>(true))soundEvent.enabled=false;
            if(!cameraShake)foreach(var shake in instance.GetComponentsInChildren<RoR2.ShakeEmitter>(true))shake.enabled=false;
            // Hierarchy scaling makes the particles follow the root's scale.
            foreach(var particle in instance.GetComponentsInChildren<ParticleSystem>(true)){var main=particle.main;main.scalingMode=ParticleSystemScalingMode.Hierarchy;}
            if(audible)root.AddComponent<AkGameObj>();
            root.SetActive(true);
            if(audible)Util.PlaySound(sound,root);
            UnityEngine.Object.Destroy(root,2.8f);
        }
        /// <summary>
        /// Copies a native prefab as inert art under the parent: colliders and physics off, and
        /// behaviours disabled except where keepVisualMotion allows them.
        /// </summary>
        private static GameObject Art(GameObject prefab,Transform parent,bool continuous=false,bool keepVisualMotion=false)
        {
            if(!prefab)return null;
            var root=new GameObject("Native Frost Art");root.SetActive(false);root.transform.SetParent(parent,false);
            var instance=UnityEngine.Object.Instantiate(prefab,parent.position,parent.rotation,root.transform);
            foreach(var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
                if(!(keepVisualMotion&&behaviour is not ProjectileGhostController&&behaviour is not DestroyOnTimer)||behaviour is AkEvent)behaviour.enabled=false;
            if(keepVisualMotion&&instance.TryGetComponent<EffectComponent>(out var effect))effect.effectData=new EffectData{origin=parent.position,scale=1};
            foreach(var collider in instance.GetComponentsInChildren<Collider>(true))collider.enabled=false;
            foreach(var body in instance.GetComponentsInChildren<Rigidbody>(true)){body.isKinematic=true;body.detectCollisions=false;}
            // continuous clears and sets each particle system to loop, so one-shot disc effects
            // keep playing on a hovering disc.
            if(continuous)foreach(var particle in instance.GetComponentsInChildren<ParticleSystem>(true)){particle.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=particle.main;main.loop=true;}
            root.SetActive(true);foreach(var particle in instance.GetComponentsInChildren<ParticleSystem>(true))particle.Play();return root;
        }
        private static LineRenderer Line(Transform parent,string name,float width,int count,bool loop)
        {
            var line=new GameObject(name).AddComponent<LineRenderer>();line.transform.SetParent(parent,false);line.positionCount=count;
            line.useWorldSpace=true;line.loop=loop;line.widthMultiplier=width;
            line.sharedMaterial=Graphic.defaultGraphicMaterial;line.startColor=line.endColor=Ice;line.shadowCastingMode=ShadowCastingMode.Off;line.receiveShadows=false;return line;
        }
        /// <summary>
        /// Places the line's points on a circle, each snapped to the ground found from 12 m above
        /// within 30 m, and lifted 0.08 m.
        /// </summary>
        private static void Ring(LineRenderer line,Vector3 point,float radius,bool terrain=true)
        {
            for(int i=0;i<line.positionCount;i++)
            {
                float angle=i*Mathf.PI*2/line.positionCount;Vector3 p=point+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;
                if(terrain&&Ground(new Ray(p+Vector3.up*12,Vector3.down),30,out var hit))p=hit.point;
                line.SetPosition(i,p+Vector3.up*.08f);
            }
        }
        /// <summary>
        /// Builds the field rim from 64 ground-snapped points. Where points have no ground or
        /// heights jump by 1.25 m or more, the rim is split into open segments.
        /// </summary>
        private static void FieldOutline(Transform parent,float radius,List<LineRenderer> edges)
        {
            const int count=64;var points=new Vector3[count];var supported=new bool[count];
            for(int i=0;i<count;i++)
            {
                float angle=i*Mathf.PI*2/count;var rim=parent.position+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*radius;
                supported[i]=Ground(new Ray(rim+Vector3.up*2.5f,Vector3.down),5,out var hit);points[i]=(supported[i]?hit.point:rim)+Vector3.up*.06f;
            }
            // Starts from the first unsupported point, or else the first disconnected pair. With
            // neither, one closed loop is drawn.
            int breakpoint=Array.FindIndex(supported,value=>!value);if(breakpoint<0)for(int i=0;i<count;i++)if(!Connected(i,(i+1)%count)){breakpoint=i;break;}
            if(breakpoint<0){var loop=Line(parent,"Frost Field Boundary",.065f,count,true);loop.SetPositions(points);edges.Add(loop);return;}
            bool Connected(int i,int  j)=>supported[i]&&supported[j]&&Mathf.Abs(points[i].y-points[j].y)<1.25f;
            var segment=new List<Vector3>();
            // Walks once around from the point after the break, collecting connected supported
            // points and emitting a line for each run of two or more.
            for(int step=1;step<=count;step++)
            {
                int index=(breakpoint+step)%count;
                if(supported[index])segment.Add(points[index]);
                bool joined=step<count&&Connected(index,(index+1)%count);
                if(!joined)
                {
                    if(segment.Count>=2)
                    {
                        var edge=Line(parent,"Frost Field Boundary",.065f,segment.Count,false);edge.SetPositions(segment.ToArray());edges.Add(edge);
                    }
                    segment.Clear();
                }
            }
        }
        /// <summary>
        /// Generates a 96 × 96 mist texture once and caches the material on first use.
        /// </summary>
        private static Material GetFieldMistMaterial()
        {
            if(fieldMistMaterial)return fieldMistMaterial;
            const int resolution=96;var texture=new Texture2D(resolution,resolution,TextureFormat.RGBA32,false){name="Frost Drone Mist"};
            texture.wrapMode=TextureWrapMode.Repeat;texture.filterMode=FilterMode.Bilinear;var pixels=new Color[resolution*resolution];
            for(int z=0;z<resolution;z++)for(int x=0;x<resolution;x++)
            {
                // Alpha is a smoothed radial falloff times a thresholded mix of two Perlin noise
                // scales, so edges are soft and the interior is patchy.
                float u=x/(float)(resolution-1),v=z/(float)(resolution-1),radial=Mathf.Clamp01(1-(new Vector2(u*2-1,v*2-1).sqrMagnitude));
                float broad=Mathf.PerlinNoise(u*2.5f+3,v*4.5f+7),fine=Mathf.PerlinNoise(u*5+10,v*13+2),alpha=Mathf.SmoothStep(0,1,radial)*Mathf.Clamp01(broad*.85f+fine*.5f-.18f);
                pixels[z*resolution+x]=new Color(1,1,1,alpha);
            }
            texture.SetPixels(pixels);texture.Apply(false,true);
            fieldMistMaterial=new Material(Graphic.defaultGraphicMaterial){mainTexture=texture};
            return fieldMistMaterial;
        }
        /// <summary>
        /// Makes an ice-tinted copy of a sprite. The texture is first blitted into a temporary
        /// render texture so its pixels can be read even if it is not marked readable.
        /// </summary>
        private static Sprite IceIcon(Sprite source)
        {
            if(!source)return null;var previous=RenderTexture.active;var blitRt=RenderTexture.GetTemporary(source.texture.width,source.texture.height,0,RenderTextureFormat.ARGB32);
            try
            {
                // Only the sprite's own rectangle is read, so sprites packed in an atlas come out
                // as a single image.
                Graphics.Blit(source.texture,blitRt);RenderTexture.active=blitRt;var ground=source.textureRect;
                var texture=new Texture2D((int)ground.width,(int)ground.height,TextureFormat.RGBA32,false);texture.ReadPixels(ground,0,0);
                var pixels=texture.GetPixels();for(int i=0;i<pixels.Length;i++)
                {
                    // Grayscale maps from dark blue to Ice, and values above 0.7 blend toward
                    // white over 0.3. Example: grayscale 0.85 is halfway to white.
                    var colour=Color.Lerp(new Color(.015f,.04f,.12f),Ice,Mathf.Clamp01(pixels[i].grayscale*1.4f));
                    colour=Color.Lerp(colour,Color.white,Mathf.Clamp01((pixels[i].grayscale-.7f)/NativeFreezeThreshold));
                    colour.a=pixels[i].a;pixels[i]=colour;
                }
                texture.SetPixels(pixels);texture.Apply();texture.wrapMode=TextureWrapMode.Clamp;
                return Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(source.pivot.x/source.rect.width,source.pivot.y/source.rect.height),source.pixelsPerUnit);
            }
            finally
            {
                RenderTexture.active=previous;RenderTexture.ReleaseTemporary(blitRt);
            }
        }
        /// <summary>
        /// Server-side spear flight. Each step it checks for terrain and enemies ahead, moves on if
        /// clear, and otherwise explodes at the nearest hit.
        /// </summary>
        private sealed class SpearFlight:MonoBehaviour
        {
            internal CharacterBody Owner;internal CastContext Context;internal Vector3 Direction;internal float Fraction;float age;
            void FixedUpdate()
            {
                if(!NetworkServer.active)return;age+=Time.fixedDeltaTime;if(!Alive(Owner)||age>=T(spearLifetime)){NetworkServer.Destroy(gameObject);return;}
                var origin=transform.position;float distance=T(spearSpeed)*Time.fixedDeltaTime;
                // A terrain hit along this step limits how far enemies are searched for.
                bool hit=Physics.SphereCast(origin,Mathf.Max(.01f,F(spearHitRadius)),Direction,out var terrain,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore);
                float impactDistance=hit?terrain.distance:distance;Vector3 impactPoint=hit?terrain.point:origin+Direction*distance;
                // An enemy already overlapping the spear makes it explode at its current position.
                var teams=TeamMask.GetEnemyTeams(Owner.teamComponent.teamIndex);var nearby=Around(Owner,origin,F(spearHitRadius)).FirstOrDefault(box=>box&&box.healthComponent&&box.healthComponent.alive);
                if(nearby){impactDistance=0;impactPoint=origin;hit=true;}
                // An enemy swept before the terrain or step distance moves the impact to that
                // enemy's point.
                foreach(var candidate in Physics.SphereCastAll(origin,Mathf.Max(.01f,F(spearHitRadius)),Direction,impactDistance,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
                {
                    var box=candidate.collider.GetComponent<HurtBox>();if(box&&box.healthComponent&&Alive(box.healthComponent.body)&&teams.HasTeam(box.healthComponent.body.teamComponent.teamIndex)&&candidate.distance<=impactDistance){impactDistance=candidate.distance;impactPoint=candidate.point;hit=true;}
                }
                if(!hit){transform.position+=Direction*distance;return;}
                // Example: Fraction 0.5 with 8–25 m and 1000–5000 % gives a 16.5 m radius and 3000
                // % damage.
                float radius=Mathf.Lerp(F(spearMinRadius),F(spearMaxRadius),Fraction);Burst(impactPoint,radius);
                // Only a full charge leaves an icy field, placed on the ground under the impact
                // and tied to this cast.
                if(Fraction>=.999f)MakeField(Owner,Terrain(impactPoint),false,Context);
                // Explosion hits apply Freeze and the Frost bonus and mark targets. Drain then
                // runs any shatters from kills in this explosion right away.
                foreach(var box in Around(Owner,impactPoint,radius))Hit(Owner,box,Owner.damage*Mathf.Lerp(F(spearMinDamage),F(spearMaxDamage),Fraction)/100,F(spearProc),0,F(freezeTime),Context,Context.Crit,true);
                Context.Drain();NetworkServer.Destroy(gameObject);
            }
        }
        private static void MakeField(CharacterBody owner,Vector3 point,bool utilityField,CastContext context,bool crit=false)
        {
            // The utility uses the field settings and the full-charge field uses the ice settings,
            // including its radius and duration.
            float radius=utilityField?F(fieldRadius):F(iceRadius),life=utilityField?F(fieldDuration):F(iceDuration);
            var visual=Spawn(utilityField?Kind.UtilityField:Kind.IcyField,owner,point,radius,life);var area=visual.gameObject.AddComponent<FrostArea>();
            // The field is added to the static list that InField, armour counting and ExtendFields
            // read.
            area.Owner=owner;area.Utility=utilityField;area.Context=context;area.Radius=radius;area.End=Now+life;area.Crit=crit;fields.Add(area);
            if(utilityField)Burst(point,Mathf.Min(6,radius));
        }
        /// <summary>
        /// Lengthens fields when a frozen enemy is executed inside them, and plays a burst unless a
        /// shatter will.
        /// </summary>
        private static void ExtendFields(DamageReport report,float healthRemoved)
        {
            // Requires a frozen victim with removed health above zero and no more than its
            // threshold share of combined health, and rules out kills whose damage type carries
            // that flag bit.
            if(!NetworkServer.active||fields.Count==0||report==null||!report.victim||!report.victimBody||!report.victim.isInFrozenState||healthRemoved<=0||healthRemoved>report.victim.fullCombinedHealth*FrozenThreshold(report.victim)||(ulong)(report.victim.killingDamageType&(DamageType)65536)!=0)return;
            var point=report.victimBody.corePosition;bool executedFrozen=false;
            foreach(var field in fields.ToArray())if(field&&field.Extend(report.victim))executedFrozen=true;
            // A live cast mark on a victim that was frozen means AfterDeath will queue a shatter,
            // so this burst is skipped.
            var mark=report.victim.GetComponent<ShatterMark>();bool alreadyProcessed=mark&&mark.WasFrozen&&mark.Casts.Any(pair=>Now<=pair.Value&&Alive(pair.Key.Owner));
            if(executedFrozen&&!alreadyProcessed)Burst(point,5);
        }
        private static void Mark(HealthComponent target,CastContext context,float until)
        {
            // Keeps the later expiry when a cast marks the same target again.
            var mark=target.GetComponent<ShatterMark>()??target.gameObject.AddComponent<ShatterMark>();mark.Casts[context]=mark.Casts.TryGetValue(context,out float current)?Mathf.Max(current,until):until;
        }
        private static void CaptureFrozen(HealthComponent __instance)
        {
            // Prefix on TakeDamage: records whether the marked target was frozen before this
            // damage, so a killing blow that ends the freeze still counts.
            if(!NetworkServer.active)return;var mark=__instance.GetComponent<ShatterMark>();if(mark)mark.WasFrozen=__instance.isInFrozenState;
        }
        private static void AfterDeath(DamageReport __0)
        {
            if(!NetworkServer.active||__0==null||!__0.victim)return;
            var mark=__0.victim.GetComponent<ShatterMark>();if(!mark)return;
            var point=__0.victimBody?__0.victimBody.corePosition:__0.victim.transform.position;
            // Queues a shatter for every unexpired cast on a victim that was frozen just before
            // its killing damage.
            foreach(var pair in mark.Casts.ToArray())if(Now<=pair.Value&&mark.WasFrozen)pair.Key.Enqueue(__0.victim,point);
        }
        /// <summary>
        /// Shared damage path. The Frost bonus is read before new Frost is added, the mark is set
        /// before damage so a kill can shatter, and Freeze is applied before damage.
        /// </summary>
        private static void Hit(CharacterBody owner,HurtBox box,float damage,float proc,int frost,float freeze,CastContext context,bool crit,bool bonus=false,DamageSource? source=null)
        {
            if(!NetworkServer.active||!Alive(owner)||!box||!box.healthComponent||!box.healthComponent.alive)return;
            var health=box.healthComponent;var body=health.body;bool frozenTarget=CanFreeze(body);
            // Example: 3 Frost stacks at 10 % each multiply damage by 1.3, and a frozen target at
            // 100 % by 2. The frozen bonus replaces the per-stack one.
            if(bonus)damage*=1+(health.isInFrozenState?F(frozenBonus):body.GetBuffCount(DLC2Content.Buffs.Frost)*F(frostBonus))/100;
            // Marks last the longer of the Frost duration and the Freeze time, plus 0.1 s.
            if(context!=null)Mark(health,context,Now+Mathf.Max(F(frostDuration),freeze)+.1f);
            Frost(body,frost);
            // Adding Frost can already kill or remove the target through its cascade, so it is
            // checked again before damage.
            if(!health||!health.alive)return;
            if(frozenTarget&&freeze>0){body.GetComponent<SetStateOnHurt>().SetFrozen(freeze);CommitFreeze(body);}
            // Damage source defaults to Primary without a cast and Special with one. Fields pass
            // Utility explicitly.
            var info=new DamageInfo{attacker=owner.gameObject,damage=damage,crit=crit,procCoefficient=proc,position=box.transform.position,inflictedHurtbox=box,damageType=new DamageTypeCombo{damageSource=source??(context==null?DamageSource.Primary:DamageSource.Special)}};
            health.TakeDamage(info);
            // On-hit and on-hit-all item effects are fired explicitly here after TakeDamage.
            if(GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(info,health.gameObject);
                GlobalEventManager.instance.OnHitAll(info,health.gameObject);
            }
        }
    }
}
