/*
 * Replaces the player-controlled Bombardment Drone's four skills with custom entity states: a
 * hitscan arc bolt that can branch to nearby enemies, a ground-targeted barrage that fires the
 * native bombardment projectile, an EMP pulse that grants a timed speed buff, and a chargeable
 * thunderbolt that scatters arcing orbs and then locks the weapons. Bind creates the config
 * entries the rest reads, Register builds the SkillDefs, RegisterPrefabs builds the networked
 * Visual prefab and a red lightning impact, and Install swaps the skills onto a body and adds the
 * Harmony patches. Register, Refresh, Install and RegisterPrefabs return early unless Register
 * created the primary SkillDef. Damage is resolved on the server through shared helpers such as
 * Around, Damage and Strike, while Visual replays line-renderer effects on each client. The
 * post-thunderbolt lockout is held by a per-body Control component, whose synced end time the
 * patched GenericSkill methods check.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drone.Command;
using EntityStates.Drone.DroneBombardment;
using EntityStates.Mage.Weapon;
using EntityStates.Railgunner.Backpack;
using HarmonyLib;
using HG;
using MonoMod.RuntimeDetour.HookGen;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Tweaks.ModCompatibility;
using Tweaks.Survivors;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Tweaks.Others.RemoteOperation;
/// <summary>
/// Keeps all configuration, skill definitions and loaded assets in static state, so the entity
/// states and patches read current config values through F and ConfigManager.Get each time instead
/// of caching them.
/// </summary>
internal static class RemoteBombardmentDrone
{
    private const string Root = "Remote Operation - Bombardment Drone";
    /// <summary>
    /// Primary, secondary and special are all given the Weapon machine name, while the EMP gets its
    /// own machine, which lets it be used during a charge or an overload.
    /// </summary>
    private const string Weapon = "MELREVEXBombardmentWeapon", UtilityMachine = "MELREVEXBombardmentUtility";
    private const string ArcName = "Arc Lightning", BarrageName = "Bombardment", EMPName = "EMP", ThunderName = "Orbital Thunderbolt";
    /// <summary>
    /// Written into the combo number of each barrage projectile fired by DeployBarrage; IsBarrage
    /// checks for it so the patches leave other projectiles of the same prefab alone.
    /// </summary>
    private const byte BarrageCombo = 178;
    private static readonly Color Red = new(1f, .12f, .16f, .95f);
    /// <summary>
    /// Lists each custom entity state type nested in this class.
    /// </summary>
    internal static readonly System.Type[] States = [typeof(Arc), typeof(FireArc), typeof(AimBarrage), typeof(DeployBarrage), typeof(EMP), typeof(ChargeThunder), typeof(FireThunder), typeof(Overloaded)];
    /// <summary>
    /// Prefixes the group with Root, so a group such as EMP ends up in a section named "Root -
    /// EMP".
    /// </summary>
    private static ConfigEntry<float> N(string group, string name, float value, string help) => RemoteDroneSkills.Number($"{Root} - {group}", name, value, help);
    private static ConfigEntry<int> I(string group, string name, int value, string help) => RemoteDroneSkills.Number($"{Root} - {group}", name, value, help);
    /// <summary>
    /// Returns 0 for an entry that has not been bound yet, such as the barrage entries before
    /// BindNativeBarrage runs, and clamps negative settings to 0.
    /// </summary>
    private static float F(ConfigEntry<float> value) => value == null ? 0 : Mathf.Max(0, Config.ConfigManager.Get(value));
    /// <summary>
    /// Floors durations at 0.02 s so that divisions by them stay finite; for example, a charge time
    /// of 0 becomes 0.02 and the charge fraction reaches 1 almost at once.
    /// </summary>
    private static float TimeValue(ConfigEntry<float> value) => Mathf.Max(.02f, F(value));
    /// <summary>
    /// Each skill has its own startup toggle, read only when Install decides which slots to
    /// replace, so changes need a restart.
    /// </summary>
    private static ConfigEntry<bool> Toggle(string group) => Config.ConfigManager.BindStartupBool($"{Root} - {group}", "Changes Enabled", true, "Enable " + group + " on the player-controlled Bombardment Drone. Restart to apply.");
    private static ConfigEntry<bool> enabled, arcOn, barrageOn, empOn, thunderOn, arcRapid;
    private static ConfigEntry<float> arcDamage, arcInterval, arcRange, arcHitRadius, arcChainRange, arcTerrainRange, arcProc, arcStun, arcStunChance, empDamage, empRadius, empProc, empShock, empPush, empSpeed, empAttackSpeed, empTime, empCooldown;
    private static ConfigEntry<float> chargeTime, holdTime, thunderDamageMin, thunderDamageMax, thunderRadiusMin, thunderRadiusMax, thunderRange, thunderProc, thunderShock, thunderCooldown, orbDamageMin, orbDamageMax, orbRadiusMin, orbRadiusMax, orbProc, orbSpeed, orbUpSpeed, orbGravity, orbLifetime, chainDamage, chainRange, chainProc, chainWeak, overloadPerSecond, overloadMaximum;
    private static ConfigEntry<int> arcChains, arcTerrainTargets, orbCountMin, orbCountMax;
    /// <summary>
    /// The barrage entries stay null until BindNativeBarrage binds them with defaults taken from
    /// the native skill; F, Refresh and the stat text check for null for this reason.
    /// </summary>
    private static ConfigEntry<float> barrageCooldown, barrageDamage, barrageRadius, barrageIndicatorRadius, barrageDuration, barrageProc, barrageAimTime, barrageRange, barrageJuggle;
    private static ConfigEntry<int> barragePulses, barrageTierPulses, barrageStocks, barrageRequired, barrageConsumed, barrageRecharge;
    private static ConfigEntry<bool> barrageAttackSpeed;
    /// <summary>
    /// Created by Register; primary being null is the signal used throughout that the feature is
    /// disabled.
    /// </summary>
    private static SkillDef primary, secondary, utility, special;
    private static BuffDef speedBuff;
    /// <summary>
    /// visualPrefab is built in RegisterPrefabs and lightningImpact there too; the other four come
    /// from native states in LoadAssets.
    /// </summary>
    private static GameObject visualPrefab, barrageProjectile, targetPrefab, orbArt, chargeArt, lightningImpact;
    private static string arcFireSound;
    /// <summary>
    /// assetsLoaded stops LoadAssets from retrying once every asset is found, and
    /// assetWarningLogged keeps the missing-asset warning to a single log line.
    /// </summary>
    private static bool assetsLoaded, assetWarningLogged;
    private static Sprite offlineIcon;
    /// <summary>
    /// Binds every entry except the barrage ones, which need the native skill and are bound later
    /// in BindNativeBarrage.
    /// </summary>
    internal static void Bind()
    {
        enabled = Config.ConfigManager.BindStartupBool(Root, "Changes Enabled", true, "Enable custom player-controlled Bombardment Drone skills. Restart to apply.");
        arcOn = Toggle(ArcName); barrageOn = Toggle(BarrageName); empOn = Toggle(EMPName); thunderOn = Toggle(ThunderName);
        arcDamage = N(ArcName, "Damage (%)", 250, "Damage of each enemy hit by the bolt."); arcInterval = N(ArcName, "Firing Interval (s)", .8f, "Interval at base attack speed. Attack speed reduces this interval.");
        // Unlike the toggles this is a plain bool, so Refresh can apply it to the primary's
        // restock flag and keyword without a restart.
        arcRapid = Config.ConfigManager.BindBool($"{Root} - {ArcName}", "Attack Speed Scales Recharge", true, "Rapid. Higher attack speed shortens the interval between shots.");
        arcRange = N(ArcName, "Range (m)", 50, "Maximum initial bolt range."); arcHitRadius = N(ArcName, "Hit Radius (m)", .5f, "Forgiveness around the aimed bolt.");
        // Chained targets are only taken when the bolt hits an enemy directly; the terrain entries
        // below cover bolts that hit ground instead.
        arcChains = I(ArcName, "Additional Targets", 3, "Additional nearby enemies hit once when the initial bolt directly hits an enemy. These hits do not chain further.");
        arcChainRange = N(ArcName, "Additional Target Range (m)", 15, "Range around the directly hit enemy for additional targets.");
        arcTerrainRange = N(ArcName, "Terrain Bounce Range (m)", 15, "Range around a terrain impact for redirecting the bolt to visible enemies. Redirected hits do not chain further.");
        arcTerrainTargets = I(ArcName, "Terrain Bounce Targets", 3, "Maximum distinct enemies struck once from a terrain impact. Selects the closest visible enemies within the terrain bounce range.");
        arcProc = N(ArcName, "Proc Coefficient", .5f, "Proc coefficient of each hit.");
        arcStun = N(ArcName, "Stun Duration (s)", .5f, "Stun duration when an Arc Lightning hit successfully rolls its stun chance.");
        arcStunChance = N(ArcName, "Stun Chance (%)", 50, "Chance to stun, rolled separately for each enemy hit.");

        empDamage = N(EMPName, "Damage (%)", 200, "Damage to enemies in the pulse."); empRadius = N(EMPName, "Radius (m)", 12, "EMP pulse radius."); empProc = N(EMPName, "Proc Coefficient", 1f, "Proc coefficient of the pulse.");
        empShock = N(EMPName, "Shock Duration (s)", 1f, "Shock applied by the pulse."); empPush = N(EMPName, "Knockback Speed (m/s)", 20, "Outward velocity added to non-boss enemies, independent of their mass."); empSpeed = N(EMPName, "Movement Speed Bonus (%)", 100, "Movement speed granted after using EMP."); empAttackSpeed = N(EMPName, "Attack Speed Bonus (%)", 50, "Attack speed granted after using EMP, lasting for the movement buff duration.");
        empTime = N(EMPName, "Movement Buff Duration (s)", 4, "Duration of both the movement speed and attack speed bonuses."); empCooldown = N(EMPName, "Cooldown (s)", 10, "Cooldown starts on use.");

        // The charge fraction uses fixedAge divided by this value, not attack speed, so attack
        // speed never shortens the charge.
        chargeTime = N(ThunderName, "Charge Time (s)", 5, "Real time needed to reach full strength. Attack speed does not shorten charging.");
        holdTime = N(ThunderName, "Full Charge Hold (s)", 5, "Additional time a full charge can be held before automatically firing.");
        thunderDamageMin = N(ThunderName, "Minimum Damage (%)", 1000, "Main strike damage at minimum charge."); thunderDamageMax = N(ThunderName, "Maximum Damage (%)", 6000, "Main strike damage at maximum charge.");
        thunderRadiusMin = N(ThunderName, "Minimum Radius (m)", 8, "Main strike radius at minimum charge."); thunderRadiusMax = N(ThunderName, "Maximum Radius (m)", 30, "Main strike radius at maximum charge.");
        thunderRange = N(ThunderName, "Target Range (m)", 100, "Maximum distance to select a terrain target."); thunderProc = N(ThunderName, "Main Proc Coefficient", 1f, "Proc coefficient of the main strike.");
        thunderShock = N(ThunderName, "Shock Duration (s)", 2, "Shock from the main strike, orb strikes, and full-charge chains."); thunderCooldown = N(ThunderName, "Cooldown (s)", 30, "Cooldown begins after the post-shot overload.");
        orbCountMin = I(ThunderName, "Minimum Orbs", 3, "Orbs released at minimum charge."); orbCountMax = I(ThunderName, "Maximum Orbs", 12, "Orbs released at maximum charge.");
        orbDamageMin = N(ThunderName, "Minimum Orb Damage (%)", 300, "Damage of an orb's landing strike at minimum charge."); orbDamageMax = N(ThunderName, "Maximum Orb Damage (%)", 600, "Damage of an orb's landing strike at maximum charge.");
        orbRadiusMin = N(ThunderName, "Minimum Orb Strike Radius (m)", 4, "Orb strike radius at minimum charge."); orbRadiusMax = N(ThunderName, "Maximum Orb Strike Radius (m)", 6, "Orb strike radius at full charge.");
        orbProc = N(ThunderName, "Orb Proc Coefficient", .5f, "Proc coefficient of each landing strike."); orbSpeed = N(ThunderName, "Orb Outward Speed (m/s)", 14, "Initial horizontal speed of the radial orbs.");
        orbUpSpeed = N(ThunderName, "Orb Upward Speed (m/s)", 26, "Initial upward speed. Orbs travel in a high arc and strike on their first terrain impact without bouncing."); orbGravity = N(ThunderName, "Orb Gravity (m/s2)", 20, "Downward acceleration of the orbs.");
        orbLifetime = N(ThunderName, "Orb Lifetime (s)", 8, "Maximum travel time. Orbs that never land expire without a strike.");
        chainDamage = N(ThunderName, "Full Charge Chain Damage (%)", 10, "Chain damage as a percentage of its originating main or orb strike."); chainRange = N(ThunderName, "Full Charge Chain Range (m)", 12, "Each directly hit enemy chains to every other enemy in this range.");
        chainProc = N(ThunderName, "Full Charge Chain Proc Coefficient", .2f, "Proc coefficient of non-recursive chains."); chainWeak = N(ThunderName, "Full Charge Chain Weak Duration (s)", 5, "Duration of vanilla Weaken applied by chains.");
        // The lockout is charge seconds times this rate, capped by the maximum below; time spent
        // holding a full charge is left out because ChargeThunder caps ChargedFor at the charge
        // time.
        overloadPerSecond = N(ThunderName, "Overload Per Charge Second (s)", 1, "Weapon lockout per second spent charging. Full-charge hold time is excluded."); overloadMaximum = N(ThunderName, "Maximum Overload (s)", 5, "Maximum post-shot weapon lockout. Utility remains usable.");
    }
    /// <summary>
    /// Empty before Register has created the buff.
    /// </summary>
    internal static BuffDef[] Buffs => speedBuff ? [speedBuff] : [];
    internal static void Register()
    {
        // When the master toggle is off nothing is created and primary stays null, which turns
        // Refresh, Install and RegisterPrefabs into no-ops.
        if (!enabled.Value) return;
        primary = RemoteDroneSkills.MakeSkill("BombardmentArc", ArcName, "", typeof(Arc), Weapon, F(arcInterval), null, false, ScriptableObject.CreateInstance<SkillDef>(), true);
        secondary = RemoteDroneSkills.MakeSkill("BombardmentBarrage", BarrageName, "", typeof(AimBarrage), Weapon, 0, null, false, ScriptableObject.CreateInstance<SkillDef>(), false);
        utility = RemoteDroneSkills.MakeSkill("BombardmentEMP", EMPName, "", typeof(EMP), UtilityMachine, F(empCooldown), null, false, ScriptableObject.CreateInstance<SkillDef>(), true);
        // Only the special uses ThunderSkill, whose readiness also requires an aim ray that
        // reaches ground within the thunderbolt range.
        special = RemoteDroneSkills.MakeSkill("BombardmentThunderbolt", ThunderName, "", typeof(ChargeThunder), Weapon, F(thunderCooldown), null, true, ScriptableObject.CreateInstance<ThunderSkill>(), true);
        // The secondary, utility and special need a fresh key press, so holding the key cannot
        // retrigger them; the primary can still fire while held.
        secondary.mustKeyPress = utility.mustKeyPress = special.mustKeyPress = true;
        LanguageAPI.Add("KEYWORD_RAPID", "<style=cKeywordName>Rapid</style><style=cSub>Cooldown is reduced by attack speed.</style>");
        // The buff itself carries no stats; SpeedStats applies the movement and attack speed bonus
        // to any body holding it, and SetBuffIcon copies an icon onto it once one is available.
        speedBuff = ScriptableObject.CreateInstance<BuffDef>(); speedBuff.name = "MELREVEXBombardmentEMP"; speedBuff.buffColor = Red; speedBuff.canStack = false;
        Refresh();
    }
    /// <summary>
    /// Pushes the current config onto the four SkillDefs and re-registers their description and
    /// stat text; it is run by Register and again by BindNativeBarrage once the barrage entries
    /// exist.
    /// </summary>
    internal static void Refresh()
    {
        if (!primary) return;
        // The Rapid keyword and the attack-speed restock flag are both driven by the same setting,
        // so they always agree.
        primary.baseRechargeInterval = TimeValue(arcInterval); primary.attackSpeedBuffsRestockSpeed = Config.ConfigManager.Get(arcRapid); primary.keywordTokens = Config.ConfigManager.Get(arcRapid) ? ["KEYWORD_RAPID"] : [];
        utility.baseRechargeInterval = F(empCooldown); special.baseRechargeInterval = F(thunderCooldown);
        // Stock values are clamped so that the maximum and required stock are at least 1 and the
        // consumed stock is never negative.
        if (barrageCooldown != null) { secondary.baseRechargeInterval = F(barrageCooldown); secondary.baseMaxStock = Mathf.Max(1, Config.ConfigManager.Get(barrageStocks)); secondary.requiredStock = Mathf.Max(1, Config.ConfigManager.Get(barrageRequired)); secondary.stockToConsume = Mathf.Max(0, Config.ConfigManager.Get(barrageConsumed)); secondary.rechargeStock = Mathf.Max(1, Config.ConfigManager.Get(barrageRecharge)); secondary.attackSpeedBuffsRestockSpeed = Config.ConfigManager.Get(barrageAttackSpeed); }
        // The text is built inside lambdas, so it reflects config changes made after registration,
        // and the stun chance is clamped to 0–100 just as ArcHit clamps it before rolling.
        SurvivorSettings.SetSkillText(primary, () => $"{(Config.ConfigManager.Get(arcRapid) ? "<style=cIsUtility>Rapid.</style> " : "")}Fire lightning for <style=cIsDamage>{F(arcDamage):0.##}% damage</style>. Direct hits also strike up to <style=cIsUtility>{Mathf.Max(0, Config.ConfigManager.Get(arcChains))} nearby enemies</style> once. Missed shots can redirect from terrain to up to <style=cIsUtility>{Mathf.Max(0, Config.ConfigManager.Get(arcTerrainTargets))} nearby enemies</style>. Each hit has a <style=cIsUtility>{Mathf.Clamp(F(arcStunChance), 0, 100):0.##}% chance to Stun</style> for <style=cIsUtility>{F(arcStun):0.##}s</style>.");
        SurvivorSettings.SetSkillText(secondary, () => $"Deploy a drone to bombard a targeted area, dealing <style=cIsDamage>{F(barrageDamage):0.##}% damage</style> per strike and <style=cIsUtility>Stunning</style> enemies hit.");
        SurvivorSettings.SetSkillText(utility, () => $"Release an EMP for <style=cIsDamage>{F(empDamage):0.##}% damage</style>, <style=cIsUtility>Shocking</style> enemies for <style=cIsUtility>{F(empShock):0.##}s</style> and knocking them back. Gain <style=cIsUtility>{F(empSpeed):0.##}% movement speed</style> and <style=cIsDamage>{F(empAttackSpeed):0.##}% attack speed</style> for <style=cIsUtility>{F(empTime):0.##}s</style>.");
        SurvivorSettings.SetSkillText(special, () => $"Charge a thunderbolt for <style=cIsDamage>{F(thunderDamageMin):0.##}–{F(thunderDamageMax):0.##}% damage</style> and launch <style=cIsUtility>{Config.ConfigManager.Get(orbCountMin)}–{Config.ConfigManager.Get(orbCountMax)} arcing orbs</style> that strike on impact for <style=cIsDamage>{F(orbDamageMin):0.##}–{F(orbDamageMax):0.##}% damage</style> each. <style=cIsUtility>Shock</style> enemies for <style=cIsUtility>{F(thunderShock):0.##}s</style>. At full charge, hits chain for <style=cIsDamage>{F(chainDamage):0.##}% of their damage</style> and <style=cIsUtility>Weaken</style> enemies for <style=cIsUtility>{F(chainWeak):0.##}s</style>. <style=cDeath>Overloads your weapons for up to {F(overloadMaximum):0.##}s</style> after firing.");
        LookingGlassSkillStats.Register(primary, () => $"\nRange: {F(arcRange):0.##}m\nAdditional Target Range: {F(arcChainRange):0.##}m\nTerrain Bounce Range: {F(arcTerrainRange):0.##}m", () => F(arcProc));
        // Strike counts read 0 in the stat text until the barrage entries have been bound.
        LookingGlassSkillStats.Register(secondary, () => $"\nRadius: {F(barrageRadius):0.##}m\nDuration: {F(barrageDuration):0.##}s\nBase Strikes: {(barragePulses == null ? 0 : Config.ConfigManager.Get(barragePulses))}\nAdditional Strikes Per Drone Tier: {(barrageTierPulses == null ? 0 : Config.ConfigManager.Get(barrageTierPulses))}", () => F(barrageProc));
        LookingGlassSkillStats.Register(utility, () => $"\nRadius: {F(empRadius):0.##}m", () => F(empProc));
        LookingGlassSkillStats.Register(special, () => $"\nCharge Time: {F(chargeTime):0.##}s\nFull Charge Hold: {F(holdTime):0.##}s\nRadius: {F(thunderRadiusMin):0.##}–{F(thunderRadiusMax):0.##}m\nOrb Strike Radius: {F(orbRadiusMin):0.##}–{F(orbRadiusMax):0.##}m\nOrb Proc Coefficient: {F(orbProc):0.##}\nChain Proc Coefficient: {F(chainProc):0.##}\nChain Range: {F(chainRange):0.##}m", () => F(thunderProc));
    }
    /// <summary>
    /// Reads the body's native primary before replacing it, reuses it for the secondary, installs
    /// the replacement skills and adds the patches that enforce the lockout, buff stats and barrage
    /// settings.
    /// </summary>
    internal static void Install(GameObject body)
    {
        if (!primary) return;
        // Taken from the first variant of the native primary family; the custom secondary copies
        // its icon, recharge and cooldown-on-end setting, and BindNativeBarrage later takes its
        // stock settings as defaults.
        SkillDef native = body.GetComponent<SkillLocator>().primary.skillFamily.variants[0].skillDef;
        secondary.icon = native.icon; secondary.baseRechargeInterval = native.baseRechargeInterval; secondary.beginSkillCooldownOnSkillEnd = native.beginSkillCooldownOnSkillEnd;
        // The other three icons are red-tinted copies of vanilla Mage and Railgunner icons, with
        // the native icon passed along, presumably as a fallback for VanillaIcon.
        primary.icon = RedIcon(RemoteDroneSkills.VanillaIcon("MageBody", "Primary", native.icon, 1)); utility.icon = RedIcon(RemoteDroneSkills.VanillaIcon("RailgunnerBody", "Utility", native.icon)); special.icon = RedIcon(RemoteDroneSkills.VanillaIcon("MageBody", "Secondary", native.icon));
        SetBuffIcon();
        // Both machines are added whatever the toggles say, while each slot is only replaced when
        // its toggle is on.
        RemoteDroneSkills.AddMachine(body, Weapon); RemoteDroneSkills.AddMachine(body, UtilityMachine); if (arcOn.Value) RemoteDroneSkills.SetSkill(body, "Primary", primary); if (barrageOn.Value) RemoteDroneSkills.SetSkill(body, "Secondary", secondary); if (empOn.Value) RemoteDroneSkills.SetSkill(body, "Utility", utility); if (thunderOn.Value) RemoteDroneSkills.SetSkill(body, "Special", special);
        // Control holds the overload state that the patches look for, and barrage binding is put
        // off until the game has loaded because it reads entity state catalog indices.
        if (!body.GetComponent<Control>()) body.AddComponent<Control>(); RoR2Application.onLoad += () => BindNativeBarrage(native);
        // CheckSkill is a prefix on both CanExecute and IsReady, LockIcon a postfix on the icon
        // getter, SpeedStats a postfix on RecalculateStats, and the three barrage hooks adjust the
        // native projectile when it is created, when its effect state starts and when its damage
        // lands.
        Harmony harmony = new("quameTia.sybeVia.RemoteBombardmentDrone"); harmony.Patch(AccessTools.Method(typeof(GenericSkill), "CanExecute"), new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(CheckSkill))); harmony.Patch(AccessTools.Method(typeof(GenericSkill), "IsReady"), new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(CheckSkill))); harmony.Patch(AccessTools.PropertyGetter(typeof(GenericSkill), "icon"), postfix: new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(LockIcon))); harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"), postfix: new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(SpeedStats))); harmony.Patch(AccessTools.Method(typeof(ProjectileManager), nameof(ProjectileManager.InitializeProjectile)), postfix: new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(ConfigureBarrageProjectile))); harmony.Patch(AccessTools.Method(typeof(BombardmentDroneProjectileEffect), "OnEnter"), new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(ConfigureBarrageState))); harmony.Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamage"), new HarmonyMethod(typeof(RemoteBombardmentDrone), nameof(BarrageDamageSource)));
    }
    /// <summary>
    /// Binds the barrage config with native values as defaults, after loading the native states'
    /// content and assets, then reapplies Refresh.
    /// </summary>
    private static void BindNativeBarrage(SkillDef native)
    {
        SetBuffIcon();
        // Calls the catalog's content loader through reflection, building its second argument by
        // converting 0 to whatever enum type that parameter has.
        MethodInfo prepare = AccessTools.Method(typeof(EntityStatePreloadCatalog), "LoadEntityStateContent"); object body = Enum.ToObject(prepare.GetParameters()[1].ParameterType, 0);
        // Runs the catalog content loading for each native bombardment state whose fields
        // LoadAssets and the default values below read.
        foreach (System.Type state in new[] { typeof(BombardmentDroneRemoteOpSkill), typeof(BombardmentDroneProjectileSpawnRemoteOp), typeof(BombardmentDroneProjectileEffectRemoteOp), typeof(CommandBombardment), typeof(CommandBombardmentPosition) }) prepare.Invoke(null, [EntityStateCatalog.GetStateIndex(state), body]);
        LoadAssets();
        // A fresh native effect state, used only to read its default radius, duration, pulse
        // counts and juggle force.
        BombardmentDroneProjectileEffectRemoteOp effect = new();
        // Each help text records the native value, so the vanilla figure stays visible even after
        // the setting is changed.
        barrageCooldown = N(BarrageName, "Cooldown (s)", native.baseRechargeInterval, "Recharge time. Vanilla: " + native.baseRechargeInterval + "s.");
        barrageStocks = I(BarrageName, "Base Stocks", native.baseMaxStock, "Maximum stocks. Vanilla: " + native.baseMaxStock + ".");
        barrageRequired = I(BarrageName, "Stocks Required", native.requiredStock, "Stocks needed to activate. Vanilla: " + native.requiredStock + ".");
        barrageConsumed = I(BarrageName, "Stocks Consumed", native.stockToConsume, "Stocks spent per activation. Vanilla: " + native.stockToConsume + ".");
        barrageRecharge = I(BarrageName, "Stocks Recharged", native.rechargeStock, "Stocks restored per recharge. Vanilla: " + native.rechargeStock + ".");
        barrageAttackSpeed = Config.ConfigManager.BindBool($"{Root} - {BarrageName}", "Attack Speed Scales Recharge", native.attackSpeedBuffsRestockSpeed, "Use the native skill's attack-speed recharge setting by default.");
        barrageDamage = N(BarrageName, "Damage Per Strike (%)", BombardmentDroneRemoteOpSkill.damageCoefficient * 100, "Damage per strike. Defaults to the native Remote Operation primary.");
        barrageRadius = N(BarrageName, "Radius (m)", effect.radius, "Strike radius. Defaults to the native attack.");
        barrageIndicatorRadius = N(BarrageName, "Targeting Indicator Radius (m)", BombardmentDroneRemoteOpSkill.radius, "Radius of the native aiming indicator.");
        barrageDuration = N(BarrageName, "Duration (s)", effect.duration, "Bombardment duration before native attack-speed scaling.");
        barragePulses = I(BarrageName, "Base Strike Count", effect.rootPulseCount, "Base pulse count before native drone upgrade scaling.");
        barrageTierPulses = I(BarrageName, "Extra Strikes Per Drone Tier", effect.extraPulsesPerTier, "Additional pulses per native drone upgrade tier.");
        // The proc default falls back to 1 if the native projectile or its controller was not
        // loaded.
        var child = barrageProjectile ? barrageProjectile.GetComponent<ProjectileController>() : null;
        barrageProc = N(BarrageName, "Proc Coefficient", child ? child.procCoefficient : 1, "Proc coefficient. Defaults to the native projectile.");
        barrageJuggle = N(BarrageName, "Upward Force", effect.juggleForce, "Native upward force per strike.");
        barrageAimTime = N(BarrageName, "Maximum Targeting Time (s)", BombardmentDroneRemoteOpSkill.maxDuration, "Maximum time to position the attack before it fires automatically.");
        barrageRange = N(BarrageName, "Targeting Range (m)", 1000, "Terrain targeting distance. Vanilla: 1000m.");
        Refresh();
    }
    /// <summary>
    /// Runs both at Install and after load, and copies the cloak speed icon only when both the buff
    /// and that icon exist.
    /// </summary>
    private static void SetBuffIcon()
    {
        if (speedBuff && RoR2Content.Buffs.CloakSpeed) speedBuff.iconSprite = RoR2Content.Buffs.CloakSpeed.iconSprite;
    }
    /// <summary>
    /// Besides the combo marker, the owner must carry Control, so projectiles from drones without
    /// this component are untouched.
    /// </summary>
    private static bool IsBarrage(ProjectileController projectile) => projectile && projectile.combo == BarrageCombo && projectile.owner && projectile.owner.GetComponent<Control>();
    /// <summary>
    /// A postfix on projectile initialization, replacing the native proc coefficient with the
    /// configured one.
    /// </summary>
    private static void ConfigureBarrageProjectile(ProjectileController projectileController) { if (IsBarrage(projectileController)) projectileController.procCoefficient = F(barrageProc); }
    /// <summary>
    /// A prefix on the native effect state's OnEnter, so the configured values are in place before
    /// the original method reads them.
    /// </summary>
    private static void ConfigureBarrageState(BombardmentDroneProjectileEffect __instance)
    {
        if (!__instance.outer || !IsBarrage(__instance.outer.GetComponent<ProjectileController>())) return;
        // At least one root pulse and no negative extra pulses per tier are allowed, and the
        // duration is floored by TimeValue.
        __instance.radius = F(barrageRadius); __instance.duration = TimeValue(barrageDuration); __instance.rootPulseCount = Mathf.Max(1, Config.ConfigManager.Get(barragePulses)); __instance.extraPulsesPerTier = Mathf.Max(0, Config.ConfigManager.Get(barrageTierPulses)); __instance.juggleForce = F(barrageJuggle);
    }
    /// <summary>
    /// Relabels barrage damage as Secondary-sourced before TakeDamage runs, matching the Primary,
    /// Utility and Special sources set by the other skills.
    /// </summary>
    private static void BarrageDamageSource(DamageInfo __0) { if (__0 != null && __0.inflictor && IsBarrage(__0.inflictor.GetComponent<ProjectileController>())) __0.damageType.damageSource = DamageSource.Secondary; }
    /// <summary>
    /// While the slot is locked, returning false from this prefix skips the original method and
    /// forces a false result for both IsReady and CanExecute; otherwise the original runs
    /// unchanged.
    /// </summary>
    private static bool CheckSkill(GenericSkill __instance, ref bool __result)
    {
        var control = __instance.GetComponent<Control>(); if (!control || !control.Locked(__instance)) return true; __result = false; return false;
    }
    /// <summary>
    /// Swaps in an offline icon for locked slots only, so the utility and non-overloaded bodies
    /// keep their normal icons.
    /// </summary>
    private static void LockIcon(GenericSkill __instance, ref Sprite __result)
    {
        var control = __instance.GetComponent<Control>(); if (!control || !control.Locked(__instance)) return;
        // Cached from the first Railgunner skill def that has an offline icon; if none has one,
        // the common disabled-skill icon is used instead.
        if (!offlineIcon) offlineIcon = SkillCatalog.allSkillDefs.OfType<RailgunSkillDef>().Select(skill => skill.offlineIcon).FirstOrDefault(icon => icon);
        if (offlineIcon) __result = offlineIcon; else if (CharacterBody.CommonAssets.disabledSkill) __result = CharacterBody.CommonAssets.disabledSkill.icon;
    }
    /// <summary>
    /// Multiplies the stats after RecalculateStats has finished, so the bonus stacks
    /// multiplicatively on everything else; for example, 100% movement and 50% attack speed turn 7
    /// m/s and 1.0 into 14 m/s and 1.5.
    /// </summary>
    private static void SpeedStats(CharacterBody __instance)
    {
        if (!speedBuff || !__instance.HasBuff(speedBuff)) return;
        var move = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.moveSpeed)); move.SetValue(__instance, __instance.moveSpeed * (1 + F(empSpeed) / 100));
        var attack = AccessTools.Property(typeof(CharacterBody), nameof(CharacterBody.attackSpeed)); attack.SetValue(__instance, __instance.attackSpeed * (1 + F(empAttackSpeed) / 100));
    }
    /// <summary>
    /// Reads the prefabs from fresh native state instances; assetsLoaded is set only when all four
    /// prefabs are found, so a partial load is retried on the next call.
    /// </summary>
    private static void LoadAssets()
    {
        if (assetsLoaded) return;
        // The arc fire sound is read too, but it does not count toward assetsLoaded.
        barrageProjectile = RemoteDroneSkills.NativeGameObject(new BombardmentDroneRemoteOpSkill(), "projectilePrefab"); targetPrefab = RemoteDroneSkills.NativeGameObject(new BombardmentDroneRemoteOpSkill(), "areaIndicatorPrefab"); orbArt = RemoteDroneSkills.NativeGameObject(new CommandBombardment(), "orbEffectPrefab"); chargeArt = RemoteDroneSkills.NativeGameObject(new CommandBombardmentPosition(), "effectPrefab"); arcFireSound = new FireLightningBolt().attackSoundString; assetsLoaded = barrageProjectile && targetPrefab && orbArt && chargeArt;
        // Only a missing projectile or targeting indicator is reported, since those two are needed
        // for the barrage to work at all.
        if ((!barrageProjectile || !targetPrefab) && !assetWarningLogged) { assetWarningLogged = true; RaldaLio.Log.Warning("Remote Bombardment Drone: native bombardment projectile or targeting indicator was not loaded."); }
    }
    /// <summary>
    /// Returns a new red sprite made from the source's pixels by luminance, keeping the alpha and
    /// the pivot; returns null for a missing source.
    /// </summary>
    private static Sprite RedIcon(Sprite source)
    {
        if (!source) return null;
        RenderTexture previousRenderTexture = RenderTexture.active, temporary = null;
        try
        {
            // The whole source texture is blitted into a temporary render target, and ReadPixels
            // then copies just the sprite's rect, so a sprite packed in an atlas comes out as its
            // own texture.
            temporary = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source.texture, temporary); RenderTexture.active = temporary;
            Rect rect = source.textureRect;
            Texture2D texture = new((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            texture.ReadPixels(rect, 0, 0);
            Color[] pixels = texture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                float luminance = pixels[i].grayscale, alpha = pixels[i].a;
                // Dark pixels become dark red and mid tones bright red, then luminance above 0.65
                // fades toward near-white; luminance 0.5 gives lerp 0.675 with no whitening, while
                // 0.9 saturates the first lerp and whitens by about 0.71.
                Color icon = Color.Lerp(new(.12f, .015f, .025f), new(1f, .18f, .22f), Mathf.Clamp01(luminance * 1.35f));
                icon = Color.Lerp(icon, new(1f, .92f, .9f), Mathf.Clamp01((luminance - .65f) / .35f));
                icon.a = alpha; pixels[i] = icon;
            }
            texture.SetPixels(pixels); texture.Apply(); texture.wrapMode = TextureWrapMode.Clamp;
            // The pivot is converted from pixels to a 0–1 fraction of the sprite rect, because
            // Sprite.Create expects a normalized pivot.
            Sprite result = Sprite.Create(texture, new(0, 0, texture.width, texture.height), new(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height), source.pixelsPerUnit);
            result.name = source.name + "_MELREVEXBombardmentRed";
            return result;
        }
        finally { RenderTexture.active = previousRenderTexture; if (temporary) RenderTexture.ReleaseTemporary(temporary); }
    }
    /// <summary>
    /// Bodies without a team component count as TeamIndex.None.
    /// </summary>
    private static TeamIndex Team(CharacterBody body) => body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
    private static bool Alive(CharacterBody body) => body && body.healthComponent && body.healthComponent.alive;
    /// <summary>
    /// Returns live enemy hurtboxes of the owner's enemy teams, nearest first and one per entity,
    /// or an empty array when the owner is dead or the radius is not positive.
    /// </summary>
    private static HurtBox[] Around(CharacterBody owner, Vector3 point, float radius)
    {
        if (!Alive(owner) || radius <= 0) return [];
        return new SphereSearch { origin = point, radius = radius, mask = LayerIndex.entityPrecise.mask }
            .RefreshCandidates()
            .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(Team(owner)))
            .OrderCandidatesByDistance()
            .FilterCandidatesByDistinctHurtBoxEntities()
            .GetHurtBoxes();
    }
    /// <summary>
    /// Hits world geometry only and ignores triggers, so enemies never block ground targeting.
    /// </summary>
    private static bool Ground(Ray aim, float range, out RaycastHit hit) => Physics.Raycast(aim, out hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
    /// <summary>
    /// Applies a hit directly to one hurtbox on behalf of the owner; it does nothing when the owner
    /// or the target is dead.
    /// </summary>
    private static void Damage(CharacterBody owner, HurtBox box, float damage, float proc, float shock, float weak, bool crit, DamageSource source)
    {
        if (!Alive(owner) || !box || !box.healthComponent || !box.healthComponent.alive) return;
        // The damage source records which skill slot the hit belongs to.
        DamageTypeCombo type = new() { damageSource = source, damageTypeExtended = (DamageTypeExtended)8192 };
        DamageInfo info = new() { attacker = owner.gameObject, damage = damage, crit = crit, procCoefficient = proc, position = box.transform.position, inflictedHurtbox = box, damageType = type };
        box.healthComponent.TakeDamage(info);
        // The global on-hit and on-hit-all events are raised here after the damage, so item procs
        // follow these hits.
        if (GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, box.healthComponent.gameObject); GlobalEventManager.instance.OnHitAll(info, box.healthComponent.gameObject); }
        // Weaken and shock are only applied when their durations are positive, which lets callers
        // pass 0 to skip them.
        CharacterBody target = box.healthComponent.body; if (target && weak > 0) target.AddTimedBuff(RoR2Content.Buffs.Weak, weak);
        SetStateOnHurt hurt = box.healthComponent.GetComponent<SetStateOnHurt>(); if (hurt && shock > 0) hurt.SetShock(shock);
    }
    /// <summary>
    /// Deals arc damage with no shock, then rolls a separate stun for this target, but only when
    /// the target survived and the stun duration is positive.
    /// </summary>
    private static void ArcHit(CharacterBody owner, HurtBox target, float damage, bool crit)
    {
        Damage(owner, target, damage, F(arcProc), 0, 0, crit, DamageSource.Primary);
        if (!Alive(owner) || !target || !target.healthComponent || !target.healthComponent.alive || F(arcStun) <= 0) return;
        // The chance is clamped to 0–100, and the owner's master is passed to the roll.
        SetStateOnHurt stun = target.healthComponent.GetComponent<SetStateOnHurt>(); if (stun && Util.CheckRoll(Mathf.Clamp(F(arcStunChance), 0, 100), owner.master)) stun.SetStun(F(arcStun));
    }
    /// <summary>
    /// Server-only thunder impact used by both the main strike and the landing orbs; it plays the
    /// effects, damages everything in the radius, and at full charge queues one chain per pair of
    /// enemies.
    /// </summary>
    private static void Strike(CharacterBody owner, Vector3 point, float damage, float radius, float proc, bool crit, bool full)
    {
        if (!NetworkServer.active || !Alive(owner)) return;
        // The bolt visual comes down from 60 m above the point, and the ring effect uses the
        // strike radius.
        Impact(point, radius); Spawn(EffectKind.Bolt, owner, null, point + Vector3.up * 60, point, 0, .3f); Spawn(EffectKind.Strike, owner, null, point, Vector3.zero, radius, .45f);
        HurtBox[] targets = Around(owner, point, radius); List<ThunderChain> chains = [];
        // Chains are collected before any damage is dealt, so every enemy alive at the strike
        // still acts as a chain origin even if the main hit kills it.
        if (full) foreach (HurtBox origin in targets)
        {
            if (!origin || !origin.healthComponent || !origin.healthComponent.alive) continue;
            Vector3 p = origin.healthComponent.body ? origin.healthComponent.body.corePosition : origin.transform.position;
            // Each directly hit enemy chains to each other live enemy within range, so one enemy
            // can be chained to several times; for example, a 720-damage strike with 10% chains
            // sends 72 per chain.
            foreach (HurtBox next in Around(owner, p, F(chainRange))) if (next && next.healthComponent && next.healthComponent != origin.healthComponent && next.healthComponent.alive) chains.Add(new() { origin = p, target = next, Owner = owner, DamageValue = damage * F(chainDamage) / 100, Crit = crit });
        }
        foreach (HurtBox target in targets) Damage(owner, target, damage, proc, F(thunderShock), 0, crit, DamageSource.Special);
        // Chains travel as orbs and only deal damage on arrival, and ThunderChain never chains
        // further.
        foreach (ThunderChain chain in chains) OrbManager.instance.AddOrb(chain);
    }
    /// <summary>
    /// Per-body overload lock that stores the end time in run fixed time and sends it to clients,
    /// so each side can tell which skills are locked.
    /// </summary>
    private sealed class Control : NetworkBehaviour
    {
        private float overloadUntil;
        /// <summary>
        /// Never negative, so it reads 0 once the end time has passed.
        /// </summary>
        internal float OverloadRemaining => Mathf.Max(0, overloadUntil - Run.FixedTimeStamp.now.t);
        internal bool Overloaded => OverloadRemaining > 0;
        /// <summary>
        /// Every slot of the body is locked while overloaded except its utility slot, which keeps
        /// the EMP usable.
        /// </summary>
        internal bool Locked(GenericSkill slot) => Overloaded && slot.characterBody && slot.characterBody.skillLocator && slot != slot.characterBody.skillLocator.utility;
        /// <summary>
        /// Negative durations are treated as 0; only the server marks the value dirty, while an
        /// authority client just sets its own copy for immediate feedback.
        /// </summary>
        internal void Overload(float seconds) { overloadUntil = Run.FixedTimeStamp.now.t + Mathf.Max(0, seconds); if (NetworkServer.active) SetDirtyBit(1); }
        /// <summary>
        /// Non-initial updates write the dirty bits first, and OnDeserialize reads them back in the
        /// same order before deciding whether a float follows.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState) { if (!initialState) writer.WritePackedUInt32(syncVarDirtyBits); if (!initialState && syncVarDirtyBits == 0) return false; writer.Write(overloadUntil); return true; }
        public override void OnDeserialize(NetworkReader reader, bool initialState) { if (initialState || reader.ReadPackedUInt32() != 0) overloadUntil = reader.ReadSingle(); }
    }
    /// <summary>
    /// The cooldown does not tick while the lock is active, so the thunderbolt's recharge only
    /// starts after the overload ends.
    /// </summary>
    private sealed class ThunderSkill : SkillDef
    {
        public override bool IsReady(GenericSkill slot) => base.IsReady(slot) && HasGround(slot);
        public override bool CanExecute(GenericSkill slot) => base.CanExecute(slot) && HasGround(slot);
        public override void OnFixedUpdate(GenericSkill slot, float dt) { var control = slot.GetComponent<Control>(); if (!control || !control.Overloaded) base.OnFixedUpdate(slot, dt); }
        /// <summary>
        /// Casts the current aim ray against world geometry within the thunderbolt range.
        /// </summary>
        private static bool HasGround(GenericSkill slot) { var input = slot.GetComponent<InputBankTest>(); return input && Ground(input.GetAimRay(), F(thunderRange), out _); }
    }
    /// <summary>
    /// Captures the aim ray on the authority and hands it to FireArc, whose serialization carries
    /// the ray to the server.
    /// </summary>
    public sealed class Arc : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;
            Ray aim = GetAimRay();
            outer.SetNextState(new FireArc { Aim = aim });
        }
    }
    public sealed class FireArc : BaseState
    {
        internal Ray Aim;
        /// <summary>
        /// The aim ray is sent with the state, so the server resolves the hit along the client's
        /// aim.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Aim.origin); writer.Write(Aim.direction); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Aim = new(reader.ReadVector3(), reader.ReadVector3()); }
        /// <summary>
        /// On the server, finds the first enemy along the aim up to the arc range or the first
        /// ground hit, then either hits it and branches, or redirects from the ground, or only
        /// draws a bolt into the air.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter(); LoadAssets();
            if (NetworkServer.active)
            {
                // When ground is hit, the range is shortened to that distance so the sphere cast
                // cannot reach enemies behind terrain.
                float range = F(arcRange); bool grounded = Ground(Aim, range, out RaycastHit ground); if (grounded) range = ground.distance;
                HurtBox target = null; TeamMask enemy = TeamMask.GetEnemyTeams(Team(characterBody));
                // Triggers are included so hurtbox colliders are found; hits are sorted by
                // distance and the first live enemy hurtbox ends the search.
                foreach (RaycastHit hit in Physics.SphereCastAll(Aim, Mathf.Max(.01f, F(arcHitRadius)), range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).OrderBy(hit => hit.distance))
                {
                    HurtBox box = hit.collider.GetComponent<HurtBox>();
                    if (box && box.healthComponent && Alive(box.healthComponent.body) && enemy.HasTeam(Team(box.healthComponent.body))) { target = box; break; }
                }
                Vector3 origin = FindModelChild("Muzzle") ? FindModelChild("Muzzle").position : characterBody.corePosition;
                Vector3 end = target ? target.transform.position : Aim.GetPoint(range);
                // The bolt visual also carries the fire sound and a random arc shape.
                Spawn(EffectKind.Bolt, characterBody, target ? target.healthComponent.body : null, origin, end, 0, .15f, true, true);
                if (target)
                {
                    // Branches start at the hit enemy's hurtbox position, exclude every hurtbox of
                    // that enemy and are capped by the configured count, nearest first.
                    HurtBox[] branches = Around(characterBody, end, F(arcChainRange)).Where(box => box && box.healthComponent && box.healthComponent != target.healthComponent && box.healthComponent.alive).Take(Mathf.Max(0, Config.ConfigManager.Get(arcChains))).ToArray();
                    // One crit roll is shared by the direct hit and all of its branches.
                    bool crit = RollCrit(); float amount = damageStat * F(arcDamage) / 100; ArcHit(characterBody, target, amount, crit);
                    // Branches deal the same damage as the direct hit when they arrive and do not
                    // chain further.
                    foreach (HurtBox next in branches) OrbManager.instance.AddOrb(new ArcJump { origin = end, target = next, Owner = characterBody, DamageValue = amount, Crit = crit });
                }
                else if (grounded)
                {
                    // The start point is lifted 0.1 m off the surface so the line-of-sight test
                    // does not hit the ground it starts on.
                    Vector3 start = ground.point + ground.normal * .1f;
                    // Only enemies with a clear world line from the impact are chosen, nearest
                    // first, up to the terrain target count; the impact itself deals no damage.
                    HurtBox[] branches = Around(characterBody, ground.point, F(arcTerrainRange)).Where(box => box && box.healthComponent && box.healthComponent.alive && !Physics.Linecast(start, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)).Take(Mathf.Max(0, Config.ConfigManager.Get(arcTerrainTargets))).ToArray();
                    bool crit = RollCrit();
                    foreach (HurtBox next in branches) OrbManager.instance.AddOrb(new ArcJump { origin = start, target = next, Owner = characterBody, DamageValue = damageStat * F(arcDamage) / 100, Crit = crit });
                }
            }
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Orb used for arc branches; its flight time is distance divided by 150 with a 0.08 s floor,
    /// so 15 m takes 0.1 s and 6 m takes 0.08 s.
    /// </summary>
    private sealed class ArcJump : Orb
    {
        internal CharacterBody Owner;
        internal float DamageValue;
        internal bool Crit;
        public override void Begin() { duration = Mathf.Max(.08f, distanceToTarget / 150); Spawn(EffectKind.Bolt, Owner, target ? target.healthComponent.body : null, origin, target ? target.transform.position : origin, 0, duration, false, true); }
        /// <summary>
        /// Runs the same damage and stun roll as the direct hit.
        /// </summary>
        public override void OnArrival() { if (target) ArcHit(Owner, target, DamageValue, Crit); }
    }
    /// <summary>
    /// Authority-side targeting for the barrage, which shows the native area indicator on the aimed
    /// ground and hands the point to DeployBarrage.
    /// </summary>
    public sealed class AimBarrage : BaseState
    {
        private GameObject indicator; private Vector3 point; private bool valid;
        public override void OnEnter()
        {
            base.OnEnter(); LoadAssets();
            // The indicator stays hidden until the aim ray first finds ground.
            if (isAuthority && targetPrefab) { indicator = Instantiate(targetPrefab); indicator.SetActive(false); }
            UpdateAim();
        }
        public override void Update() { base.Update(); UpdateAim(); }
        /// <summary>
        /// Keeps the last valid point when the aim leaves the ground, so looking at the sky does
        /// not cancel an earlier valid target.
        /// </summary>
        private void UpdateAim()
        {
            if (!isAuthority) return;
            if (Ground(GetAimRay(), F(barrageRange), out RaycastHit hit))
            {
                valid = true; point = hit.point;
                if (indicator) { indicator.SetActive(true); indicator.transform.position = point; indicator.transform.up = hit.normal; indicator.transform.localScale = Vector3.one * F(barrageIndicatorRadius); }
            }
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate(); UpdateAim();
            // Fires when the secondary key is released or when the maximum targeting time runs
            // out; if no ground was ever found, it returns to the main state without firing.
            if (isAuthority && inputBank && (inputBank.skill2.justReleased || fixedAge >= TimeValue(barrageAimTime)))
            {
                if (valid) outer.SetNextState(new DeployBarrage { Point = point }); else outer.SetNextStateToMain();
            }
        }
        public override void OnExit()
        {
            if (indicator) Destroy(indicator);
            PlayCrossfade("Gesture, Additive", "Remove_Cage", .2f); base.OnExit();
        }
        /// <summary>
        /// Targeting cannot be cut off by lower-priority states.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Fires the native bombardment projectile at the chosen point on the server, marked with the
    /// combo number so the barrage patches apply the configured settings.
    /// </summary>
    public sealed class DeployBarrage : BaseState
    {
        internal Vector3 Point;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Point); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Point = reader.ReadVector3(); }
        public override void OnEnter()
        {
            base.OnEnter(); LoadAssets();
            // Damage is the damage stat times the configured percent; for example, 12 damage at
            // 250% fires a 30-damage projectile.
            if (NetworkServer.active && barrageProjectile) ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = barrageProjectile, position = Point, rotation = Quaternion.identity, owner = gameObject, damage = damageStat * F(barrageDamage) / 100, crit = RollCrit(), comboNumber = BarrageCombo });
            PlayCrossfade("Gesture, Additive", "Create_Cage", .2f); if (isAuthority) outer.SetNextStateToMain();
        }
        public override void OnExit() { PlayCrossfade("Gesture, Additive", "Remove_Cage", .2f); base.OnExit(); }
    }
    /// <summary>
    /// Server-side pulse around the drone that damages and shocks enemies in range, pushes back
    /// non-boss enemies and grants the drone its speed buff.
    /// </summary>
    public sealed class EMP : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active)
            {
                // One crit roll covers every enemy in the pulse.
                bool crit = RollCrit();
                Spawn(EffectKind.EMP, characterBody, null, characterBody.corePosition, Vector3.zero, F(empRadius), .55f);
                Impact(characterBody.corePosition, F(empRadius));
                // The buff goes on before damage is dealt, so it applies even if the pulse hits
                // nothing.
                characterBody.AddTimedBuff(speedBuff, F(empTime));
                foreach (HurtBox box in Around(characterBody, characterBody.corePosition, F(empRadius)))
                {
                    CharacterBody target = box.healthComponent.body;
                    Damage(characterBody, box, damageStat * F(empDamage) / 100, F(empProc), F(empShock), 0, crit, DamageSource.Utility);
                    // Enemies killed by the pulse and bosses get no knockback.
                    if (!Alive(target) || target.isBoss) continue;
                    Vector3 awayVector = target.corePosition - characterBody.corePosition;
                    // When an enemy is almost exactly at the drone's center, the push uses the
                    // drone's forward direction instead of a nearly zero vector.
                    if (awayVector.sqrMagnitude < .01f) awayVector = transform.forward;
                    // A small upward tilt is added and the direction renormalized; massIsOne makes
                    // the push speed the same regardless of the target's mass.
                    PhysForceInfo push = PhysForceInfo.Create(); push.force = (awayVector.normalized + Vector3.up * .2f).normalized * F(empPush); push.massIsOne = true; push.ignoreGroundStick = true;
                    // Bodies with a physics motor take the impulse directly; other bodies receive
                    // it through their health component's damage force.
                    IPhysMotor motor = target.GetComponent<IPhysMotor>(); if (motor != null) motor.ApplyForceImpulse(ref push); else target.healthComponent.TakeDamageForce(push);
                }
            }
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Charges the thunderbolt while the special key is held, tracks the ground target, scales the
    /// indicator with charge and fires FireThunder when released or when the hold time runs out.
    /// </summary>
    public sealed class ChargeThunder : BaseState
    {
        private GameObject indicator, chargeEffect;
        private Vector3 point;
        private bool valid;
        private uint chargingSound, holdSound;
        public override void OnEnter()
        {
            base.OnEnter(); LoadAssets();
            if (isAuthority && targetPrefab) indicator = Instantiate(targetPrefab);
            // The charge art is a local red copy of the native effect placed on the muzzle, or on
            // the drone itself without one.
            if (chargeArt) chargeEffect = Visual.Art(chargeArt, FindModelChild("Muzzle") ?? transform);
            if (NetworkClient.active) chargingSound = Util.PlaySound("Play_railgunner_R_gun_chargeUp", gameObject);
            UpdateAim(0);
        }
        private void UpdateAim(float fraction)
        {
            if (!isAuthority) return;
            if (Ground(GetAimRay(), F(thunderRange), out RaycastHit hit))
            {
                valid = true; point = hit.point;
                if (indicator) { indicator.transform.position = point; indicator.transform.up = hit.normal; }
            }
            // The indicator radius follows the charge, growing from the minimum to the maximum
            // strike radius.
            if (indicator) indicator.transform.localScale = Vector3.one * Mathf.Lerp(F(thunderRadiusMin), F(thunderRadiusMax), fraction);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Charge fraction in real fixed time; with a 5 s charge, 2.5 s held gives 0.5.
            float fraction = Mathf.Clamp01(fixedAge / TimeValue(chargeTime));
            if (chargeEffect) chargeEffect.transform.localScale = Vector3.one * Mathf.Lerp(.4f, 1.3f, fraction);
            // At full charge, clients switch from the charge-up sound to the hold loop once, since
            // holdSound being nonzero prevents another switch.
            if (NetworkClient.active && fraction >= 1 && holdSound == 0)
            {
                if (chargingSound != 0) AkSoundEngine.StopPlayingID(chargingSound);
                chargingSound = 0; holdSound = Util.PlaySound("Play_railgunner_R_gun_timer_loop", gameObject);
            }
            if (!isAuthority || !inputBank) return;
            UpdateAim(fraction);
            // The display fills during charge and then drains over the hold time; with 5 s charge
            // and 5 s hold, fixedAge 7 shows 0.6.
            float display = fraction < 1 ? fraction : Mathf.Clamp01(1 - (fixedAge - F(chargeTime)) / Mathf.Max(.02f, F(holdTime)));
            RemoteDroneSkills.ChargeDisplay(this, display, false, Color.Lerp(Red, Color.white, fraction));
            // Charging continues only while the key is held and the combined charge and hold time
            // has not passed.
            if (inputBank.skill4.down && fixedAge < F(chargeTime) + F(holdTime)) return;
            // ChargedFor is capped at the charge time, so holding a full charge does not lengthen
            // the overload; with no valid ground point the charge is lost without firing.
            if (valid) outer.SetNextState(new FireThunder { Point = point, Fraction = fraction, ChargedFor = Mathf.Min(fixedAge, F(chargeTime)) }); else outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (indicator) Destroy(indicator); if (chargeEffect) Destroy(chargeEffect);
            if (chargingSound != 0) AkSoundEngine.StopPlayingID(chargingSound);
            if (holdSound != 0)
            {
                AkSoundEngine.StopPlayingID(holdSound); Util.PlaySound("Stop_railgunner_R_gun_timer_loop", gameObject);
            }
            RemoteDroneSkills.HideCharge(this);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Applies the overload, and on the server resolves the main strike and launches the radial
    /// orbs, all scaled by the charge fraction.
    /// </summary>
    public sealed class FireThunder : BaseState
    {
        internal Vector3 Point;
        internal float Fraction, ChargedFor;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Point); writer.Write(Fraction); writer.Write(ChargedFor); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Point = reader.ReadVector3(); Fraction = reader.ReadSingle(); ChargedFor = reader.ReadSingle(); }
        public override void OnEnter()
        {
            base.OnEnter();
            // The lockout is charge seconds times the rate, capped by the maximum; at 1 s per
            // second with a 5 s cap, a 3 s charge locks for 3 s and any longer charge for 5 s.
            float f = Mathf.Clamp01(Fraction), lockout = Mathf.Min(F(overloadMaximum), Mathf.Max(0, ChargedFor) * F(overloadPerSecond));
            Control control = GetComponent<Control>();
            // Both the authority and the server set the lock, so the local player is blocked at
            // once without waiting for the server to sync it.
            if (control && (isAuthority || NetworkServer.active)) control.Overload(lockout);
            if (NetworkServer.active)
            {
                // Full charge is tested against 0.999 to tolerate float error in the fraction.
                bool crit = RollCrit(); bool full = f >= .999f;
                Strike(characterBody, Point, damageStat * Mathf.Lerp(F(thunderDamageMin), F(thunderDamageMax), f) / 100, Mathf.Lerp(F(thunderRadiusMin), F(thunderRadiusMax), f), F(thunderProc), crit, full);
                // The maximum is raised to the minimum if set lower; for example, 3 to 12 orbs at
                // half charge lerps to 7.5, which RoundToInt turns into 8.
                int minimum = Mathf.Max(0, Config.ConfigManager.Get(orbCountMin)), count = Mathf.RoundToInt(Mathf.Lerp(minimum, Mathf.Max(minimum, Config.ConfigManager.Get(orbCountMax)), f));
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2);
                for (int i = 0; i < count; i++)
                {
                    // Orbs are spaced evenly around the circle from a random starting angle; with
                    // a count of 0 the loop does not run.
                    float a = angle + i * Mathf.PI * 2 / count;
                    Vector3 velocity = new(Mathf.Cos(a) * F(orbSpeed), F(orbUpSpeed), Mathf.Sin(a) * F(orbSpeed));
                    // Each orb is a networked Visual that clients draw as rings; the server adds
                    // ThunderOrb to move it and strike on landing.
                    Visual visual = Spawn(EffectKind.Orb, characterBody, null, Point + Vector3.up * .5f, Vector3.zero, .4f, TimeValue(orbLifetime));
                    if (!visual) continue;
                    // Orbs share the main strike's crit and full-charge flag, so full-charge orb
                    // strikes chain too.
                    ThunderOrb orb = visual.gameObject.AddComponent<ThunderOrb>(); orb.Owner = characterBody; orb.Velocity = velocity; orb.DamageValue = damageStat * Mathf.Lerp(F(orbDamageMin), F(orbDamageMax), f) / 100; orb.Radius = Mathf.Lerp(F(orbRadiusMin), F(orbRadiusMax), f); orb.Crit = crit; orb.FullCharge = full;
                }
            }
            if (isAuthority)
            {
                // A zero lockout goes straight back to main; otherwise the weapon machine sits in
                // Overloaded until the lock ends.
                if (lockout > 0) outer.SetNextState(new Overloaded { Duration = lockout }); else outer.SetNextStateToMain();
            }
        }
    }
    /// <summary>
    /// Weapon-machine state that waits out the lock, showing the remaining time and playing cooling
    /// and reboot sounds on clients.
    /// </summary>
    public sealed class Overloaded : BaseState
    {
        internal float Duration;
        private Control control; private LoopSoundManager.SoundLoopPtr coolingLoop; private string rebootSound;
        public override void OnSerialize(NetworkWriter writer) { base.OnSerialize(writer); writer.Write(Duration); }
        public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); Duration = reader.ReadSingle(); }
        public override void OnEnter()
        {
            base.OnEnter(); control = GetComponent<Control>(); RemoteDroneSkills.ChargeDisplay(this, 1, true);
            if (!NetworkClient.active) return;
            // Sound names and the loop are read from fresh instances of the native Offline and
            // Reboot states rather than hardcoded.
            if (EntityStateCatalog.InstantiateState(typeof(Offline)) is Offline cooling) { if (!string.IsNullOrEmpty(cooling.enterSoundString)) Util.PlaySound(cooling.enterSoundString, gameObject); if (cooling.loopSoundDef) coolingLoop = LoopSoundManager.PlaySoundLoopLocal(gameObject, cooling.loopSoundDef); }
            if (EntityStateCatalog.InstantiateState(typeof(Reboot)) is Reboot reboot) rebootSound = reboot.enterSoundString;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The synced Control end time is preferred; without Control, the duration minus the
            // state's age is used instead.
            float remaining = control ? control.OverloadRemaining : Mathf.Max(0, Duration - fixedAge);
            RemoteDroneSkills.ChargeDisplay(this, Mathf.Clamp01(remaining / Mathf.Max(.02f, Duration)), true);
            // Only the authority leaves the state, once the remaining time reaches 0.
            if (isAuthority && remaining <= 0) outer.SetNextStateToMain();
        }
        public override void OnExit()
        {
            if (coolingLoop.isValid) LoopSoundManager.StopSoundLoopLocal(coolingLoop);
            // The reboot sound is skipped when the drone died during the lock.
            if (NetworkClient.active && Alive(characterBody) && !string.IsNullOrEmpty(rebootSound)) Util.PlaySound(rebootSound, gameObject);
            RemoteDroneSkills.HideCharge(this); base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
    /// <summary>
    /// Non-recursive chain orb from a full-charge strike, travelling at 120 m/s with a 0.08 s floor
    /// and applying the chain proc, the thunder shock and Weaken on arrival.
    /// </summary>
    private sealed class ThunderChain : Orb
    {
        internal CharacterBody Owner;
        internal float DamageValue;
        internal bool Crit;
        public override void Begin() { duration = Mathf.Max(.08f, distanceToTarget / 120); Spawn(EffectKind.Bolt, Owner, target && target.healthComponent ? target.healthComponent.body : null, origin, target ? target.transform.position : origin, 0, duration); }
        public override void OnArrival() => Damage(Owner, target, DamageValue, F(chainProc), F(thunderShock), F(chainWeak), Crit, DamageSource.Special);
    }
    /// <summary>
    /// Server-side ballistic motion for a thunderbolt orb, which strikes on its first world impact
    /// and is destroyed without striking if it outlives its lifetime or its owner dies.
    /// </summary>
    private sealed class ThunderOrb : MonoBehaviour
    {
        internal CharacterBody Owner;
        internal Vector3 Velocity;
        internal float DamageValue, Radius;
        internal bool Crit, FullCharge;
        private float age;
        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            age += Time.fixedDeltaTime;
            if (!Alive(Owner) || age >= TimeValue(orbLifetime)) { NetworkServer.Destroy(gameObject); return; }
            // With 26 m/s up, 20 m/s² gravity and 14 m/s outward, an orb over flat ground falls
            // back to launch height after about 2.6 s, some 36 m out.
            Velocity += Vector3.down * F(orbGravity) * Time.fixedDeltaTime;
            Vector3 step = Velocity * Time.fixedDeltaTime;
            // A 0.25 m sphere is swept along this step's movement against world geometry only, so
            // enemies do not stop the orb.
            if (step.sqrMagnitude > 1e-6f && Physics.SphereCast(transform.position, .25f, step.normalized, out RaycastHit hit, step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Strikes at the contact point with the orb's damage and radius, then destroys the
                // networked object on every client.
                Strike(Owner, hit.point, DamageValue, Radius, F(orbProc), Crit, FullCharge);
                NetworkServer.Destroy(gameObject);
            }
            else transform.position += step;
        }
    }
    /// <summary>
    /// Holds the cloned materials and ramp texture made for a recoloured effect and destroys them
    /// with the object, since destroying the object alone would leave them behind.
    /// </summary>
    private sealed class ArtResources : MonoBehaviour
    {
        internal readonly List<Material> Materials = [];
        internal Texture2D Ramp;
        private void OnDestroy() { foreach (Material material in Materials) if (material) Destroy(material); if (Ramp) Destroy(Ramp); }
    }
    private enum EffectKind : byte { Bolt, Strike, EMP, Orb }
    /// <summary>
    /// Networked effect whose fields are set by the server before spawning and sent only in the
    /// initial state; each client builds line renderers on start and animates them in LateUpdate
    /// from the shared start time.
    /// </summary>
    private sealed class Visual : NetworkBehaviour
    {
        internal EffectKind Kind;
        internal CharacterBody Owner, Target;
        internal Vector3 Origin, End;
        internal float Radius, Lifetime, StartedAt, ArcRoll, ArcPhase;
        internal bool FireSound;
        private readonly List<LineRenderer> lines = [];
        private GameObject art;
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Only the initial spawn message carries data, so later changes to these fields never
            // reach clients.
            if (!initialState) return false;
            // The write order must match OnDeserialize field for field.
            writer.Write((byte)Kind); writer.Write(Owner ? Owner.gameObject : null); writer.Write(Target ? Target.gameObject : null); writer.Write(Origin); writer.Write(End); writer.Write(Radius); writer.Write(Lifetime); writer.Write(StartedAt); writer.Write(FireSound); writer.Write(ArcRoll); writer.Write(ArcPhase);
            return true;
        }
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState) return;
            Kind = (EffectKind)reader.ReadByte(); GameObject o = reader.ReadGameObject(); GameObject t = reader.ReadGameObject(); Owner = o ? o.GetComponent<CharacterBody>() : null; Target = t ? t.GetComponent<CharacterBody>() : null; Origin = reader.ReadVector3(); End = reader.ReadVector3(); Radius = reader.ReadSingle(); Lifetime = reader.ReadSingle(); StartedAt = reader.ReadSingle(); FireSound = reader.ReadBoolean(); ArcRoll = reader.ReadSingle(); ArcPhase = reader.ReadSingle();
        }
        public override void OnStartClient()
        {
            base.OnStartClient(); LoadAssets(); if (FireSound && Owner && !string.IsNullOrEmpty(arcFireSound)) Util.PlaySound(arcFireSound, Owner.gameObject);
            // A bolt is one 18-point line, an orb gets three 32-point rings plus the red native
            // orb art, an EMP three 64-point rings and a strike two.
            if (Kind == EffectKind.Bolt) lines.Add(Line("Lightning", .1f, 18));
            else if (Kind == EffectKind.Orb) { if (orbArt) art = Art(orbArt, transform); for (int i = 0; i < 3; i++) lines.Add(Line("Orb Ring", .07f, 32)); }
            else for (int ring = 0; ring < (Kind == EffectKind.EMP ? 3 : 2); ring++) lines.Add(Line("Pulse", .14f, 64));
        }
        /// <summary>
        /// Builds a red, non-interactive copy of a native effect prefab under the parent and
        /// returns the root, which owns the cloned materials and ramp.
        /// </summary>
        internal static GameObject Art(GameObject prefab, Transform parent)
        {
            if (!prefab) return null;
            // The root starts inactive so the copy's components do not run before they are
            // disabled below.
            GameObject root = new("Bombardment Electrical Art"); root.SetActive(false); root.transform.SetParent(parent, false);
            GameObject copy = Instantiate(prefab, root.transform, false);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
            ArtResources resources = root.AddComponent<ArtResources>();
            resources.Ramp = new(32, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            // A 32-pixel ramp running from a transparent near-black red to Red, given to shaders
            // that remap their colours through it.
            for (int x = 0; x < 32; x++) resources.Ramp.SetPixel(x, 0, Color.Lerp(new(.06f, 0, .01f, 0), Red, x / 31f));
            resources.Ramp.Apply();
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Each material slot gets its own copy so the shared native materials stay
                // unchanged; empty slots stay empty.
                Material[] materials = renderer.sharedMaterials, red = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    if (!materials[i]) continue;
                    Material material = red[i] = new(materials[i]); resources.Materials.Add(material);
                    if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", resources.Ramp);
                    if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Red);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Red);
                }
                renderer.sharedMaterials = red;
            }
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true)) { var main = system.main; main.startColor = Red; }
            // Particle systems are played only after the root has been activated.
            root.SetActive(true);
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true)) system.Play();
            return root;
        }
        private LineRenderer Line(string name, float width, int count)
        {
            // Positions are set in world space each frame by LateUpdate, and the default UI
            // material lets the line colours show as given.
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>(); line.transform.SetParent(transform, false); line.useWorldSpace = true; line.positionCount = count; line.widthMultiplier = width; line.sharedMaterial = UnityEngine.UI.Graphic.defaultGraphicMaterial; line.startColor = line.endColor = Red; line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false; return line;
        }
        private void LateUpdate()
        {
            // life runs from 0 at spawn to 1 at the end of the lifetime, using the same run clock
            // as the server's StartedAt.
            float age = Mathf.Max(0, Run.FixedTimeStamp.now.t - StartedAt), life = Mathf.Clamp01(age / Mathf.Max(.02f, Lifetime));
            Color color = Color.Lerp(Red, new(1, .8f, .8f, 0), life);
            // Non-orb lines fade toward a transparent pink and hide at life 1, while orb rings
            // stay solid red until the orb is destroyed.
            foreach (LineRenderer line in lines) { line.startColor = line.endColor = Kind == EffectKind.Orb ? Red : color; line.enabled = Kind == EffectKind.Orb || life < 1; }
            if (Kind == EffectKind.Bolt && lines.Count > 0)
            {
                // Follows the target's current position when there is one, so a bolt tracks a
                // moving enemy.
                Vector3 destination = Target ? Target.corePosition : End, delta = destination - Origin;
                Vector3 axis = delta.sqrMagnitude > 1e-6f ? delta.normalized : Vector3.forward;
                // Uses right instead of up when the bolt is nearly vertical, so the cross product
                // below stays well defined.
                Vector3 reference = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > .98f ? Vector3.right : Vector3.up;
                Vector3 sideA = Quaternion.AngleAxis(ArcRoll, axis) * Vector3.Cross(axis, reference).normalized;
                Vector3 sideB = Vector3.Cross(axis, sideA).normalized;
                int count = lines[0].positionCount;
                for (int i = 0; i < count; i++)
                {
                    float progress = i / (float)(count - 1);
                    // The jitter is zero at both ends and strongest in the middle, scaled by 0.05
                    // per metre up to 1; a 10 m bolt bends by up to 0.5 m.
                    float tether = Mathf.Sin(progress * Mathf.PI) * Mathf.Min(1, delta.magnitude * .05f);
                    // The pattern changes 25 times a second, and ArcPhase shifts it per bolt.
                    float flicker = Mathf.Floor(age * 25) + ArcPhase;
                    Vector3 offset = sideA * Mathf.Sin(i * 13.7f + flicker * 2.1f) + sideB * Mathf.Cos(i * 7.3f + flicker * 1.3f);
                    lines[0].SetPosition(i, Vector3.Lerp(Origin, destination, progress) + offset * tether);
                }
            }
            else for (int ring = 0; ring < lines.Count; ring++)
            {
                LineRenderer line = lines[ring];
                // Rings grow from 8% of the radius to the full radius along the square root of
                // life; at life 0.25 a ring is 54% of the radius.
                float size = Kind == EffectKind.Orb ? .3f : Radius * Mathf.Lerp(.08f, 1, Mathf.Sqrt(life));
                // The last point equals the first so each ring closes; for EMP and orb effects,
                // rings 1 and 2 swap axes to stand at right angles to ring 0.
                for (int i = 0; i < line.positionCount; i++) { float a = i * Mathf.PI * 2 / (line.positionCount - 1); Vector3 offset = new Vector3(Mathf.Cos(a), .03f + ring * .12f, Mathf.Sin(a)) * size; if (Kind == EffectKind.EMP || Kind == EffectKind.Orb) { if (ring == 1) offset = new Vector3(offset.x, offset.z, offset.y); if (ring == 2) offset = new Vector3(offset.y, offset.x, offset.z); } line.SetPosition(i, transform.position + offset); }
            }
        }
    }
    /// <summary>
    /// Builds the networked Visual prefab and the red lightning impact effect and adds both to the
    /// content pack, doing nothing when the feature is disabled.
    /// </summary>
    internal static void RegisterPrefabs(ContentPack content)
    {
        if (!primary) return;
        GameObject template = new("MELREVEX Bombardment Visual Template"); template.SetActive(false);
        // NetworkTransform sends position every 0.05 s, which is what moves orb visuals on clients
        // as the server moves them.
        template.AddComponent<NetworkIdentity>(); NetworkTransform transform = template.AddComponent<NetworkTransform>(); transform.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform; transform.sendInterval = .05f; template.AddComponent<Visual>();
        visualPrefab = PrefabAPI.InstantiateClone(template, "MELREVEXBombardmentDroneVisual", true); visualPrefab.SetActive(true); UnityEngine.Object.Destroy(template);
        content.networkedObjectPrefabs.Add([visualPrefab]);
        GameObject lightning = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/LightningStrikeImpact");
        if (lightning)
        {
            // The impact clone is not networked; it is added as an effect def and spawned through
            // EffectManager.
            lightningImpact = PrefabAPI.InstantiateClone(lightning, "MELREVEXBombardmentRedLightningImpact", false);
            RecolourLightning(lightningImpact);
            content.effectDefs.Add([new(lightningImpact)]);
        }
        else RaldaLio.Log.Warning("Remote Bombardment Drone: native lightning impact effect is unavailable.");
    }
    /// <summary>
    /// Server-only spawn of a Visual that returns null on clients or before the prefab exists,
    /// which callers must allow for.
    /// </summary>
    private static Visual Spawn(EffectKind kind, CharacterBody owner, CharacterBody target, Vector3 origin, Vector3 end, float radius, float lifetime, bool playFireSound = false, bool varyArc = false)
    {
        if (!NetworkServer.active || !visualPrefab) return null;
        GameObject instance = UnityEngine.Object.Instantiate(visualPrefab, origin, Quaternion.identity);
        Visual visual = instance.GetComponent<Visual>();
        visual.Kind = kind; visual.Owner = owner; visual.Target = target; visual.Origin = origin; visual.End = end; visual.Radius = radius; visual.FireSound = playFireSound;
        // Only arc bolts get a random roll and phase; other effects keep 0, so their shapes do not
        // vary.
        if (varyArc) { visual.ArcRoll = UnityEngine.Random.Range(0f, 360f); visual.ArcPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2); }
        visual.Lifetime = Mathf.Max(.02f, lifetime); visual.StartedAt = Run.FixedTimeStamp.now.t;
        NetworkServer.Spawn(instance);
        // Non-orb effects are destroyed 0.1 s after their lifetime, while orbs are left to
        // ThunderOrb to destroy.
        if (kind != EffectKind.Orb) UnityEngine.Object.Destroy(instance, visual.Lifetime + .1f);
        return visual;
    }
    private static void Impact(Vector3 point, float radius)
    {
        LoadAssets();
        // The effect scale is floored at 0.5 and the colour set to Red; the last argument sends it
        // over the network.
        if (lightningImpact) EffectManager.SpawnEffect(lightningImpact, new() { origin = point, scale = Mathf.Max(.5f, radius), color = Red }, true);
    }
    /// <summary>
    /// Keeps a colour's brightness as its largest channel and its alpha, but replaces its hue with
    /// Red; (0.2, 0.4, 0.3) becomes (0.4, 0.048, 0.064).
    /// </summary>
    private static Color RedTint(Color colour)
    {
        float brightness = Mathf.Max(colour.r, colour.g, colour.b);
        return new(Red.r * brightness, Red.g * brightness, Red.b * brightness, colour.a);
    }
    private static Gradient RedGradient(Gradient original)
    {
        Gradient gradient = new() { mode = original.mode };
        // Colour keys are tinted while alpha keys and the blend mode are kept, so fades look the
        // same as before.
        gradient.SetKeys(original.colorKeys.Select(key => new GradientColorKey(RedTint(key.color), key.time)).ToArray(), original.alphaKeys);
        return gradient;
    }
    private static ParticleSystem.MinMaxGradient RedGradient(ParticleSystem.MinMaxGradient original)
    {
        switch (original.mode)
        {
            case ParticleSystemGradientMode.Color: return new(RedTint(original.color));
            case ParticleSystemGradientMode.TwoColors: return new(RedTint(original.colorMin), RedTint(original.colorMax));
            case ParticleSystemGradientMode.TwoGradients: return new(RedGradient(original.gradientMin), RedGradient(original.gradientMax));
            // The remaining modes (a single gradient or random colour) take the tinted gradient
            // and have their original mode set back.
            default: return new(RedGradient(original.gradient)) { mode = original.mode };
        }
    }
    /// <summary>
    /// Recolours a native lightning effect by tinting its existing colours rather than replacing
    /// them, so brightness differences inside the effect survive.
    /// </summary>
    private static void RecolourLightning(GameObject effect)
    {
        ArtResources resources = effect.AddComponent<ArtResources>();
        resources.Ramp = new(32, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int x = 0; x < 32; x++) resources.Ramp.SetPixel(x, 0, Color.Lerp(new(.04f, 0, 0, 0), Red, x / 31f));
        resources.Ramp.Apply();
        foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
        {
            Material[] original = renderer.sharedMaterials, red = new Material[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                if (!original[i]) continue;
                Material material = red[i] = new(original[i]); resources.Materials.Add(material);
                // Only the colour properties the material actually has are tinted, each keeping
                // its own brightness.
                foreach (string property in new[] { "_TintColor", "_Color", "_EmissionColor" }) if (material.HasProperty(property)) material.SetColor(property, RedTint(material.GetColor(property)));
                if (material.HasProperty("_RemapTex")) material.SetTexture("_RemapTex", resources.Ramp);
            }
            renderer.sharedMaterials = red;
            // Line and trail renderers have their own colour gradients besides their materials, so
            // these are tinted separately.
            if (renderer is LineRenderer line) line.colorGradient = RedGradient(line.colorGradient);
            else if (renderer is TrailRenderer trail) trail.colorGradient = RedGradient(trail.colorGradient);
        }
        foreach (ParticleSystem particle in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particle.main; main.startColor = RedGradient(main.startColor);
            // Color-over-lifetime, color-by-speed and trail colours are only changed when those
            // modules are enabled.
            var colour = particle.colorOverLifetime; if (colour.enabled) colour.color = RedGradient(colour.color);
            var speed = particle.colorBySpeed; if (speed.enabled) speed.color = RedGradient(speed.color);
            var trails = particle.trails;
            if (trails.enabled) { trails.colorOverLifetime = RedGradient(trails.colorOverLifetime); trails.colorOverTrail = RedGradient(trails.colorOverTrail); }
        }
        // Lights keep their brightness but take the red tint.
        foreach (Light light in effect.GetComponentsInChildren<Light>(true)) light.color = RedTint(light.color);
    }
}
