/*
 * Replaces the player-controlled Incinerator Drone's four skills with a fuel-based flamethrower, a
 * fan of fuel globs that leave oil, a recoil blast, and a charged explosion that overheats the
 * drone. Bind creates the config entries, Register builds the SkillDefs and their cloned variants,
 * Refresh copies config values into them, and Install puts them and an IncineratorController onto
 * a drone prefab, so those calls must run in that order. The controller holds the per-drone state.
 * It swaps the primary to Detonate while Inferno is charged and to locked skills while overheated,
 * and it tracks primary fuel and the hidden Flame Jet charges itself. The entity states read the
 * controller and share static helpers for cone hits, burns, oil ignition and particle visuals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using R2API;
using RoR2.Projectile;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using RoR2.Skills;
using Config;
using Tweaks.ModCompatibility;

namespace Tweaks.Others.RemoteOperation
{
    /// <summary>
    /// Static holder for config entries, SkillDefs and cached assets. Every member is static, so
    /// all player Incinerator Drones share the same SkillDef objects, cached prefabs, flame
    /// material and oil-scan throttle.
    /// </summary>
    internal static class RemoteIncineratorDrone
    {
        /// <summary>
        /// Config section for the enable switch and the shared Ignite duration; the per-skill
        /// settings use their own section names, built in Bind.
        /// </summary>
        private const string Root = "Remote Operation - Incinerator Drone";
        /// <summary>
        /// Custom names of the four entity state machines that Install adds to the prefab. Each
        /// skill is bound to one of them, and the controller looks up the primary machine by this
        /// name to tell whether Flamethrower is running.
        /// </summary>
        private const string PrimaryMachine = "MELREVEXIncineratorPrimary";
        private const string SecondaryMachine = "MELREVEXIncineratorSecondary";
        private const string UtilityMachine = "MELREVEXIncineratorUtility";
        private const string SpecialMachine = "MELREVEXIncineratorSpecial";
        private static ConfigEntry<bool> enabled, useArtificerFlames;
        private static ConfigEntry<int> fuelStocks, fuelRestock, fireTicks, glazeCount;
        private static ConfigEntry<float> windup,fuelCycle,fuelDelay,fireDamage,fireBurn,fireBurnDuration,fireProc,fireRange,glazeDamage,glazeProc,glazeWeak,glazeOil,glazeCooldown,glazeRange,glazeSpread,jetDamage,jetRange,jetAngle,jetForce,jetSelfForce,jetProc,jetCooldown,jetHotCooldown,jetHotMultiplier,infernoCharge,infernoDamage,infernoRadius,infernoProc,infernoOverheat,infernoCooldown;
        private static SkillDef primary,secondary,utility,special,hotUtility,detonatePrimary,lockedPrimary,lockedSpecial;
        private static GameObject artificerFlameEffect;
        /// <summary>
        /// Set once the missing-effect warning has been logged, so FindArtificerFlameEffect does
        /// not repeat it on every call.
        /// </summary>
        private static bool warnedMissingNativeFlame;
        private static Material flameMaterial;
        /// <summary>
        /// Makes GetFlameMaterial search only once. After a failed search it keeps returning null,
        /// and flame renderers stay disabled.
        /// </summary>
        private static bool visualShaderChecked;
        /// <summary>
        /// Time before which IgniteNativeOil skips its scan. It is shared by every caller, so all
        /// drones together scan for oil at most once every half second.
        /// </summary>
        private static float nextOilIgniteScan;
        /// <summary>
        /// Sound event names for the Inferno charge, ready, hold loop, pre-fire and explosion cues;
        /// they are played through PlayInfernoSound so that rejected events get logged.
        /// </summary>
        private const string InfernoChargeSound = "Play_railgunner_R_gun_chargeUp";
        private const string InfernoReadySound = "Play_railgunner_R_gun_ready";
        private const string InfernoHoldSound = "Play_railgunner_R_gun_timer_loop";
        private const string InfernoStopHoldSound = "Stop_railgunner_R_gun_timer_loop";
        private const string InfernoPreFireSound = "Play_railgunner_R_preFire";
        private const string InfernoExplosionSound = "Play_GG_CHAR_Drifter_AltSec_JumpPad_Create";
        /// <summary>
        /// Cone test data for oil ignition. The range is stored squared so no square root is needed
        /// per pool, and halfAngle is half of the full cone angle.
        /// </summary>
        private struct OilCone
        {
            public Vector3 origin;
            public float sqrRange;
            public float halfAngle;
            public Vector3 forward;
        }
        /// <summary>
        /// True when the position is within range and inside the cone. A half angle of 179.9 or
        /// more accepts every direction, which Explode uses to get a sphere, and a point almost at
        /// the origin passes because its angle is undefined. Example: range 30 gives sqrRange 900,
        /// so a pool 20 m away but 30 degrees off-axis fails against Flamethrower's 27.5 degree
        /// half angle.
        /// </summary>
        private static bool InsideCone(Vector3 position,ref OilCone cone)
        {
            Vector3 d=position-cone.origin;
            return d.sqrMagnitude<=cone.sqrRange && (cone.halfAngle>=179.9f || d.sqrMagnitude<0.0001f || Vector3.Angle(cone.forward,d)<=cone.halfAngle);
        }
        /// <summary>
        /// Cached clone of the CHEF Glaze projectile with the oil-pool impact component added;
        /// FindChefGlazeProjectile builds it on first use.
        /// </summary>
        private static GameObject droneGlazeProjectile;
        private static bool warnedOilPrefab;

        /// <summary>
        /// Creates all config entries. It must run before Register and Refresh, which read these
        /// fields; Register returns early while enabled is still null.
        /// </summary>
        internal static void Bind()
        {
            enabled=ConfigManager.BindStartupBool(Root,"Changes Enabled",true,"Replace the player-controlled Incinerator Drone's skills. AI drones are unchanged. Restart to apply.");
            const string M="Remote Operation - Incinerator Drone - Flamethrower";
            fuelStocks=RemoteDroneSkills.Number(M,"Maximum Fuel",40,"Maximum fuel charges.");
            fuelRestock=RemoteDroneSkills.Number(M,"Fuel Restored",40,"Fuel charges restored after the recharge delay.");
            useArtificerFlames=ConfigManager.BindStartupBool(M,"Use Artificer Flamethrower Visuals",false,"Use Artificer's timed flamethrower effect instead of the drone's continuous lightweight flame stream. Does not change damage. The artificer one is harcoded to last ~6s so it will cutout every now and then temporarilty.");
            windup=RemoteDroneSkills.Number(M,"Wind-up (s)",.6f,"Time before the flamethrower starts.");
            fuelCycle=RemoteDroneSkills.Number(M,"Fuel Cycle (s)",.5f,"Duration of each fuel charge's firing cycle.");
            fuelDelay=RemoteDroneSkills.Number(M,"Fuel Recharge Delay (s)",8f,"Time after the last firing cycle before fuel replenishes.");
            fireTicks=RemoteDroneSkills.Number(M,"Base Hits per Fuel",5,"Hits per fuel charge at 100% attack speed. Attack speed increases hit frequency.");
            fireDamage=RemoteDroneSkills.Number(M,"Damage per Hit (%)",25f,"Damage of each flame hit.");
            fireBurn=RemoteDroneSkills.Number(M,"Ignite Chance (%)",50f,"Chance for a flame hit to Ignite.");
            // Kept in the main section instead of the flamethrower one because ApplyTimedBurn uses
            // it for Flamethrower, Flame Jet and Inferno alike.
            fireBurnDuration=RemoteDroneSkills.Number(Root,"Ignite Duration (s)",5f,"Duration of Burn applied by Flamethrower, Flame Jet and Inferno.");
            fireProc=RemoteDroneSkills.Number(M,"Proc Coefficient",.2f,"Proc coefficient per flame hit.");
            fireRange=RemoteDroneSkills.Number(M,"Range (m)",30f,"Maximum flame range. Vanilla: 12m.");
            const string G="Remote Operation - Incinerator Drone - Fuel Glaze";
            glazeCount=RemoteDroneSkills.Number(G,"Projectiles",7,"Number of fuel globs fired.");
            glazeDamage=RemoteDroneSkills.Number(G,"Damage per Glob (%)",150f,"Damage dealt by each fuel glob.");
            glazeProc=RemoteDroneSkills.Number(G,"Proc Coefficient",1f,"Proc coefficient per glob.");
            glazeWeak=RemoteDroneSkills.Number(G,"Weak Duration (s)",5f,"Duration of Weak on hit.");
            glazeOil=RemoteDroneSkills.Number(G,"Oiled Duration (s)",5f,"Duration of Oiled on hit.");
            glazeCooldown=RemoteDroneSkills.Number(G,"Cooldown (s)",10f,"Fuel Glaze cooldown.");
            glazeRange=RemoteDroneSkills.Number(G,"Range (m)",35f,"Maximum glob travel distance.");
            glazeSpread=RemoteDroneSkills.Number(G,"Spread (degrees)",24f,"Total cone width for the projectile spread.");
            const string J="Remote Operation - Incinerator Drone - Flame Jet";
            jetDamage=RemoteDroneSkills.Number(J,"Damage (%)",400f,"Damage of the fire cone.");
            jetRange=RemoteDroneSkills.Number(J,"Range (m)",12f,"Fire cone range.");
            jetAngle=RemoteDroneSkills.Number(J,"Cone Angle (degrees)",75f,"Full cone angle.");
            jetForce=RemoteDroneSkills.Number(J,"Enemy Push Force",35f,"Knockback applied to enemies.");
            jetSelfForce=RemoteDroneSkills.Number(J,"Self Propulsion",2400f,"Recoil impulse applied to the drone.");
            jetProc=RemoteDroneSkills.Number(J,"Proc Coefficient",1f,"Proc coefficient per target hit.");
            jetCooldown=RemoteDroneSkills.Number(J,"Cooldown (s)",7f,"Recharge time per charge.");
            jetHotCooldown=RemoteDroneSkills.Number(J,"Overheated Cooldown (s)",5f,"Recharge of the mobility-only Flame Jet.");
            jetHotMultiplier=RemoteDroneSkills.Number(J,"Overheated Propulsion (%)",60f,"Recoil strength of the mobility-only Flame Jet as a persent of the base one.");
            const string I="Remote Operation - Incinerator Drone - Inferno";
            infernoCharge=RemoteDroneSkills.Number(I,"Charge Time (s)",2f,"Time to prepare Inferno, divided by attack speed.");
            infernoDamage=RemoteDroneSkills.Number(I,"Explosion Damage (%)",3000f,"Damage dealt to each enemy within Inferno's radius.");
            infernoRadius=RemoteDroneSkills.Number(I,"Explosion Radius (m)",40f,"Inferno radius.");
            infernoProc=RemoteDroneSkills.Number(I,"Proc Coefficient",1f,"Proc coefficient per enemy hit.");
            infernoOverheat=RemoteDroneSkills.Number(I,"Overheat Duration (s)",5f,"Duration that the flamethrower is disabled after detonation.");
            infernoCooldown=RemoteDroneSkills.Number(I,"Cooldown After Overheat (s)",30f,"Inferno cooldown begins when the drone finishes overheating.");
        }

        /// <summary>
        /// The six entity-state types defined below that these skills activate.
        /// </summary>
        internal static readonly System.Type[] States = new[] { typeof(Flamethrower), typeof(FuelGlaze), typeof(FlameJet), typeof(Inferno), typeof(Detonate), typeof(OverheatedLockout) };
        /// <summary>
        /// Builds the SkillDefs only when the feature is enabled. The Overheated Flame Jet and
        /// Detonate skills are Instantiate copies of Flame Jet and Flamethrower, so they inherit
        /// state machine and flags before the following lines change names, tokens and activation
        /// state. The two locked variants come from CreateLockedSkill. Refresh runs last so that
        /// stocks and intervals match the config.
        /// </summary>
        internal static void Register()
        {
            if(enabled==null || !enabled.Value) return;
            primary=RemoteDroneSkills.MakeSkill("IncineratorFlamethrower","Flamethrower","Ignite. Spray flames for 5x25% damage per fuel charge.",typeof(Flamethrower),PrimaryMachine,0,null,false,null,true);
            secondary=RemoteDroneSkills.MakeSkill("IncineratorGlaze","Fuel Glaze","Fire 7 fuel globs for 150% damage each, inflicting Weak and Oiled.",typeof(FuelGlaze),SecondaryMachine,10,null,false,null,true);
            utility=RemoteDroneSkills.MakeSkill("IncineratorJet","Flame Jet","Ignite. Blast enemies for 400% damage and launch yourself backwards.",typeof(FlameJet),UtilityMachine,7,null,false,null,true);
            special=RemoteDroneSkills.MakeSkill("IncineratorInferno","Inferno","Charge a 3000% damage explosion. Press Primary to detonate, then overheat.",typeof(Inferno),SpecialMachine,30,null,false,null,true);
            // Copy of Flame Jet shown while overheated. It keeps FlameJet as its activation state,
            // and that state reads the controller's Overheated flag to drop damage and weaken
            // recoil. fullRestockOnAssign is off so that applying the override does not refill the
            // charges the controller restores.
            hotUtility=UnityEngine.Object.Instantiate(utility);hotUtility.name=hotUtility.skillName="MELREVEXRemoteIncineratorJetOverheated";hotUtility.skillNameToken="MELREVEX_INCINERATOR_HOT_JET_NAME";hotUtility.skillDescriptionToken="MELREVEX_INCINERATOR_HOT_JET_DESCRIPTION";hotUtility.fullRestockOnAssign=false;
            R2API.LanguageAPI.Add(hotUtility.skillNameToken,"Overheated Flame Jet");R2API.LanguageAPI.Add(hotUtility.skillDescriptionToken,"Release a <style=cIsUtility>weaker blast</style> to propel yourself backwards while overheated. The <style=cIsUtility>last charge provides extra propulsion</style>.");RemoteDroneSkills.Definitions.Add(hotUtility);
            // Primary replacement while Inferno is charged: one stock, no recharge interval, and a
            // fresh key press starts Detonate. The controller sets the slot's stock to 1 when it
            // applies this override.
            detonatePrimary=UnityEngine.Object.Instantiate(primary);detonatePrimary.name=detonatePrimary.skillName="MELREVEXRemoteIncineratorDetonate";detonatePrimary.skillNameToken="MELREVEX_INCINERATOR_DETONATE_NAME";detonatePrimary.skillDescriptionToken="MELREVEX_INCINERATOR_DETONATE_DESCRIPTION";detonatePrimary.activationState=new EntityStates.SerializableEntityStateType(typeof(Detonate));detonatePrimary.fullRestockOnAssign=false;detonatePrimary.baseMaxStock=1;detonatePrimary.baseRechargeInterval=0;detonatePrimary.stockToConsume=1;detonatePrimary.mustKeyPress=true;
            R2API.LanguageAPI.Add(detonatePrimary.skillNameToken,"Detonate Inferno");R2API.LanguageAPI.Add(detonatePrimary.skillDescriptionToken,"Detonate Inferno, dealing massive damage and Igniting all nearby enemies.");RemoteDroneSkills.Definitions.Add(detonatePrimary);
            lockedPrimary=CreateLockedSkill(primary,"MELREVEXIncineratorPrimaryOverheated","Overheated Flamethrower");
            lockedSpecial=CreateLockedSkill(special,"MELREVEXIncineratorInfernoOverheated","Overheated Inferno");
            Refresh();
        }
        /// <summary>
        /// Scans every loaded Sprite for a name that contains railgun or railgunner together with
        /// offline, reboot or disabled, and returns the first match or null. The result depends on
        /// which assets are loaded when Install runs.
        /// </summary>
        private static Sprite FindRailgunnerDisconnectedIcon()
        {
            foreach(Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if(!s) continue;
                string n=s.name.ToLowerInvariant();
                if((n.Contains("railgunner") || n.Contains("railgun")) &&
                    (n.Contains("offline") || n.Contains("reboot") || n.Contains("disabled")))
                    return s;
            }
            return null;
        }
        /// <summary>
        /// Clones a skill into one that cannot be used: requiredStock 2 exceeds its single stock,
        /// no stock recharges and the interval is huge. Even if it were activated, it runs
        /// OverheatedLockout, which leaves at once. The name also forms the tokens: a name X gives
        /// X_NAME and X_DESCRIPTION in upper case.
        /// </summary>
        private static SkillDef CreateLockedSkill(SkillDef source,string name,string title)
        {
            SkillDef d=UnityEngine.Object.Instantiate(source);
            d.name=d.skillName=name;
            d.skillNameToken=name.ToUpperInvariant()+"_NAME";
            d.skillDescriptionToken=name.ToUpperInvariant()+"_DESCRIPTION";
            d.activationState=new EntityStates.SerializableEntityStateType(typeof(OverheatedLockout));
            d.fullRestockOnAssign=false;d.mustKeyPress=true;d.baseMaxStock=1;d.requiredStock=2;
            d.rechargeStock=0;d.baseRechargeInterval=999999;d.stockToConsume=0;
            LanguageAPI.Add(d.skillNameToken,title);
            LanguageAPI.Add(d.skillDescriptionToken,"Unavailable while the Incinerator Drone is overheated.");
            RemoteDroneSkills.Definitions.Add(d);return d;
        }
        /// <summary>
        /// Copies config values into the SkillDefs and registers callbacks for stat and description
        /// text. It returns while Register has not built primary. Intervals are floored at 0.05 s
        /// and fuel at one stock, so bad config values cannot produce zero or negative values.
        /// </summary>
        internal static void Refresh()
        {
            if(!primary) return;
            // The controller also reads fuel stock and delay directly and does the actual
            // restocking. These values set the slot's maximum and the interval that its cooldown
            // display fills toward.
            primary.baseMaxStock=Mathf.Max(1,ConfigManager.Get(fuelStocks));
            primary.baseRechargeInterval=Mathf.Max(.05f,ConfigManager.Get(fuelDelay));
            primary.rechargeStock=1;
            // Primary and Utility are controlled like hold-to-fire skills.
            primary.mustKeyPress=false;
            // Activation consumes nothing. Flamethrower takes one stock itself as each fuel cycle
            // starts, so with defaults, holding the button spends 40 stocks over 40 x 0.5 = 20 s
            // of flame after the wind-up.
            primary.stockToConsume=0;
            primary.requiredStock=1;
            primary.beginSkillCooldownOnSkillEnd=true;
            utility.mustKeyPress=false;hotUtility.mustKeyPress=false;
            detonatePrimary.mustKeyPress=true;
            secondary.baseRechargeInterval=Mathf.Max(.05f,ConfigManager.Get(glazeCooldown));
            // Fuel Glaze consumes one charge per press.
            secondary.stockToConsume=1;
            secondary.requiredStock=1;
            utility.baseRechargeInterval=Mathf.Max(.05f,ConfigManager.Get(jetCooldown));
            // Flame Jet and its overheated copy each hold two charges; the controller uses the
            // same cap of 2 for the hidden overheated stock.
            utility.baseMaxStock=2;
            hotUtility.baseMaxStock=2;
            hotUtility.baseRechargeInterval=Mathf.Max(.05f,ConfigManager.Get(jetHotCooldown));
            // Inferno's cooldown does not start when the skill ends. The controller pins its
            // stopwatch at zero for the whole overheat and restores it afterwards, so with
            // defaults the 30 s cooldown begins once the 5 s overheat is over.
            special.baseRechargeInterval=Mathf.Max(.05f,ConfigManager.Get(infernoCooldown));
            special.beginSkillCooldownOnSkillEnd=false;
            special.stockToConsume=1;special.requiredStock=1;
            // Locked Inferno copies the normal maximum so the clamped stock the controller writes
            // still fits, while requiredStock 999999 keeps it unusable.
            lockedSpecial.baseMaxStock=Mathf.Max(1,special.baseMaxStock);
            lockedSpecial.requiredStock=999999;
            // Extra stat lines and proc coefficients are supplied as callbacks, so they read the
            // config when shown rather than when registered. The overheated jet reports a proc of
            // zero because it deals no damage. Its propulsion line shows 2400 x 60 / 100 = 1440
            // with defaults.
            ModCompatibility.LookingGlassSkillStats.Register(primary,()=>string.Format("\nFlame Range: {0:0.##}m\nFuel Cycle: {1:0.##}s\nFull Reload: {2:0.##}s",ConfigManager.Get(fireRange),ConfigManager.Get(fuelCycle),ConfigManager.Get(fuelDelay)),()=>ConfigManager.Get(fireProc));
            ModCompatibility.LookingGlassSkillStats.Register(secondary,()=>string.Format("\nGlobs: {0}\nWeak Duration: {1:0.##}s\nOil Duration: {2:0.##}s",ConfigManager.Get(glazeCount),ConfigManager.Get(glazeWeak),ConfigManager.Get(glazeOil)),()=>ConfigManager.Get(glazeProc));
            ModCompatibility.LookingGlassSkillStats.Register(utility,()=>string.Format("\nBlast Range: {0:0.##}m\nKnockback Force: {1:0.##}",ConfigManager.Get(jetRange),ConfigManager.Get(jetForce)),()=>ConfigManager.Get(jetProc));
            ModCompatibility.LookingGlassSkillStats.Register(hotUtility,()=>string.Format("\nBlast Range: {0:0.##}m\nSelf Propulsion: {1:0.##}\nLast Stock Propulsion: +25%",ConfigManager.Get(jetRange),ConfigManager.Get(jetSelfForce)*ConfigManager.Get(jetHotMultiplier)/100f),()=>0f);
            ModCompatibility.LookingGlassSkillStats.Register(special,()=>string.Format("\nExplosion Radius: {0:0.##}m\nCharge Time: {1:0.##}s\nOverheat: {2:0.##}s",ConfigManager.Get(infernoRadius),ConfigManager.Get(infernoCharge),ConfigManager.Get(infernoOverheat)),()=>ConfigManager.Get(infernoProc));
            // These description callbacks read the config each time they are called, so numbers
            // such as 5x25% follow the settings, unlike the fixed strings passed to MakeSkill in
            // Register.
            Survivors.SurvivorSettings.SetSkillText(hotUtility,()=>"Release a <style=cIsUtility>weaker blast</style> to propel yourself backwards while overheated. The <style=cIsUtility>last charge provides extra propulsion</style>.");
            Survivors.SurvivorSettings.SetSkillText(primary,()=>string.Format("<style=cIsDamage>Ignite.</style> Spray flames for <style=cIsDamage>{0}x{1:0.##}% damage</style> per fuel charge. Attack speed increases hits per charge.",ConfigManager.Get(fireTicks),ConfigManager.Get(fireDamage)));
            Survivors.SurvivorSettings.SetSkillText(secondary,()=>string.Format("Launch <style=cIsDamage>{0} globs of volatile fuel</style> for <style=cIsDamage>{1:0.##}% damage</style> each, inflicting <style=cIsUtility>Weak</style> and <style=cIsUtility>Oiled</style>. Fuel left on the ground can be <style=cIsDamage>Ignited</style>, damaging enemies standing within it.",ConfigManager.Get(glazeCount),ConfigManager.Get(glazeDamage)));
            Survivors.SurvivorSettings.SetSkillText(utility,()=>string.Format("<style=cIsDamage>Ignite.</style> Unleash a fiery blast for <style=cIsDamage>{0:0.##}% damage</style>, knocking enemies back and <style=cIsUtility>propelling yourself backwards</style>. The <style=cIsUtility>last charge provides extra propulsion</style>.",ConfigManager.Get(jetDamage)));
            Survivors.SurvivorSettings.SetSkillText(special,()=>string.Format("Charge a devastating explosion, dealing <style=cIsDamage>{0:0.##}% damage</style> and <style=cIsDamage>Igniting</style> enemies within <style=cIsUtility>{1:0.##}m</style>. On detonation, the drone <style=cIsUtility>Overheats</style> for <style=cIsUtility>{2:0.##} seconds</style>, temporarily disabling its fire abilities. Once Overheat ends, Flamethrower is fully refuelled.",ConfigManager.Get(infernoDamage),ConfigManager.Get(infernoRadius),ConfigManager.Get(infernoOverheat)));
        }
        /// <summary>
        /// Returns a recoloured copy of a sprite's region. The luminance of each opaque pixel picks
        /// a point between a dark and a light colour for the chosen theme: blue for the overheated
        /// jet, grey for locked, deep red for Inferno, orange otherwise. Blue wins over locked, and
        /// locked wins over inferno. Alpha is kept. A null source gives null, a sprite without a
        /// texture is returned as it is, and any exception logs a warning and returns the source.
        /// </summary>
        private static Sprite TintVanillaIcon(Sprite source,bool inferno,bool locked=false,bool blue=false)
        {
            if(!source) return null;RenderTexture temp=null;RenderTexture previous=RenderTexture.active;
            try
            {
                Texture2D texture=source.texture;if(!texture) return source;Rect rect=source.textureRect;
                int width=Mathf.Max(1,Mathf.RoundToInt(rect.width)),height=Mathf.Max(1,Mathf.RoundToInt(rect.height));
                // The whole texture is drawn into a temporary render texture and read back, so its
                // pixels can be read even when the source texture is not CPU-readable. Only the
                // sprite's rect is copied out of it.
                temp=RenderTexture.GetTemporary(texture.width,texture.height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.Default);
                Graphics.Blit(texture,temp);RenderTexture.active=temp;
                Texture2D result=new Texture2D(width,height,TextureFormat.RGBA32,false);
                // ReadPixels reads from RenderTexture.active, which is why temp is made active
                // above; the finally block restores the previous active target and releases temp.
                result.ReadPixels(new Rect(rect.x,rect.y,width,height),0,0);result.Apply();
                Color32[] pixels=result.GetPixels32();
                // Luminance uses the 0.299/0.587/0.114 weights, and raising it to the power 0.8
                // lifts the mid tones. Example: pure red (255,0,0) gives l = 0.299 and t of about
                // 0.38, so an orange-themed pixel lands 38% of the way from the dark colour to the
                // light one.
                for(int i=0;i<pixels.Length;i++){Color32 c=pixels[i];if(c.a==0)continue;float l=Mathf.Clamp01((c.r*.299f+c.g*.587f+c.b*.114f)/255f),t=Mathf.Pow(l,.8f);
                    Color o=blue?Color.Lerp(new Color(.015f,.11f,.29f),new Color(.35f,.87f,1f),t):locked?Color.Lerp(new Color(.055f,.055f,.06f),new Color(.42f,.42f,.44f),t):inferno?Color.Lerp(new Color(.42f,.025f,.01f),new Color(1f,.67f,.18f),t):Color.Lerp(new Color(.4f,.095f,.015f),new Color(1f,.74f,.24f),t);
                    pixels[i]=new Color32((byte)(o.r*255),(byte)(o.g*255),(byte)(o.b*255),c.a);}
                result.SetPixels32(pixels);result.Apply();result.wrapMode=TextureWrapMode.Clamp;result.filterMode=FilterMode.Bilinear;
                // The pivot is converted from pixels to a 0..1 fraction of the sprite rect, which
                // is the form Sprite.Create takes.
                Vector2 pivot=new Vector2(source.pivot.x/source.rect.width,source.pivot.y/source.rect.height);
                Sprite sprite=Sprite.Create(result,new Rect(0,0,width,height),pivot,source.pixelsPerUnit);sprite.name=source.name+(blue?"_OverheatedBlue":locked?"_Overheated":inferno?"_Inferno":"_Orange");return sprite;
            }
            catch(Exception e){UnityEngine.Debug.LogWarning("[sybeVia] Incinerator icon tint failed: "+e.Message);return source;}
            finally{RenderTexture.active=previous;if(temp!=null)RenderTexture.ReleaseTemporary(temp);}
        }
        /// <summary>
        /// Puts the skills onto a drone body prefab. It depends on Register having run, and each
        /// block checks its SkillDef first. The controller component is added only if the prefab
        /// does not already have one.
        /// </summary>
        internal static void Install(GameObject prefab)
        {
            if(!prefab || enabled==null || !enabled.Value) return;
            Sprite incineratorIcon=RemoteDroneSkills.VanillaIcon("FlameDroneBody","Primary",null);
            // Locked icons are greyed copies of this sprite. When none is found, the drone's own
            // icon and Inferno's icon are used instead.
            Sprite railgunnerDisconnected=FindRailgunnerDisconnectedIcon();
            if(!railgunnerDisconnected)RaldaLio.Log.Warning("Incinerator: Railgunner disconnected skill sprite not found in loaded assets; using fallback locked icons.");
            if(primary){primary.icon=incineratorIcon;lockedPrimary.icon=TintVanillaIcon(railgunnerDisconnected?railgunnerDisconnected:incineratorIcon,false,true);RemoteDroneSkills.AddMachine(prefab,PrimaryMachine);RemoteDroneSkills.SetSkill(prefab,"Primary",primary);}
            if(secondary){secondary.icon=RemoteDroneSkills.VanillaIcon("ChefBody","Special",incineratorIcon);RemoteDroneSkills.AddMachine(prefab,SecondaryMachine);RemoteDroneSkills.SetSkill(prefab,"Secondary",secondary);}
            // Both Flame Jet icons come from the same vanilla icon: orange for the normal skill
            // and blue for the overheated one.
            if(utility){utility.icon=TintVanillaIcon(RemoteDroneSkills.VanillaIcon("TreebotBody","Utility",incineratorIcon),false);hotUtility.icon=TintVanillaIcon(RemoteDroneSkills.VanillaIcon("TreebotBody","Utility",incineratorIcon),false,false,true);RemoteDroneSkills.AddMachine(prefab,UtilityMachine);RemoteDroneSkills.SetSkill(prefab,"Utility",utility);}
            // Detonate shares Inferno's tinted icon. The locked Inferno icon is tinted grey,
            // because locked overrides the inferno colouring.
            if(special){special.icon=TintVanillaIcon(RemoteDroneSkills.VanillaIcon("MageBody","Special",incineratorIcon),true);detonatePrimary.icon=special.icon;lockedSpecial.icon=TintVanillaIcon(railgunnerDisconnected?railgunnerDisconnected:special.icon,true,true);RemoteDroneSkills.AddMachine(prefab,SpecialMachine);RemoteDroneSkills.SetSkill(prefab,"Special",special);}
            if(!prefab.GetComponent<IncineratorController>())prefab.AddComponent<IncineratorController>();
        }
        /// <summary>
        /// Looks up the controller on the state's object on every call; the result is null when
        /// Install has not added one.
        /// </summary>
        private static IncineratorController Controller(BaseState state)=>state.GetComponent<IncineratorController>();
        /// <summary>
        /// Per-drone state shared by the skill states. Ready is true from the end of Inferno's
        /// charge until detonation, and OverheatUntil marks when the overheat ends. FixedUpdate
        /// compares these with the values it last saw and applies or removes skill overrides on
        /// each change, saving and restoring slot stock and stopwatch around them. It also restocks
        /// primary fuel and recharges whichever Flame Jet variant is hidden.
        /// </summary>
        private sealed class IncineratorController:MonoBehaviour
        {
            /// <summary>
            /// LastFire is the time the flame last fired or stopped; fuel restocks once fuelDelay
            /// has passed since then.
            /// </summary>
            internal CharacterBody Body;internal SkillLocator Slots;internal float LastFire;internal float OverheatUntil;internal bool Ready;
            /// <summary>
            /// specialStockAfterUse and specialRechargeAfterUse record Inferno's slot right after
            /// activation, so the overheat can pin those values and restore them later.
            /// lastOverheated, lockoutApplied and lastReady are the previous-tick flags used to
            /// detect changes.
            /// </summary>
            private float specialUsedAt=-10000f;private int specialStockAfterUse;private float specialRechargeAfterUse;private float lastDetonation=-1000f;private bool lastOverheated;private bool lockoutApplied;private bool lastReady;
            /// <summary>
            /// Charges of the Flame Jet variant that is not currently shown: hotStock and
            /// hotRecharge hold the overheated copy's charges, which start full at 2, and the
            /// storedUtility fields hold the normal skill's charges while the drone is overheated.
            /// </summary>
            private int hotStock=2,storedUtilityStock;private float storedUtilityRecharge,hotRecharge;
            /// <summary>
            /// Saved primary fuel and stopwatch while Detonate replaces Flamethrower.
            /// </summary>
            private int storedPrimaryStock,overheatPrimaryStock;private float storedPrimaryRecharge,overheatPrimaryRecharge;
            /// <summary>
            /// Inferno calls this as it starts, after the skill has taken its stock, so the
            /// recorded values are the stock and stopwatch after use.
            /// </summary>
            internal void MarkSpecialUsed()
            {
                specialUsedAt=Time.time;specialStockAfterUse=Slots&&Slots.special?Slots.special.stock:0;specialRechargeAfterUse=Slots&&Slots.special?Slots.special.rechargeStopwatch:0;
            }
            /// <summary>
            /// Starts the overheat and returns true, telling the caller to run Explode. It refuses
            /// when Inferno is not charged, when the drone is already overheated, or within 0.5 s
            /// of the last detonation; because the overheat clears Ready, a charge can lead to at
            /// most one explosion.
            /// </summary>
            internal bool TryDetonate()
            {
                if(!Ready || Overheated || Time.time-lastDetonation<.5f) return false;
                lastDetonation=Time.time;
                StartOverheat();
                return true;
            }
            private void Awake(){Body=GetComponent<CharacterBody>();Slots=GetComponent<SkillLocator>();LastFire=-1000;}
            /// <summary>
            /// True until OverheatUntil; with the default 5 s overheat, a detonation at time 100
            /// keeps it true until 105.
            /// </summary>
            internal bool Overheated=>Time.time<OverheatUntil;
            /// <summary>
            /// Flamethrower may only run when Inferno is neither charged nor overheating.
            /// </summary>
            internal bool CanFire=>!Ready && !Overheated;
            /// <summary>
            /// Clears Ready, so the next FixedUpdate removes Detonate and restores the saved fuel
            /// before it applies the locked primary.
            /// </summary>
            internal void StartOverheat()
            {
                Ready=false;
                // Negative durations are clamped to zero, which ends the overheat at once.
                OverheatUntil=Time.time+Mathf.Max(0,ConfigManager.Get(infernoOverheat));
                // Swap the hidden Flame Jet stocks right away instead of waiting
                // for the next FixedUpdate, avoiding a display race.
                if(!lastOverheated){SwapUtility(true);lastOverheated=true;}
            }
            /// <summary>
            /// Runs the transitions in a fixed order: Flame Jet swap, then Detonate on or off, then
            /// the lockout on or off, then per-tick pinning and fuel. Because the Detonate block
            /// runs before the lockout block, a detonation first restores Flamethrower and then
            /// covers it with the locked skill in the same tick.
            /// </summary>
            private void FixedUpdate()
            {
                if(!Body||!Slots)return;bool overheated=Overheated;
                if(lastOverheated!=overheated){SwapUtility(overheated);lastOverheated=overheated;}
                if(lastReady!=Ready){
                    if(Slots.primary)
                    {
                        if(Ready)
                        {
                            // The fuel count is saved before the override is applied, and the
                            // Detonate override then gets its single stock.
                            storedPrimaryStock=Slots.primary.stock;storedPrimaryRecharge=Slots.primary.rechargeStopwatch;
                            Slots.primary.SetSkillOverride(gameObject,detonatePrimary,GenericSkill.SkillOverridePriority.Contextual);
                            Slots.primary.stock=1;
                        }
                        else
                        {
                            Slots.primary.UnsetSkillOverride(gameObject,detonatePrimary,GenericSkill.SkillOverridePriority.Contextual);
                            // Clamped because maxStock can differ from the saved count, for
                            // example after a change to the fuel config.
                            Slots.primary.stock=Mathf.Clamp(storedPrimaryStock,0,Slots.primary.maxStock);
                            Slots.primary.rechargeStopwatch=storedPrimaryRecharge;
                        }
                    }
                    lastReady=Ready;
                }
                if(lockoutApplied!=overheated){
                    if(overheated){
                        if(Slots.primary)
                        {
                            overheatPrimaryStock=Slots.primary.stock;overheatPrimaryRecharge=Slots.primary.rechargeStopwatch;
                            Slots.primary.SetSkillOverride(gameObject,lockedPrimary,GenericSkill.SkillOverridePriority.Contextual);
                            // Force the primary off cooldown so the player visibly sees the
                            // "Overheated Flamethrower" locked skill and can't fire through it.
                            Slots.primary.stock=1;
                            Slots.primary.rechargeStopwatch=0f;
                        }
                        if(Slots.special){
                            Slots.special.SetSkillOverride(gameObject,lockedSpecial,GenericSkill.SkillOverridePriority.Contextual);
                            // Inferno is held at the stock it had right after use, with a zeroed
                            // stopwatch, so its cooldown cannot advance during the overheat.
                            Slots.special.stock=Mathf.Clamp(specialStockAfterUse,0,Slots.special.maxStock);
                            Slots.special.rechargeStopwatch=0;
                        }
                    }else {
                        if(Slots.primary){
                            Slots.primary.UnsetSkillOverride(gameObject,lockedPrimary,GenericSkill.SkillOverridePriority.Contextual);
                            // Overheat finished: primary Flamethrower is fully refuelled.
                            Slots.primary.stock=Slots.primary.maxStock;
                            Slots.primary.rechargeStopwatch=0f;
                            // Treat the fuel delay as already elapsed.
                            LastFire=Time.time-Mathf.Max(.05f,ConfigManager.Get(fuelDelay));
                        }
                        if(Slots.special){
                            Slots.special.UnsetSkillOverride(gameObject,lockedSpecial,GenericSkill.SkillOverridePriority.Contextual);
                            Slots.special.stock=Mathf.Clamp(specialStockAfterUse,0,Slots.special.maxStock);
                            // When the stock is full there is nothing to recharge, so the
                            // stopwatch is cleared; otherwise it resumes from the value saved when
                            // Inferno was used.
                            Slots.special.rechargeStopwatch=Slots.special.stock>=Slots.special.maxStock?0f:Mathf.Max(0,specialRechargeAfterUse);
                        }
                    }
                    lockoutApplied=overheated;
                }
                if(overheated){
                    // While overheated, lock primary as one-charge/no-firing and keep
                    // special disabled even after it was used before overheat began.
                    if(Slots.primary){Slots.primary.stock=1;Slots.primary.rechargeStopwatch=0;}
                    if(Slots.special) {Slots.special.stock=Mathf.Clamp(specialStockAfterUse,0,Slots.special.maxStock);Slots.special.rechargeStopwatch=0;}
                }
                // Fuel restocking is done here instead of by the slot's own recharge. Example with
                // defaults: 8 s delay, LastFire 3 s ago, 10 of 40 stocks left, so the stopwatch
                // shows 3. Once idle reaches 8, the stock becomes min(40, 10 + 40) = 40 and
                // LastFire resets.
                if(Slots.primary&&!Ready&&!overheated){
                    int max=Mathf.Max(1,ConfigManager.Get(fuelStocks));
                    if(Slots.primary.stock<max)
                    {
                        float period=Mathf.Max(.05f,ConfigManager.Get(fuelDelay));
                        float idle=Mathf.Max(0,Time.time-LastFire);
                        // While Flamethrower is the state of the primary machine, the stopwatch
                        // stays at zero, so no progress shows during firing. The delay counts from
                        // LastFire, which the state updates at the end of each cycle and on exit.
                        bool firingNow=EntityStateMachine.FindByCustomName(gameObject,PrimaryMachine)?.state is Flamethrower;
                        // Capped just under the period so the displayed cooldown approaches full
                        // without reaching the interval of the slot's own recharge.
                        Slots.primary.rechargeStopwatch=firingNow?0:Mathf.Min(period-.001f,idle);
                        if(idle>=period)
                        {
                            Slots.primary.stock=Mathf.Min(max,Slots.primary.stock+Mathf.Max(1,ConfigManager.Get(fuelRestock)));
                            // After each restock, the next restock waits a full delay again.
                            LastFire=Time.time;
                            Slots.primary.rechargeStopwatch=0;
                        }
                    }
                    else Slots.primary.rechargeStopwatch=0;
                }
                // Recharge the hidden stocks of whichever Flame Jet variant is not shown.
                if(overheated) AdvanceHiddenUtility(ref storedUtilityStock,ref storedUtilityRecharge,Mathf.Max(1,utility.baseMaxStock),Mathf.Max(.05f,ConfigManager.Get(jetCooldown)));
                else AdvanceHiddenUtility(ref hotStock,ref hotRecharge,2,Mathf.Max(.05f,ConfigManager.Get(jetHotCooldown)));
            }
            /// <summary>
            /// Advances a hidden charge counter by one fixed step and carries the remainder.
            /// Example: period 5 s, recharge 4.99 and a 0.02 s step gives 5.01, so the stock rises
            /// by one and 0.01 carries over. A full stock leaves the stopwatch untouched.
            /// </summary>
            private static void AdvanceHiddenUtility(ref int stock,ref float recharge,int max,float period)
            {
                if(stock>=max)return;
                recharge+=Time.fixedDeltaTime;
                while(recharge>=period && stock<max){recharge-=period;stock++;}
            }
            /// <summary>
            /// Moves Flame Jet charges between the visible slot and the hidden counters. Entering
            /// overheat saves the normal stock and shows the overheated copy's; leaving overheat
            /// does the reverse. Each variant therefore keeps its own charges and cooldown across
            /// swaps.
            /// </summary>
            private void SwapUtility(bool hot)
            {
                if(!Slots.utility)return;
                if(hot){
                    storedUtilityStock=Slots.utility.stock;storedUtilityRecharge=Slots.utility.rechargeStopwatch;
                    Slots.utility.SetSkillOverride(gameObject,hotUtility,GenericSkill.SkillOverridePriority.Contextual);
                    Slots.utility.stock=hotStock;Slots.utility.rechargeStopwatch=hotRecharge;
                }else{
                    hotStock=Slots.utility.stock;hotRecharge=Slots.utility.rechargeStopwatch;
                    Slots.utility.UnsetSkillOverride(gameObject,hotUtility,GenericSkill.SkillOverridePriority.Contextual);
                    Slots.utility.stock=storedUtilityStock;Slots.utility.rechargeStopwatch=storedUtilityRecharge;
                }
            }
        }
        /// <summary>
        /// Primary skill: waits for the wind-up, then fires in fuel cycles. Each cycle takes one
        /// primary stock on the authority, and HitCone applies the hits on the server. After a
        /// cycle it continues while the button is held and fuel remains, and otherwise returns to
        /// main. It also keeps the flame visual on the nozzle and the looping sound alive.
        /// </summary>
        public sealed class Flamethrower:BaseState
        {
            /// <summary>
            /// nextTick is the time within the current cycle of the next hit; flameVisualAge times
            /// the replacement of the native effect.
            /// </summary>
            private IncineratorController controller;private float nextTick,cycleElapsed,flameVisualAge;
            private float nextSoundRefresh;private bool firing;private GameObject flameVisual;private uint flameSoundId;
            public override void OnEnter()
            {
                base.OnEnter();controller=Controller(this);
                // Leaves straight away if there is no controller, if Inferno is charged, or if the
                // drone is overheated.
                if(!controller || !controller.CanFire){if(isAuthority)outer.SetNextStateToMain();return;}
                // Entering resets the fuel idle timer, so even a press that ends during the
                // wind-up delays the restock.
                controller.LastFire=Time.time;
                if(skillLocator&&skillLocator.primary)skillLocator.primary.rechargeStopwatch=0;
            }
            /// <summary>
            /// The flame sound is stopped and the end sound played only if a cycle actually
            /// started. The visual is destroyed, and LastFire is stamped so the fuel delay counts
            /// from now.
            /// </summary>
            public override void OnExit()
            {
                if(firing)
                {
                    if(flameSoundId!=0)AkSoundEngine.StopPlayingID(flameSoundId);
                    Util.PlaySound("Play_mage_R_end",gameObject);
                }
                if(flameVisual)Destroy(flameVisual);
                if(controller!=null)controller.LastFire=Time.time;base.OnExit();
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if(!controller || !controller.CanFire){if(isAuthority)outer.SetNextStateToMain();return;}
                if(!firing)
                {
                    // No fuel is spent until the wind-up has passed, so with the default 0.6 s a
                    // quick tap uses none.
                    if(fixedAge<Mathf.Max(.01f,ConfigManager.Get(windup)))return;
                    if(!skillLocator||!skillLocator.primary||skillLocator.primary.stock<=0){if(isAuthority)outer.SetNextStateToMain();return;}
                    // Only the authority spends the stock; HitCone itself does nothing off the
                    // server.
                    if(isAuthority)skillLocator.primary.stock--;
                    firing=true;cycleElapsed=0;nextTick=0;
                    flameSoundId=Util.PlaySound("Play_mage_R_start",gameObject);
                    nextSoundRefresh=Time.time+4.5f;
                    // The visual choice is read when firing begins. CreatePrimaryNativeFlames can
                    // return null, and in that case the replacement check below tries again on
                    // every tick.
                    flameVisual=ConfigManager.Get(useArtificerFlames)
                        ? CreatePrimaryNativeFlames(this)
                        : CreateContinuousFlames(this);
                    flameVisualAge=0;
                }
                if(ConfigManager.Get(useArtificerFlames))
                {
                    // The native effect is a timed particle burst, so it is
                    // replaced before its ~6 second lifetime expires.
                    flameVisualAge+=Time.fixedDeltaTime;
                    if(!flameVisual || flameVisualAge>=4f){GameObject replacement=CreatePrimaryNativeFlames(this);if(replacement){if(flameVisual)Destroy(flameVisual);flameVisual=replacement;flameVisualAge=0;}}
                }
                if(flameVisual)
                {
                    // The visual follows the aim on every tick. The update is skipped when the aim
                    // direction is close to zero, because LookRotation needs a direction.
                    Ray nozzleRay=GetAimRay();
                    if(nozzleRay.direction.sqrMagnitude>.0001f)flameVisual.transform.SetPositionAndRotation(FlameNozzlePosition(this,nozzleRay),Quaternion.LookRotation(nozzleRay.direction));
                }
                // Prevent the shared primary stocks from recharging while this
                // skill is actively held. The fuel delay starts after firing stops.
                if(skillLocator&&skillLocator.primary)skillLocator.primary.rechargeStopwatch=0;
                if(Time.time>=nextSoundRefresh)
                {
                    // The start sound is played again every 4 s, the first time after 4.5 s. The
                    // new instance starts before the old one stops, so there is no silent gap
                    // between them.
                    uint oldSoundId=flameSoundId;
                    flameSoundId=Util.PlaySound("Play_mage_R_start",gameObject);
                    if(oldSoundId!=0)AkSoundEngine.StopPlayingID(oldSoundId);
                    nextSoundRefresh=Time.time+4f;
                }
                float cycle=Mathf.Max(.05f,ConfigManager.Get(fuelCycle));cycleElapsed+=Time.fixedDeltaTime;
                // Hits per cycle scale with attack speed. Example: a 0.5 s cycle with 5 hits at
                // 150% attack speed gives 7.5 ticks and a 0.0667 s interval. Hits land at 0,
                // 0.0667 and so on up to 0.4667, which is 8 hits, because the loop stops once
                // nextTick reaches the cycle length. At 100% the count is 5.
                float ticks=Mathf.Max(1,ConfigManager.Get(fireTicks)*Mathf.Max(.01f,attackSpeedStat));
                float interval=cycle/ticks;
                while(nextTick<cycle&&cycleElapsed>=nextTick){
                    HitCone(this,ConfigManager.Get(fireRange),55,ConfigManager.Get(fireDamage)/100f,ConfigManager.Get(fireProc),ConfigManager.Get(fireBurn),0);
                    nextTick+=interval;
                }
                // When the cycle ends, the next one starts only if the button is still down and
                // fuel is left. Any time that ran past the end of the old cycle is dropped.
                if(cycleElapsed<cycle)return;
                controller.LastFire=Time.time;
                if(inputBank&&inputBank.skill1.down&&skillLocator&&skillLocator.primary&&skillLocator.primary.stock>0)
                {
                    if(isAuthority)skillLocator.primary.stock--;
                    cycleElapsed=0;nextTick=0;
                }
                else if(isAuthority)outer.SetNextStateToMain();
            }
            public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        }

        /// <summary>
        /// Search object and dedupe set reused by HitCone. They are static, so every caller shares
        /// them, and they are cleared on each call.
        /// </summary>
        private static readonly RoR2.BullseyeSearch flameSearch=new RoR2.BullseyeSearch();
        private static readonly HashSet<HealthComponent> flameHit=new HashSet<HealthComponent>();
         /// <summary>
         /// Applies Burn for the configured Ignite duration, floored at 0.1 s, on the server only.
         /// StrengthenBurnUtils may upgrade the DoT from the attacker's inventory before it is
         /// inflicted.
         /// </summary>
         private static void ApplyTimedBurn(GameObject attacker,GameObject victim)
        {
            if(!(NetworkServer.active&&attacker&&victim))return;
            InflictDotInfo dot=new InflictDotInfo{attackerObject=attacker,victimObject=victim,dotIndex=DotController.DotIndex.Burn,duration=Mathf.Max(.1f,ConfigManager.Get(fireBurnDuration)),damageMultiplier=1};
            CharacterBody body=attacker.GetComponent<CharacterBody>();
            if(body&&body.inventory)StrengthenBurnUtils.CheckDotForUpgrade(body.inventory,ref dot);
            DotController.InflictDot(ref dot);
        }
        /// <summary>
        /// Server-only cone damage along the aim ray. It finds enemy hurt boxes within the radius
        /// and within half of the given full angle, and hits each health component once. Each hit
        /// fires on-hit effects, rolls Ignite, and can push the target away. It also ignites oil
        /// pools in the cone when the ignite chance is positive.
        /// </summary>
        private static void HitCone(BaseState state,float radius,float angle,float coefficient,float proc,float igniteChance,float push)
        {
            if(!(NetworkServer.active&&state.characterBody&&state.characterBody.teamComponent))return;
            Ray ray=state.GetAimRay();
            // Targets every team except neutral and the attacker's own.
            TeamMask mask=TeamMask.allButNeutral;mask.RemoveTeam(state.characterBody.teamComponent.teamIndex);
            flameSearch.searchOrigin=ray.origin;
            flameSearch.searchDirection=ray.direction;
            flameSearch.maxDistanceFilter=Mathf.Max(.1f,radius);
            flameSearch.maxAngleFilter=Mathf.Clamp(angle*.5f,0,180);
            flameSearch.teamMaskFilter=mask;
            flameSearch.sortMode=BullseyeSearch.SortMode.Distance;
            // Line of sight is not checked, so targets behind walls within range are also hit.
            flameSearch.filterByLoS=false;
            flameSearch.filterByDistinctEntity=true;
            flameSearch.RefreshCandidates();
            flameSearch.FilterOutGameObject(state.gameObject);
            flameHit.Clear();
            // Ignite oil pools inside the cone.
            if(igniteChance>0)IgniteNativeOil(ray.origin,ray.direction,radius,angle*.5f);
            foreach(HurtBox candidate in flameSearch.GetResults())
            {
                HealthComponent hc=candidate?candidate.healthComponent:null;
                // A body with several hurt boxes shows up several times in the results; adding it
                // to flameHit lets only the first one count.
                if(!hc||!hc.alive||!flameHit.Add(hc))continue;CharacterBody hit=hc.body;if(!hit)continue;
                Vector3 pushDirection=hit.corePosition-state.characterBody.corePosition;
                // The ignite chance is in percent: 50 passes when Random.value is below 0.5. Flame
                // Jet passes 100.
                bool igniteThisHit=UnityEngine.Random.value*100f<igniteChance;
                DamageInfo d=new DamageInfo{attacker=state.gameObject,inflictor=state.gameObject,damage=state.damageStat*coefficient,procCoefficient=Mathf.Max(0,proc),crit=Util.CheckRoll(state.characterBody.crit,state.characterBody.master),position=hit.corePosition,damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Primary)};
                hc.TakeDamage(d);GlobalEventManager.instance.OnHitEnemy(d,hc.gameObject);
                if(igniteThisHit)ApplyTimedBurn(state.gameObject,hc.gameObject);
                // The push points from the drone's centre to the target, plus 15% of the force
                // upward; Flame Jet's force of 35 adds 5.25 upward. Flamethrower passes 0 and
                // never pushes.
                if(push>0&&hit.characterMotor&&pushDirection.sqrMagnitude>.001f)hit.characterMotor.ApplyForce(pushDirection.normalized*push+Vector3.up*push*.15f,true,true);
            }
        }
        /// <summary>
        /// Reads a field, or a property without index parameters, by name through reflection. It
        /// walks up the base types because DeclaredOnly sees the members of one type at a time,
        /// which is how private members of base classes are found. It returns null for a null owner
        /// or when nothing matches, so chained calls fall through to null.
        /// </summary>
        private static object ReadMember(object owner,string name)
        {
            if(owner==null)return null;
            for(Type t=owner.GetType();t!=null;t=t.BaseType)
            {
                FieldInfo f=t.GetField(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                if(f!=null)return f.GetValue(owner);
                PropertyInfo p=t.GetProperty(name,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.DeclaredOnly);
                if(p!=null&&p.GetIndexParameters().Length==0)return p.GetValue(owner,null);
            }
            return null;
        }
        /// <summary>
        /// Finds the Artificer flamethrower effect prefab. It reads the serialized fields of loaded
        /// EntityStateConfiguration assets whose name contains Mage.Weapon.Flamethrower and looks
        /// for the flamethrowerEffectPrefab field. The result is cached once found. Until then each
        /// call scans again, but the warnings are logged only once.
        /// </summary>
        private static GameObject FindArtificerFlameEffect()
        {
            if(artificerFlameEffect)return artificerFlameEffect;
            try
            {
                foreach(EntityStateConfiguration config in Resources.FindObjectsOfTypeAll<EntityStateConfiguration>())
                {
                    if(!config || !config.name.Contains("Mage.Weapon.Flamethrower"))continue;
                    object collection=ReadMember(config,"serializedFieldsCollection");
                    IEnumerable fields=ReadMember(collection,"serializedFields") as IEnumerable;
                    if(fields==null)continue;
                    foreach(object field in fields)
                    {
                        if(!string.Equals(ReadMember(field,"fieldName") as string,"flamethrowerEffectPrefab",StringComparison.Ordinal))continue;
                        object value=ReadMember(field,"fieldValue");
                        GameObject effect=ReadMember(value,"objectValue") as GameObject;
                        if(effect)return artificerFlameEffect=effect;
                    }
                }
            }
            catch(Exception e)
            {
                if(!warnedMissingNativeFlame)RaldaLio.Log.Warning("Incinerator: failed to inspect Artificer Flamethrower config: "+e);
            }
            if(!warnedMissingNativeFlame)
            {
                warnedMissingNativeFlame=true;
                RaldaLio.Log.Warning("Incinerator: Artificer flamethrowerEffectPrefab not yet available in loaded EntityStateConfiguration assets; suppressing custom M1 particle spam.");
            }
            return null;
        }
        /// <summary>
        /// Finds a supported particle material for the custom flame visuals in three passes: the
        /// Artificer effect, then fire-like renderers on a few body prefabs, then any loaded
        /// fire-like renderer. The first match is cached. The search runs only once, so a miss is
        /// permanent.
        /// </summary>
        private static Material GetFlameMaterial()
        {
            if(flameMaterial)return flameMaterial;
            if(visualShaderChecked)return null;
            visualShaderChecked=true;
            GameObject source=FindArtificerFlameEffect();
            if(source)foreach(ParticleSystemRenderer renderer in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {Material m=renderer.sharedMaterial; if(m&&m.shader&&m.shader.isSupported)return flameMaterial=m;}
            // Prefer a flame material from body prefabs already loaded by the game.
            string[] names={"FlameDroneBody","MageBody","LemurianBody","GreaterWispBody"};
            foreach(string name in names)
            {
                GameObject prefab=BodyCatalog.FindBodyPrefab(name);if(!prefab)continue;
                // A renderer is accepted only when its name or its material name mentions fire,
                // flame or burn.
                foreach(ParticleSystemRenderer renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {Material m=renderer.sharedMaterial;if(m&&m.shader&&m.shader.isSupported){string label=(renderer.name+" "+m.name).ToLowerInvariant();if(label.Contains("fire")||label.Contains("flame")||label.Contains("burn")){flameMaterial=m;return flameMaterial;}}}
            }
            // Last resort: any loaded particle renderer whose name/material looks
            // like a vanilla fire/flame effect, not random coloured boxes.
            foreach(ParticleSystemRenderer renderer in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
            {if(!renderer)continue;Material m=renderer.sharedMaterial;if(m&&m.shader&&m.shader.isSupported){string label=(renderer.name+" "+m.name).ToLowerInvariant();if(label.Contains("fire")||label.Contains("flame"))return flameMaterial=renderer.sharedMaterial;}}
            return null;
        }
        /// <summary>
        /// Spawns a short one-off flame burst. When the Artificer effect is available and there is
        /// no reach and no smoke, it instantiates that effect for 0.35 s. Otherwise it builds a
        /// particle system, emits count particles at once and destroys it after 1.1 s. A positive
        /// reach gives a fast burst that covers that many metres, and smoke swaps the fire colours
        /// for grey.
        /// </summary>
        private static void FlameVisual(BaseState state,float size=1,float angle=26,int count=14,float speed=18,Vector3? origin=null,Vector3? direction=null,float reach=0,bool smoke=false)
        {
            if(!state.gameObject) return;
            Ray ray=state.GetAimRay();
            GameObject source=FindArtificerFlameEffect();
            if(source && reach<=0 && !smoke)
            {
                Vector3 d=direction??ray.direction;
                if(d.sqrMagnitude>.001f)
                {GameObject burst=UnityEngine.Object.Instantiate(source,origin??ray.origin+d.normalized*.8f,Quaternion.LookRotation(d.normalized));UnityEngine.Object.Destroy(burst,.35f);return;}
            }
            Vector3 dir=direction??ray.direction;if(dir.sqrMagnitude<.001f)dir=state.transform.forward;
            Vector3 pos=origin??ray.origin+dir.normalized*1.1f;
            GameObject visual=new GameObject("MELREVEX Incinerator Flame VFX");visual.transform.position=pos;visual.transform.rotation=Quaternion.LookRotation(dir.normalized);
            ParticleSystem particles=visual.AddComponent<ParticleSystem>();particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=particles.main;
            main.loop=false;main.duration=.45f;
            // Inferno explosion: fast, long-range burst driven by `reach` metres.
            // Regular Flame Jet (reach<=0) keeps its original tiny close range.
            float explosionRange = reach>0 ? Mathf.Max(2f,reach) : 0f;
            // Example: Inferno's reach of 40 gives a range of 40, a speed of max(28, 48) = 48 m/s
            // and a lifetime of 40/48 = 0.83 s, so particles travel about the blast radius. A
            // reach of 5 gives a speed of 28 and a lifetime of 0.18 s.
            float explosionSpeed = reach>0 ? Mathf.Max(28f,explosionRange*1.2f) : speed;
            float explosionLife = reach>0 ? explosionRange/explosionSpeed : .38f;
            main.startLifetime=reach>0?new ParticleSystem.MinMaxCurve(explosionLife*.88f,explosionLife*1.08f):new ParticleSystem.MinMaxCurve(.16f,.38f);
            main.startSpeed=reach>0?new ParticleSystem.MinMaxCurve(explosionSpeed*.95f,explosionSpeed*1.05f):new ParticleSystem.MinMaxCurve(speed*.6f,speed);
            main.startSize=reach>0?new ParticleSystem.MinMaxCurve(.5f*size,1.4f*size):new ParticleSystem.MinMaxCurve(.25f*size,.9f*size);
            main.startColor=smoke
                ?new ParticleSystem.MinMaxGradient(new Color(.28f,.28f,.28f,.75f),new Color(.55f,.49f,.43f,.45f))
                :new ParticleSystem.MinMaxGradient(new Color(1,.35f,.035f,1),new Color(1,.82f,.12f,1));
            // World simulation leaves particles where they were emitted. The particle cap is twice
            // the requested count, and at least 32.
            main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=Mathf.Max(32,count*2);main.playOnAwake=false;
            var emission=particles.emission;
            // Continuous emission is off; particles come only from the single Emit call below.
            emission.enabled=false;
            var shape=particles.shape;
            // Long-reach bursts use a narrow 3 degree cone; other bursts use the passed angle,
            // limited to 0..85.
            shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=Mathf.Clamp(reach>0?3f:angle,0,85);shape.radius=.15f*size;
            ParticleSystemRenderer renderer=visual.GetComponent<ParticleSystemRenderer>();
            Material material=GetFlameMaterial();
            // When no material was found, the renderer is switched off, so the burst is invisible
            // instead of being drawn with a default material.
            if(material)renderer.sharedMaterial=material;else renderer.enabled=false;
            particles.Play();particles.Emit(Mathf.Max(1,count));UnityEngine.Object.Destroy(visual,1.1f);
        }
        /// <summary>
        /// Uses the model's MuzzleCenter child when there is one, and otherwise a point 0.8 m along
        /// the aim.
        /// </summary>
        private static Vector3 FlameNozzlePosition(BaseState state,Ray aim)
        {
            ModelLocator locator=state.gameObject.GetComponent<ModelLocator>();
            Transform model=locator?locator.modelTransform:null;
            ChildLocator children=model?model.GetComponent<ChildLocator>():null;
            Transform nozzle=children?children.FindChild("MuzzleCenter"):null;
            return nozzle?nozzle.position:aim.origin+aim.direction.normalized*.8f;
        }
        /// <summary>
        /// Instantiates the Artificer flame effect at the nozzle for continuous use, and returns
        /// null when the effect is unavailable. Its duration is stretched to 30 s and each particle
        /// system is capped at 90 particles, which bounds its cost while Flamethrower replaces it
        /// every 4 s.
        /// </summary>
        private static GameObject CreatePrimaryNativeFlames(BaseState state)
        {
            GameObject source=FindArtificerFlameEffect();if(!source)return null;
            Ray aim=state.GetAimRay();
            GameObject stream=UnityEngine.Object.Instantiate(source,FlameNozzlePosition(state,aim),Quaternion.LookRotation(aim.direction));
            ScaleParticleSystemDuration duration=stream.GetComponent<ScaleParticleSystemDuration>();
            if(duration)duration.newDuration=30f;
            // Keep replication cost fixed; the Flamethrower state replaces this
            // object repeatedly before the vanilla particle lifetime elapses.
            foreach(ParticleSystem particle in stream.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main=particle.main;
                main.maxParticles=Mathf.Min(main.maxParticles,90);
            }
            return stream;
        }
        /// <summary>
        /// Builds the lightweight stream used when the Artificer visuals are off. At 83 to 100 m/s
        /// with a 0.30 to 0.39 s lifetime, particles travel about 25 to 39 m, close to the 30 m
        /// default range. At 75 per second with that lifetime, fewer than 30 are alive at once,
        /// below the 144 cap. The caller destroys it.
        /// </summary>
        private static GameObject CreateContinuousFlames(BaseState state)
        {
            // A looping cone emitter that follows the nozzle while firing.
            Ray ray=state.GetAimRay();
            GameObject stream=new GameObject("MELREVEX Continuous Incinerator Flame");
            stream.transform.SetPositionAndRotation(FlameNozzlePosition(state,ray),Quaternion.LookRotation(ray.direction));
            ParticleSystem particles=stream.AddComponent<ParticleSystem>();
            particles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main=particles.main;
            main.loop=true;main.duration=1f;main.startLifetime=new ParticleSystem.MinMaxCurve(.30f,.39f);
            main.startSpeed=new ParticleSystem.MinMaxCurve(83f,100f);main.startSize=new ParticleSystem.MinMaxCurve(.55f,1.05f);
            main.startColor=new ParticleSystem.MinMaxGradient(new Color(1,.26f,.025f,.90f),new Color(1,.80f,.11f,.90f));
            main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=144;main.playOnAwake=false;
            ParticleSystem.EmissionModule emission=particles.emission;emission.enabled=true;emission.rateOverTime=75f;
            ParticleSystem.ShapeModule shape=particles.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=2.5f;shape.radius=.10f;
            ParticleSystemRenderer renderer=stream.GetComponent<ParticleSystemRenderer>();
            Material material=GetFlameMaterial();
            if(material)renderer.sharedMaterial=material;else renderer.enabled=false;
            particles.Play();
            return stream;
        }
        /// <summary>
        /// Server-only: ignites every unfrozen oil pool of both oil controller types whose position
        /// lies inside the cone. It is throttled by the shared nextOilIgniteScan, so for half a
        /// second after a scan, calls from any source do nothing, including those from Explode.
        /// </summary>
        private static void IgniteNativeOil(Vector3 origin,Vector3 direction,float range,float halfAngle)
        {
            if(!NetworkServer.active||Time.time<nextOilIgniteScan)return;
            nextOilIgniteScan=Time.time+.5f;
            // A direction close to zero falls back to world forward, so the angle test has an
            // axis.
            OilCone cone=new OilCone{origin=origin,halfAngle=halfAngle,sqrRange=range*range,forward=direction.sqrMagnitude>.0001f?direction.normalized:Vector3.forward};
            foreach(OilController controller in UnityEngine.Object.FindObjectsOfType<OilController>())
            {
                if(!controller||controller.isFrozen||!InsideCone(controller.transform.position,ref cone))continue;
                controller.IgniteOil(false);
            }
            foreach(OilStateController controller in UnityEngine.Object.FindObjectsOfType<OilStateController>())
            {
                if(!controller||controller.IsFrozen||!InsideCone(controller.transform.position,ref cone))continue;
                controller.IgniteOil(false);
            }
        }
        /// <summary>
        /// Plays a sound event and logs a warning when the sound engine returns id 0, meaning the
        /// event was not accepted. The id is returned so callers can stop looping sounds.
        /// </summary>
        private static uint PlayInfernoSound(string eventName,GameObject emitter)
        {
            uint id=Util.PlaySound(eventName,emitter);
            if(id==0)RaldaLio.Log.Warning("Incinerator Inferno: sound not accepted by Wwise: "+eventName+" (emitter="+(emitter?emitter.name:"null")+"). Check that Railgunner's sound bank is loaded.");
            return id;
        }
        /// <summary>
        /// Returns the cached glaze clone, building it on first use from the CHEF Glaze projectile;
        /// it returns null while that prefab is missing. The clone is registered for networking,
        /// and the added component spawns oil on impact.
        /// </summary>
        private static GameObject FindChefGlazeProjectile()
        {
            if(droneGlazeProjectile)return droneGlazeProjectile;
            GameObject chef=EntityStates.Chef.Glaze.projectilePrefab;
            if(!chef)return null;
            // The clone keeps the Glaze projectile components; the impact
            // bridge adds the oil pool.
            droneGlazeProjectile=PrefabAPI.InstantiateClone(chef,"MELREVEXIncineratorFuelGlazeWithOil",true);
            droneGlazeProjectile.AddComponent<DroneGlazeOilImpact>();
            return droneGlazeProjectile;
        }
        /// <summary>
        /// Impact hook on the glaze clone. On the server, at the first impact, it fires CHEF's
        /// oil-pool projectile at the ground below the impact point. The pool is owned by the
        /// glob's owner and uses the glob's damage and crit.
        /// </summary>
        private sealed class DroneGlazeOilImpact:MonoBehaviour,IProjectileImpactBehavior
        {
            /// <summary>
            /// Each glob instance spawns at most one pool, even if it reports several impacts.
            /// </summary>
            private bool spawned;
            public void OnProjectileImpact(ProjectileImpactInfo impact)
            {
                if(spawned||!NetworkServer.active)return;spawned=true;
                GameObject pool=EntityStates.Chef.OilSpillBase.projectilePrefab;
                if(!pool){if(!warnedOilPrefab){warnedOilPrefab=true;RaldaLio.Log.Warning("Incinerator: CHEF oil-pool projectile prefab is unavailable; Glaze impact cannot create a damaging pool.");}return;}
                ProjectileController controller=GetComponent<ProjectileController>();
                if(!controller||!controller.owner)return;
                Vector3 position=transform.position;
                // Casts from 2 m above the impact straight down, up to 14 m, against world
                // geometry, and uses the hit point so pools land on the floor. With no hit, the
                // impact point itself is used.
                if(Physics.Raycast(position+Vector3.up*2,Vector3.down,out RaycastHit hit,14,RoR2.LayerIndex.world.mask))position=hit.point;
                ProjectileDamage damage=GetComponent<ProjectileDamage>();
                // Fire the oil pool as a normal projectile owned by the drone.
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo{projectilePrefab=pool,position=position,rotation=Quaternion.identity,owner=controller.owner,damage=damage?damage.damage:0,crit=damage&&damage.crit,force=0,damageTypeOverride=DamageTypeCombo.GenericUtility});
            }
        }
        /// <summary>
        /// Secondary skill: on the authority it fires glazeCount globs, one every 0.075 s, fanned
        /// horizontally across glazeSpread, then returns to main. With 7 globs the last one fires
        /// at 0.525 s.
        /// </summary>
        public sealed class FuelGlaze:BaseState
        {
            private int fired;private float fireTimer;private bool warnedMissing;
            public override void OnEnter()
            {
                base.OnEnter();StartAimMode(2);
                if(EntityStates.Chef.Glaze.effectPrefab)EffectManager.SpawnEffect(EntityStates.Chef.Glaze.effectPrefab,new EffectData{origin=GetAimRay().origin,rotation=Quaternion.LookRotation(GetAimRay().direction)},false);
            }
            public override void FixedUpdate()
            {
                // Only the authority launches projectiles.
                base.FixedUpdate();if(!isAuthority)return;
                int count=Mathf.Max(1,ConfigManager.Get(glazeCount));fireTimer+=Time.fixedDeltaTime;
                // Catch up if a frame hitch exceeds one 0.075s glob interval.
                while(fired<count&&fireTimer>=.075f){fireTimer-=.075f;FireGlob(count);fired++;}
                if(fired>=count)outer.SetNextStateToMain();
            }
            private void FireGlob(int count)
            {
                GameObject projectile=FindChefGlazeProjectile();
                if(!projectile)
                {
                    if(!warnedMissing)
                    {
                        warnedMissing=true;
                        UnityEngine.Debug.LogWarning("[sybeVia] Incinerator Glaze: vanilla CHEF projectilePrefab is null; check content registration.");
                    }
                    return;
                }
                Ray ray=GetAimRay();
                // Spreads the globs evenly from one edge of the fan to the other. Example: 7 globs
                // across 24 degrees puts glob 0 at -12, glob 3 at 0 and glob 6 at +12, 4 degrees
                // apart. A single glob goes straight ahead.
                float yaw=count<=1?0:(fired/(float)(count-1)-.5f)*ConfigManager.Get(glazeSpread);
                // The tilt axis is horizontal and perpendicular to the aim. When aiming almost
                // straight up or down the cross product vanishes, so world right is used instead.
                Vector3 pitchAxis=Vector3.Cross(Vector3.up,ray.direction);if(pitchAxis.sqrMagnitude<.01f)pitchAxis=Vector3.right;
                // Yaw around world up is applied on top of an 8 degree tilt about that axis.
                Vector3 dir=Quaternion.AngleAxis(yaw,Vector3.up)*Quaternion.AngleAxis(-8,pitchAxis.normalized)*ray.direction;
                // Each glob spawns 1.5 m ahead of the aim origin and deals glazeDamage percent of
                // the damage stat; at the default 150%, a damage stat of 12 gives 18 per glob.
                FireProjectileInfo info=new FireProjectileInfo{projectilePrefab=projectile,position=ray.origin+ray.direction*1.5f,rotation=Util.QuaternionSafeLookRotation(dir),owner=gameObject,damage=damageStat*ConfigManager.Get(glazeDamage)/100f,force=0,crit=RollCrit(),damageTypeOverride=new DamageTypeCombo(DamageType.ApplyWetOnSecondHit,DamageTypeExtended.Generic,DamageSource.Secondary)};
                ProjectileManager.instance.FireProjectile(info);
                string sound=EntityStates.Chef.Glaze.attackSoundString;
                // Uses CHEF Glaze's attack sound when it has one, and otherwise a fallback
                // oil-spill launch sound.
                if(!string.IsNullOrEmpty(sound))Util.PlaySound(sound,gameObject);
                else Util.PlaySound("Play_Chef_Utility_OilSpill_Launch",gameObject);
            }
        }
        /// <summary>
        /// Utility skill: a single cone blast plus backward recoil, ending after 0.55 s. While
        /// overheated it deals no damage, shows a smoke visual and uses weaker recoil.
        /// </summary>
        public sealed class FlameJet:BaseState
        {
            /// <summary>
            /// recoilDirection is opposite to the aim; remainingKinematicTravel is the number of
            /// metres still to move the transform directly.
            /// </summary>
            private Vector3 recoilDirection;private float remainingKinematicTravel;
            public override void OnEnter()
            {
                base.OnEnter();IncineratorController hotController=Controller(this);bool hot=hotController!=null&&hotController.Overheated;
                Ray ray=GetAimRay();
                // No blast damage or knockback while overheated.
                if(!hot)HitCone(this,ConfigManager.Get(jetRange),ConfigManager.Get(jetAngle),ConfigManager.Get(jetDamage)/100f,ConfigManager.Get(jetProc),100f,ConfigManager.Get(jetForce));
                // The last charge gives a stronger backward thrust.
                if(isAuthority)
                {
                    // Reads the slot's current stock; when none is left, so the last charge was
                    // just used, the thrust is multiplied by 1.25.
                    int remainingCharges=skillLocator&&skillLocator.utility?skillLocator.utility.stock:0;
                    float chargeBoost=remainingCharges<=0?1.25f:1f;
                    // Example with defaults: 2400 normally; 2400 x 0.6 = 1440 while overheated, or
                    // 1800 on the last charge.
                    float force=ConfigManager.Get(jetSelfForce)*(hot?ConfigManager.Get(jetHotMultiplier)/100f:1)*chargeBoost;
                    Vector3 recoil=-(ray.direction.normalized);recoilDirection=recoil;
                    Rigidbody rigidbody=gameObject.GetComponent<Rigidbody>()??gameObject.GetComponentInChildren<Rigidbody>();
                    // Besides physical velocity and motor force, move the drone along the
                    // recoil over the next frames and push PseudoCharacterMotor's velocityAuthority.
                    remainingKinematicTravel=Mathf.Clamp(force/160f,8,24);
                    // Kinematic travel is force/160, clamped to 8..24 m: a force of 2400 gives 15
                    // m and 1440 gives 9 m. A non-kinematic rigidbody also gains force/mass,
                    // clamped to 28..72 m/s, along the recoil.
                    if(rigidbody && !rigidbody.isKinematic)
                        rigidbody.velocity += recoil * Mathf.Clamp(force/Mathf.Max(1,rigidbody.mass),28,72);
                    // The motor force is 1.35 times the recoil force.
                    if(characterMotor)characterMotor.ApplyForce(recoil*force*1.35f,true,true);
                    // PseudoCharacterMotor is found by type name, and its velocityAuthority
                    // property is changed through reflection. When the property can be read and
                    // written, 34 m/s along the recoil is added, and exceptions are ignored.
                    Component motor=gameObject.GetComponent("PseudoCharacterMotor");
                    if(motor){
                        PropertyInfo property=motor.GetType().GetProperty("velocityAuthority",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                        if(property!=null&&property.CanRead&&property.CanWrite){try{property.SetValue(motor,(Vector3)property.GetValue(motor,null)+recoil*34,null);}catch{}}
                    }
                }
                // Visual: 65 fire particles at size 1.5 normally, or 28 smoke particles at size
                // 1.1 when overheated, with half the jet angle as the cone width.
                FlameVisual(this,hot?1.10f:1.5f,ConfigManager.Get(jetAngle)*.5f,hot?28:65,hot?12:25,smoke:hot);
                Util.PlaySound(hot?RemoteIncineratorDrone.InfernoReadySound:"Play_mage_m1_shoot",gameObject);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if(isAuthority && remainingKinematicTravel>0)
                {
                    // Moves up to 75 m/s worth of distance per tick and stops 0.25 m short of
                    // world geometry. The remaining distance drops by at least a full step even
                    // when blocked, so the movement ends instead of stalling; 15 m takes 0.2 s.
                    float travel=Mathf.Min(remainingKinematicTravel,75*Time.fixedDeltaTime);
                    Vector3 start=transform.position;
                    if(Physics.Raycast(start,recoilDirection,out RaycastHit barrier,travel+.25f,RoR2.LayerIndex.world.mask))travel=Mathf.Max(0,barrier.distance-.25f);
                    transform.position=start+recoilDirection*travel;
                    remainingKinematicTravel-=Mathf.Max(travel,75*Time.fixedDeltaTime);
                }
                // The state ends at 0.55 s, however much travel remains.
                if(isAuthority&&fixedAge>=.55f)outer.SetNextStateToMain();
            }
        }
        /// <summary>
        /// Special skill: charges for infernoCharge divided by attack speed, then sets Ready, so
        /// the controller swaps the primary to Detonate. A detonation window of the same length
        /// follows, and if it runs out the state detonates itself. The state exits once the drone
        /// is overheated, which is how a Detonate press ends it.
        /// </summary>
        public sealed class Inferno:BaseState
        {
            private bool charged;private float fullChargeTime;private bool autoTriggered;private uint chargingSoundId,holdingSoundId,fireIdleSoundId;
            public override void OnEnter()
            {
                // Example: a 2 s charge at 200% attack speed takes 1 s, followed by a 1 s window,
                // so auto-detonation happens 2 s after entry.
                base.OnEnter();fullChargeTime=Mathf.Max(.05f,ConfigManager.Get(infernoCharge)/Mathf.Max(.01f,attackSpeedStat));
                RemoteDroneSkills.ChargeDisplay(this,0,false);
                IncineratorController controller=Controller(this);if(controller!=null)controller.MarkSpecialUsed();
                chargingSoundId=PlayInfernoSound(InfernoChargeSound,gameObject);
            }
            public override void FixedUpdate()
            {
                base.FixedUpdate();IncineratorController controller=Controller(this);
                // TryDetonate starts the overheat, so after a Detonate press this check ends the
                // state on the next tick.
                if(!controller||controller.Overheated){if(isAuthority)outer.SetNextStateToMain();return;}
                if(!charged)
                {
                    RemoteDroneSkills.ChargeDisplay(this,Mathf.Clamp01(fixedAge/fullChargeTime),false);
                    if(fixedAge<fullChargeTime)return;
                    charged=true;if(chargingSoundId!=0){AkSoundEngine.StopPlayingID(chargingSoundId);chargingSoundId=0;}
                    // On its next FixedUpdate, the controller reacts to Ready by saving the fuel
                    // and applying the Detonate override.
                    controller.Ready=true;
                    PlayInfernoSound(InfernoReadySound,gameObject);
                    holdingSoundId=PlayInfernoSound(InfernoHoldSound,gameObject);
                    fireIdleSoundId=PlayInfernoSound("Play_mage_R_start",gameObject);
                }
                // Time since full charge; the detonation window is as long as the charge time.
                float detonationAge=fixedAge-fullChargeTime;
                // The second bar counts down the detonation window; detonate automatically when it runs out.
                RemoteDroneSkills.ChargeDisplay(this,1-Mathf.Clamp01(detonationAge/fullChargeTime),true);
                if(detonationAge<fullChargeTime||autoTriggered)return;
                autoTriggered=true;
                // autoTriggered limits this to one attempt, and TryDetonate refuses if a Detonate
                // press has already gone off.
                if(controller.TryDetonate())Explode(this);
                if(isAuthority)outer.SetNextStateToMain();
            }
            /// <summary>
            /// Stops any loop still playing and plays its matching stop or end sound, then hides
            /// the charge display.
            /// </summary>
            public override void OnExit()
            {
                if(chargingSoundId!=0)AkSoundEngine.StopPlayingID(chargingSoundId);
                if(holdingSoundId!=0){PlayInfernoSound(InfernoStopHoldSound,gameObject);AkSoundEngine.StopPlayingID(holdingSoundId);holdingSoundId=0;}
                if(fireIdleSoundId!=0){PlayInfernoSound("Play_mage_R_end",gameObject);AkSoundEngine.StopPlayingID(fireIdleSoundId);fireIdleSoundId=0;}
                RemoteDroneSkills.HideCharge(this);base.OnExit();
            }
            public override InterruptPriority GetMinimumInterruptPriority()=>InterruptPriority.PrioritySkill;
        }
        /// <summary>
        /// Activation state of the locked skills; it returns to main at once.
        /// </summary>
        public sealed class OverheatedLockout:BaseState
        {
            public override void OnEnter(){base.OnEnter();if(isAuthority)outer.SetNextStateToMain();}
        }
        /// <summary>
        /// Primary skill while Inferno is Ready: runs the explosion if the controller accepts the
        /// detonation, then leaves on the next tick either way.
        /// </summary>
        public sealed class Detonate:BaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();IncineratorController controller=Controller(this);
                if(!controller||!controller.TryDetonate())return;
                Explode(this);
            }
            public override void FixedUpdate(){base.FixedUpdate();if(isAuthority)outer.SetNextStateToMain();}
        }
        /// <summary>
        /// Inferno detonation at the drone's centre. On the server it fires a BlastAttack without
        /// falloff, then ignites each live non-allied body in the sphere once. It also ignites oil
        /// in every direction, draws a ring of 48 long flame bursts and an upward plume, and plays
        /// the explosion sounds.
        /// </summary>
        private static void Explode(BaseState state)
        {
            CharacterBody body=state.characterBody;if(!body||!body.teamComponent)return;
            Vector3 position=body.corePosition;float radius=Mathf.Max(.1f,ConfigManager.Get(infernoRadius));
            // There is no falloff, so every enemy in the radius takes the full 3000% by default.
            if(NetworkServer.active)new BlastAttack{attacker=state.gameObject,inflictor=state.gameObject,teamIndex=body.teamComponent.teamIndex,position=position,radius=radius,baseDamage=state.damageStat*ConfigManager.Get(infernoDamage)/100f,crit=Util.CheckRoll(body.crit,body.master),procCoefficient=ConfigManager.Get(infernoProc),falloffModel=BlastAttack.FalloffModel.None,damageType=new DamageTypeCombo(DamageType.Generic,DamageTypeExtended.Generic,DamageSource.Special),attackerFiltering=AttackerFiltering.NeverHitSelf}.Fire();
            // The blast itself does not burn. Apply the Ignite explicitly, with
            // burn upgrades from the drone's inventory.
            if(NetworkServer.active){
                HashSet<HealthComponent> blasted=new HashSet<HealthComponent>();
                Collider[] nearby=Physics.OverlapSphere(position,radius);
                // Dedupes by health component because a body can own several colliders, and skips
                // targets on the drone's own team.
                foreach(Collider col in nearby){HurtBox hurtBox=col.GetComponent<HurtBox>()??col.GetComponentInParent<HurtBox>();HealthComponent target=hurtBox?hurtBox.healthComponent:null;if(!target||!target.alive||!blasted.Add(target)||!target.body||!target.body.teamComponent)continue;if(target.body.teamComponent.teamIndex==body.teamComponent.teamIndex)continue;ApplyTimedBurn(state.gameObject,target.body.gameObject);}
            }
            // A half angle of 180 makes InsideCone accept every direction within the radius; the
            // shared half-second oil throttle still applies.
            IgniteNativeOil(position,Vector3.up,radius,180);
            // The spokes are 7.5 degrees apart (360/48) with a slight upward tilt. Reach is the
            // blast radius, so each burst travels out to it.
            for(int i=0;i<48;i++){float angle=Mathf.PI*2*i/48;Vector3 dir=new Vector3(Mathf.Cos(angle),.08f,Mathf.Sin(angle)).normalized;FlameVisual(state,1.7f,10,45,radius*2.3f,origin:position,direction:dir,reach:radius);}
            // Reach is 0 and smoke is off, so this plume uses the Artificer effect when it is
            // available.
            FlameVisual(state,4.5f,70,130,30,origin:position,direction:Vector3.up,smoke:false);
            PlayInfernoSound(InfernoStopHoldSound,state.gameObject);PlayInfernoSound(InfernoPreFireSound,state.gameObject);
            PlayInfernoSound(InfernoExplosionSound,state.gameObject);
        }
    }
}
