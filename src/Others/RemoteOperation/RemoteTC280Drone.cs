/*
 * Gives a player-controlled TC-280 drone body four skills: a machine gun that spins up and builds
 * heat, salvos of twin rockets, fuel-limited thrusters, and a timed overdrive that swaps the gun
 * and rocket for stronger variants. Bind creates the config entries, Register builds the skill and
 * buff definitions, Refresh copies config values into them, and Install adds a Control component
 * to the body, fills its skill slots and applies Harmony patches. Control keeps the per-body spin,
 * heat, fuel, overdrive flag and lock-on target that the entity states read and change. While
 * rockets are fired, the owner, destination and target pass through thread-static fields that the
 * projectile patch reads during the synchronous spawn.
 */
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Drone.DroneWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace Tweaks.Others.RemoteOperation;

internal static class RemoteTC280Drone
{
    /// <summary>
    /// Prefix for every config section; each group section is named this prefix, " - ", and the
    /// skill name.
    /// </summary>
    internal const string Root = "Remote Operation - TC-280 Prototype";
    private const string GunName = "Heavy Machine Gun";
    private const string RocketName = "Twin Rocket";
    private const string ThrusterName = "Auxiliary Thrusters";
    private const string ArsenalName = "Full Arsenal";
    /// <summary>
    /// The arsenal variants reuse these machine names, so each overriding skill runs on the same
    /// state machine as the normal skill it replaces.
    /// </summary>
    private const string GunMachine = "3QSTC280Gun";
    private const string RocketMachine = "3QSTC280Rocket";
    private const string ThrusterMachine = "3QSTC280Thruster";
    private const string ArsenalMachine = "3QSTC280Arsenal";
    /// <summary>
    /// Wwise event played on a dedicated emitter while the gun is hot enough to burn its firer.
    /// </summary>
    private const string OverheatSound = "Play_item_proc_igniteOnKill_Loop";
    /// <summary>
    /// Lower bound in seconds for the derived cooldowns: the arsenal rocket recharge, the thruster
    /// recharge and the fuel refill interval.
    /// </summary>
    private const float MinimumCooldown = 0.5f;
    /// <summary>
    /// Set and Unset both pass this same priority so that the override SwapArsenalSkill adds is the
    /// one it later removes.
    /// </summary>
    private const GenericSkill.SkillOverridePriority ArsenalOverride = GenericSkill.SkillOverridePriority.Upgrade;

    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> gunOn, rocketOn, thrusterOn, arsenalOn;
    private static ConfigEntry<bool> attackSpeedScaling;
    private static ConfigEntry<float>
        gunDamage, gunProc, startRate, maxRate, spinUp, wideSpread, tightSpread, firingSlow,
        spinDown, spinDownDelay, heatBuildTime, heatCoolDelay, heatCoolTime;

    private static ConfigEntry<float>
        rocketDamage, rocketRadius, rocketRecharge, rocketProcOverride, rocketSalvoInterval;

    private static ConfigEntry<float> thrustSpeed, fuelCapacity, fuelRechargeDelay, fuelRefillTime, fuelPerStock;

    private static ConfigEntry<float>
        arsenalDuration, arsenalRecharge, arsenalStartRate, arsenalMaxRate, arsenalSpinUp,
        arsenalWideSpread, arsenalTightSpread, arsenalRocketRate, lockRange, lockAngle, turnSpeed;

    private static SkillDef primary, secondary, utility, special, arsenalPrimary, arsenalSecondary;
    private static BuffDef thrusterBuff, arsenalBuff;
    private static GameObject rocketPrefab, arsenalActivationEffect, arsenalAuraPrefab, barrelFirePrefab;
    private static bool assetsLoaded;

    /// <summary>
    /// LaunchRockets.Fire sets these three fields around its FireMissile call and then restores
    /// them, and the ConfigureRocket postfix reads them. This lets the postfix recognise this
    /// body's rockets and hand each its guidance data. Thread-static storage keeps values set on
    /// one thread from being seen on another.
    /// </summary>
    [ThreadStatic] private static CharacterBody firingRockets;
    [ThreadStatic] private static Vector3 rocketDestination;
    [ThreadStatic] private static HurtBox rocketTarget;

    internal static readonly Type[] States = [typeof(MachineGun), typeof(LaunchRockets), typeof(Thrusters), typeof(Arsenal)];
    /// <summary>
    /// AccessTools reaches the moveSpeed setter whatever its access level, so AfterStats can write
    /// the slowed speed after stats are recalculated.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SetMoveSpeed =
        AccessTools.PropertySetter(typeof(CharacterBody), nameof(CharacterBody.moveSpeed));

    /// <summary>
    /// Reads the live config value and clamps negatives to zero, so a -1 proc override reads as 0
    /// here; RocketProc and ConfigureRocket check the raw value for the sign instead.
    /// </summary>
    private static float Value(ConfigEntry<float> entry) => Mathf.Max(0f, Config.ConfigManager.Get(entry));
    /// <summary>
    /// Used wherever a duration is a divisor: a duration set to 0 becomes 0.02 s, so a zero spin-up
    /// reaches full spin after one 0.02 s step instead of dividing by zero.
    /// </summary>
    private static float PositiveTime(ConfigEntry<float> entry) => Mathf.Max(0.02f, Value(entry));

    private static ConfigEntry<float> Bind(string group, string key, float value, string description)
        => RemoteDroneSkills.Number(Root + " - " + group, key, value, description);

    /// <summary>
    /// These per-skill switches are startup values; Install reads them once to decide which slots
    /// and patches to set up.
    /// </summary>
    private static ConfigEntry<bool> Toggle(string group)
        => Config.ConfigManager.BindStartupBool(Root + " - " + group, "Changes Enabled", true,
            "Enable this skill for the player-controlled TC-280. Restart to apply.");

    /// <summary>
    /// Must run before Register and Install, which read enabled and the four toggles through
    /// .Value.
    /// </summary>
    internal static void Bind()
    {
        enabled = Config.ConfigManager.BindStartupBool(Root, "Changes Enabled", true,
            "Enable the player-controlled TC-280 skill kit. Restart to apply.");
        gunOn = Toggle(GunName);
        rocketOn = Toggle(RocketName);
        thrusterOn = Toggle(ThrusterName);
        arsenalOn = Toggle(ArsenalName);

        gunDamage = Bind(GunName, "Bullet Damage (%)", 220f, "Damage per bullet.");
        gunProc = Bind(GunName, "Proc Coefficient", 0.5f,
            "Proc coefficient per bullet in both firing modes.");
        startRate = Bind(GunName, "Initial Fire Rate (shots/s)", 10f / 3f,
            "Fire rate before spin-up at base attack speed.");
        maxRate = Bind(GunName, "Full Spin Fire Rate (shots/s)", 10f,
            "Fire rate at full spin-up and base attack speed.");
        spinUp = Bind(GunName, "Spin-Up Time (s)", 4f,
            "Seconds of held fire to reach full fire rate and accuracy.");
        wideSpread = Bind(GunName, "Initial Spread (degrees)", 8f, "Maximum spread when starting to fire.");
        tightSpread = Bind(GunName, "Full Spin Spread (degrees)", 1f, "Maximum spread after spin-up.");
        firingSlow = Bind(GunName, "Movement Penalty (%)", 40f, "Movement speed reduction while firing.");
        // Unlike the float entries, this toggle is read live through ConfigManager.Get in GunRate
        // and in the stats text.
        attackSpeedScaling = Config.ConfigManager.BindBool(
            Root + " - " + GunName,
            "Scale Fire Rate With Attack Speed",
            true,
            "Attack speed scales the initial and full-spin fire rates in both modes. Spin-up time stays fixed.",
            false);
        spinDown = Bind(GunName, "Spin-Down Time (s)", 1f,
            "Time for fully spun-up barrels to stop after releasing Primary.");
        spinDownDelay = Bind(GunName, "Spin-Down Delay (s)", 0.5f,
            "Time after releasing Primary before the barrels begin slowing down.");
        heatBuildTime = Bind(GunName, "Time To Overheat (s)", 14f,
            "Continuous firing time from cold to overheated, in either firing mode.");
        heatCoolDelay = Bind(GunName, "Cooling Delay (s)", 1f,
            "Time after firing stops before heat begins to dissipate.");
        heatCoolTime = Bind(GunName, "Cooling Time (s)", 5f,
            "Time to cool completely from maximum heat once cooling begins.");

        rocketDamage = Bind(RocketName, "Damage Per Rocket (%)", 400f,
            "Damage dealt to each enemy in a rocket's blast.");
        rocketRadius = Bind(RocketName, "Blast Radius (m)", 6f, "Damage radius per rocket.");
        rocketRecharge = Bind(RocketName, "Recharge (s)", 6f,
            "Base time to regain one rocket salvo.");
        // Any negative value means no override; code compares the raw entry with zero because
        // Value would turn -1 into 0.
        rocketProcOverride = Bind(RocketName, "Proc Coefficient Override", -1f,
            "Effective proc coefficient per explosion. Use -1 for the native rocket value.");
        rocketSalvoInterval = Bind(RocketName, "Salvo Interval (s)", 0.5f,
            "Minimum time between salvos when holding Secondary.");

        thrustSpeed = Bind(ThrusterName, "Thrust Speed (m/s)", 20f,
            "Additional flight velocity the motor accelerates toward in the movement direction while boosting.");
        fuelCapacity = Bind(ThrusterName, "Fuel Capacity (s)", 5f, "Continuous boost time on a full fuel gauge.");
        fuelRechargeDelay = Bind(ThrusterName, "Fuel Recharge Delay (s)", 1f,
            "Cooldown after boosting stops and before fuel starts refilling.");
        fuelRefillTime = Bind(ThrusterName, "Fuel Refill Time (s)", 12f,
            "Time to refill one base tank before cooldown reduction.");
        // Applies only with two or more stocks: with 3 stocks at 50%, FuelMaximum is 1 + 3 × 0.5 =
        // 2.5 base tanks.
        fuelPerStock = Bind(ThrusterName, "Extra Fuel Per Stock (%)", 50f,
            "When you have more than one utility stock, each stock adds this percentage of the base fuel capacity.");

        arsenalDuration = Bind(ArsenalName, "Duration (s)", 15f, "Time spent in Full Arsenal.");
        arsenalRecharge = Bind(ArsenalName, "Cooldown After Expiry (s)", 30f,
            "Cooldown beginning when Full Arsenal ends.");
        arsenalStartRate = Bind(ArsenalName, "Initial Fire Rate (shots/s)", 5f,
            "Initial gun fire rate at base attack speed.");
        arsenalMaxRate = Bind(ArsenalName, "Full Spin Fire Rate (shots/s)", 20f,
            "Gun fire rate at full spin-up and base attack speed.");
        arsenalSpinUp = Bind(ArsenalName, "Spin-Up Time (s)", 2f,
            "Seconds of held fire to reach full fire rate and accuracy.");
        arsenalWideSpread = Bind(ArsenalName, "Initial Spread (degrees)", 5f,
            "Maximum spread when starting to fire.");
        arsenalTightSpread = Bind(ArsenalName, "Full Spin Spread (degrees)", 0f, "Maximum spread after spin-up.");
        arsenalRocketRate = Bind(ArsenalName, "Rocket Recharge Speed Multiplier", 4f,
            "Twin Rocket recharge speed while Full Arsenal is active.");
        lockRange = Bind(ArsenalName, "Rocket Lock-On Range (m)", 100f,
            "Maximum range for locking onto a visible enemy.");
        lockAngle = Bind(ArsenalName, "Rocket Lock-On Half Angle (degrees)", 25f,
            "Maximum angle between your aim and the lock-on target.");
        turnSpeed = Bind(ArsenalName, "Rocket Turn Speed (degrees/s)", 360f,
            "Maximum turn speed of each homing rocket.");
    }

    /// <summary>
    /// Utility skill whose readiness also depends on Control.CanThrust, so it cannot start while
    /// thrusting, during recharge, with an empty tank, or before Utility is released after the tank
    /// ran dry.
    /// </summary>
    private sealed class ThrusterSkill : SkillDef
    {
        public override bool IsReady(GenericSkill slot)
            => slot.TryGetComponent(out Control control) && control.CanThrust && base.IsReady(slot);

        /// <summary>
        /// One finished recharge restores every stock at once; Control.FixedUpdate refills fuel
        /// only once stock is back at maxStock, so the cooldown acts as a single delay before
        /// refilling.
        /// </summary>
        public override int GetRechargeStock(GenericSkill slot) => Mathf.Max(1, slot.maxStock);
    }

    private sealed class RocketSkill : SkillDef
    {
        /// <summary>
        /// Needs the rocket prefab, Secondary held, and the salvo interval elapsed on Control, on
        /// top of the normal stock checks.
        /// </summary>
        public override bool CanExecute(GenericSkill slot)
            => rocketPrefab && slot.TryGetComponent(out Control control) && control.CanFireRocket && base.CanExecute(slot);

        public override void OnExecute(GenericSkill slot)
        {
            // Checks again so the salvo timer is pushed back only when a salvo actually goes out.
            if (!CanExecute(slot)) return;
            slot.GetComponent<Control>().DelayNextRocketSalvo();
            base.OnExecute(slot);
        }

        public override EntityState InstantiateNextState(GenericSkill slot)
        {
            // Runs where the skill executes; the aim, destination and target set here travel with
            // the state through LaunchRockets.OnSerialize.
            LaunchRockets state = (LaunchRockets)base.InstantiateNextState(slot);
            InputBankTest input = slot.GetComponent<InputBankTest>();
            Control control = slot.GetComponent<Control>();
            // Without an InputBankTest, the body's own forward direction is used as the aim.
            state.Aim = input ? input.GetAimRay() : new Ray(slot.transform.position, slot.transform.forward);
            state.Destination = control.GetRocketDestination(state.Aim);
            // Only the homing variant carries a lock, and only if the locked hurt box is still a
            // live enemy within lock range.
            if (this == arsenalSecondary && control && ValidTarget(slot.characterBody, control.LockedTarget, state.Aim.origin))
                state.Target = control.LockedTarget;
            return state;
        }
    }

    /// <summary>
    /// Empty when Register returned early and the buffs were never created.
    /// </summary>
    internal static BuffDef[] Buffs => thrusterBuff ? [thrusterBuff, arsenalBuff] : [];

    internal static void Register()
    {
        // When the kit is disabled every SkillDef stays null, which makes Refresh and Install
        // return at their !primary checks.
        if (!enabled.Value) return;
        primary = RemoteDroneSkills.MakeSkill("TC280MachineGun", GunName, "", typeof(MachineGun), GunMachine, 0f, null,
            false, ScriptableObject.CreateInstance<SkillDef>(), false);
        secondary = RemoteDroneSkills.MakeSkill("TC280TwinRocket", RocketName, "", typeof(LaunchRockets), RocketMachine,
            Value(rocketRecharge), null, false, ScriptableObject.CreateInstance<RocketSkill>(), true);
        utility = RemoteDroneSkills.MakeSkill("TC280Thrusters", ThrusterName, "", typeof(Thrusters), ThrusterMachine,
            Value(fuelRechargeDelay), null, true, ScriptableObject.CreateInstance<ThrusterSkill>(), true);
        special = RemoteDroneSkills.MakeSkill("TC280Arsenal", ArsenalName, "", typeof(Arsenal), ArsenalMachine,
            Value(arsenalRecharge), null, true, ScriptableObject.CreateInstance<SkillDef>(), true);
        arsenalPrimary = RemoteDroneSkills.MakeSkill("TC280ArsenalMachineGun", "Overdriven Machine Gun", "",
            typeof(MachineGun), GunMachine, 0f, null, false, ScriptableObject.CreateInstance<SkillDef>(), false);
        arsenalSecondary = RemoteDroneSkills.MakeSkill("TC280ArsenalTwinRocket", "Homing Twin Rocket", "",
            typeof(LaunchRockets), RocketMachine, Value(rocketRecharge), null, false,
            ScriptableObject.CreateInstance<RocketSkill>(), false);

        // Firing the gun never spends stock, and its cooldown display is hidden.
        primary.stockToConsume = arsenalPrimary.stockToConsume = 0;
        primary.hideCooldown = arsenalPrimary.hideCooldown = true;
        // Assigning an arsenal variant does not refill it; SwapArsenalSkill copies stock and
        // recharge progress across itself.
        arsenalPrimary.fullRestockOnAssign = arsenalSecondary.fullRestockOnAssign = false;

        // A salvo does not restart a recharge that is already under way.
        secondary.resetCooldownTimerOnUse = false;
        // Holding Secondary keeps firing salvos, spaced by the salvo interval through
        // RocketSkill.CanExecute.
        secondary.mustKeyPress = arsenalSecondary.mustKeyPress = false;
        special.mustKeyPress = true;
        // The cooldown stays blocked until Arsenal.OnExit unblocks it, so the recharge starts when
        // Full Arsenal ends.
        special.isCooldownBlockedUntilManuallyReset = true;
        utility.isCombatSkill = false;

        thrusterBuff = MakeBuff("3QSTC280Thrusters", new Color(1f, 0.68f, 0.29f));
        arsenalBuff = MakeBuff("3QSTC280FullArsenal", new Color(1f, 0.44f, 0.18f));
        // Copies the current config values into the newly built definitions.
        Refresh();
    }

    private static BuffDef MakeBuff(string name, Color colour)
    {
        BuffDef buff = ScriptableObject.CreateInstance<BuffDef>();
        buff.name = name;
        buff.buffColor = colour;
        return buff;
    }

    internal static void Refresh()
    {
        // Returns early when Register did not build the skills.
        if (!primary) return;
        secondary.baseRechargeInterval = Value(rocketRecharge);
        // The arsenal recharge is the normal one divided by the rate multiplier: 6 s / 4 = 1.5 s;
        // at a multiplier of 20 the 0.3 s result is raised to 0.5 s.
        arsenalSecondary.baseRechargeInterval = Mathf.Max(MinimumCooldown, Value(rocketRecharge) / RocketRate);
        // Matching stock settings keep stock counts valid when SwapArsenalSkill moves between the
        // two rocket skills.
        arsenalSecondary.baseMaxStock = secondary.baseMaxStock;
        arsenalSecondary.requiredStock = secondary.requiredStock;
        arsenalSecondary.rechargeStock = secondary.rechargeStock;
        secondary.stockToConsume = arsenalSecondary.stockToConsume = 1;
        // The utility cooldown is the pause before fuel starts refilling, not the refill itself.
        utility.baseRechargeInterval = Mathf.Max(MinimumCooldown, Value(fuelRechargeDelay));
        utility.stockToConsume = 1;
        special.baseRechargeInterval = Value(arsenalRecharge);

        // Text is given as delegates, so each description reflects the config values at the time
        // it is read.
        Tweaks.Survivors.SurvivorSettings.SetSkillText(primary, () => GunText(spinUp, false));
        Tweaks.Survivors.SurvivorSettings.SetSkillText(arsenalPrimary, () => GunText(arsenalSpinUp, true));
        Tweaks.Survivors.SurvivorSettings.SetSkillText(secondary, RocketText);
        Tweaks.Survivors.SurvivorSettings.SetSkillText(arsenalSecondary,
            () => RocketText() + $" Rockets home onto the marked enemy within <style=cIsUtility>{Value(lockRange):0.##}m</style>.");
        Tweaks.Survivors.SurvivorSettings.SetSkillText(utility, () =>
            $"Hold to thrust in the direction you move. A full base tank lasts <style=cIsUtility>{Value(fuelCapacity):0.##}s</style>. Fuel refills after the cooldown. Extra utility stocks increase fuel capacity.");
        Tweaks.Survivors.SurvivorSettings.SetSkillText(special, () =>
            $"<style=cIsUtility>Overdrive</style> the Heavy Machine Gun and Twin Rocket for <style=cIsUtility>{Value(arsenalDuration):0.##}s</style>.");
        // Registers extra stat lines and a proc value with the LookingGlass compatibility helper.
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(primary,
            () => $"\nFire Rate: {Value(startRate):0.##}–{Value(maxRate):0.##}/s at base attack speed\nSpread: {Value(wideSpread):0.##}° to {Value(tightSpread):0.##}°\nAttack Speed Scaling: {(Config.ConfigManager.Get(attackSpeedScaling) ? "Yes" : "No")}",
            () => Value(gunProc), null);
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(arsenalPrimary,
            () => $"\nFire Rate: {Value(arsenalStartRate):0.##}–{Value(arsenalMaxRate):0.##}/s at base attack speed\nSpread: {Value(arsenalWideSpread):0.##}° to {Value(arsenalTightSpread):0.##}°\nAttack Speed Scaling: {(Config.ConfigManager.Get(attackSpeedScaling) ? "Yes" : "No")}",
            () => Value(gunProc), null);
        // Rocket proc is passed as the RocketProc method, which returns the override or the native
        // prefab's coefficient.
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(secondary,
            () => $"\nBlast Radius: {Value(rocketRadius):0.##}m", RocketProc, null);
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(arsenalSecondary,
            () => $"\nBlast Radius: {Value(rocketRadius):0.##}m\nLock-On Range: {Value(lockRange):0.##}m",
            RocketProc, null);
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(utility,
            () => $"\nThrust Speed: {Value(thrustSpeed):0.##}m/s\nBase Fuel Refill Time: {Value(fuelRefillTime):0.##}s",
            null, null);
        Tweaks.ModCompatibility.LookingGlassSkillStats.Register(special,
            () => $"\nCooldown After Expiry: {Value(arsenalRecharge):0.##}s", null, null);
    }

    /// <summary>
    /// Without the empowered flag, the description adds the self-ignite sentence;
    /// Control.CanSelfBurn is false during Full Arsenal. The movement penalty is clamped to 0–100
    /// here, like the Clamp01 in AfterStats.
    /// </summary>
    private static string GunText(ConfigEntry<float> ramp, bool empowered)
        => $"Fire for <style=cIsDamage>{Value(gunDamage):0.##}% damage</style> per shot. Hold to increase fire rate and tighten spread over <style=cIsUtility>{Value(ramp):0.##}s</style>. <style=cDeath>Move {Mathf.Clamp(Value(firingSlow), 0f, 100f):0.##}% slower</style> while firing. Shots at full heat <style=cIsDamage>Ignite</style> enemies"
        + (empowered ? "." : ". Every other shot at full heat <style=cDeath>ignites you</style>.");

    private static string RocketText()
        => $"Fire two rockets for <style=cIsDamage>{Value(rocketDamage):0.##}% damage each</style> in a <style=cIsUtility>{Value(rocketRadius):0.##}m</style> blast.";

    internal static void Install(GameObject body)
    {
        // Does nothing if Register did not build the skills or this body already has a Control.
        if (!primary || body.GetComponent<Control>()) return;
        // Each icon prefers the body's own slot icon and falls back to the named survivor's icon.
        primary.icon = RemoteDroneSkills.VanillaIcon(body.name, "Primary", RemoteDroneSkills.VanillaIcon("CommandoBody", "Special"));
        secondary.icon = RemoteDroneSkills.VanillaIcon(body.name, "Secondary", RemoteDroneSkills.VanillaIcon("EngiBody", "Secondary"));
        utility.icon = TintIcon(RemoteDroneSkills.VanillaIcon("ToolbotBody", "Utility", primary.icon), new Color(0.22f, 0.75f, 1f));
        special.icon = TintIcon(RemoteDroneSkills.VanillaIcon("ToolbotBody", "Special", primary.icon, 1), new Color(1f, 0.64f, 0.22f));
        arsenalPrimary.icon = TintIcon(primary.icon, new Color(1f, 0.48f, 0.16f));
        arsenalSecondary.icon = TintIcon(secondary.icon, new Color(1f, 0.48f, 0.16f));
        // Buff icons are borrowed from existing buffs.
        thrusterBuff.iconSprite = RoR2Content.Buffs.CloakSpeed.iconSprite;
        arsenalBuff.iconSprite = RoR2Content.Buffs.TeamWarCry.iconSprite;
        body.AddComponent<Control>();
        if (gunOn.Value) SetSlot(body, "Primary", GunMachine, primary);
        if (rocketOn.Value) SetSlot(body, "Secondary", RocketMachine, secondary);
        if (thrusterOn.Value) SetSlot(body, "Utility", ThrusterMachine, utility);
        if (arsenalOn.Value) SetSlot(body, "Special", ArsenalMachine, special);
        // Assets are loaded once the game finishes loading, when the entity state catalogs can be
        // queried.
        RoR2Application.onLoad += LoadAssets;
        Harmony harmony = new("quameTia.sybeVia.RemoteTC280Drone");
        // Always patched: the postfix applies the movement penalty while the gun is firing.
        harmony.Patch(AccessTools.Method(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats)),
            postfix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(AfterStats)));
        // The burn patch matters only when the gun, and so self-burning, is in use.
        if (gunOn.Value) harmony.Patch(AccessTools.Method(typeof(BurnEffectController), nameof(BurnEffectController.Start)),
            prefix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(SilenceSelfBurnLoop)));
        if (thrusterOn.Value)
        {
            // Thrust is added inside the player fly state, and the utility icon's cooldown text is
            // replaced with the thruster countdown.
            harmony.Patch(AccessTools.Method(typeof(PlayerFlyState), nameof(PlayerFlyState.PerformInputs)),
                postfix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(ApplyThrust)));
            harmony.Patch(AccessTools.Method(typeof(SkillIcon), nameof(SkillIcon.LateUpdate)),
                postfix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(ShowThrusterCooldown)));
        }
        if (rocketOn.Value)
        {
            // Rocket setup and the single-target impact replacement are needed only when Twin
            // Rocket is on.
            harmony.Patch(AccessTools.Method(typeof(ProjectileManager), nameof(ProjectileManager.InitializeProjectile)),
                postfix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(ConfigureRocket)));
            harmony.Patch(AccessTools.Method(typeof(ProjectileSingleTargetImpact), nameof(ProjectileSingleTargetImpact.OnProjectileImpact)),
                prefix: new HarmonyMethod(typeof(RemoteTC280Drone), nameof(ReplaceSingleTargetImpact)));
        }
    }

    private static void SetSlot(GameObject body, string slot, string machine, SkillDef skill)
    {
        RemoteDroneSkills.AddMachine(body, machine);
        RemoteDroneSkills.SetSkill(body, slot, skill);
    }

    /// <summary>
    /// Returns a recoloured copy of a sprite's region. The source texture is blitted to a render
    /// texture first, so its pixels are read from the GPU copy. Without a graphics device, such as
    /// on a headless server, the sprite is returned unchanged.
    /// </summary>
    private static Sprite TintIcon(Sprite source, Color tint)
    {
        if (!source || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return source;
        // The active render texture is restored and the temporary one released in finally, even if
        // reading fails.
        RenderTexture previous = RenderTexture.active;
        RenderTexture copy = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
        try
        {
            Graphics.Blit(source.texture, copy);
            RenderTexture.active = copy;
            Rect rect = source.textureRect;
            // Only the sprite's own rectangle is read, so a sprite packed in an atlas becomes a
            // standalone texture of that size.
            Texture2D tinted = new((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            tinted.ReadPixels(rect, 0, 0);
            Color[] pixels = tinted.GetPixels();
            for (int index = 0; index < pixels.Length; index++)
            {
                // Dark markings become shades of the action colour, while the
                // vanilla glow/reticle highlights are preserved as white.
                float luminance = pixels[index].grayscale;
                // Brightness picks a shade between a dim tint and the full tint: luminance 0 gives
                // tint × 0.11, and anything at or above about 0.645 reaches the full tint.
                Color recoloured = Color.Lerp(tint * 0.11f, tint, Mathf.Clamp01(luminance * 1.55f));
                // Bright pixels then blend toward white: luminance 0.82 is halfway at (0.82 −
                // 0.64) / 0.36 = 0.5, and luminance 1 is pure white.
                recoloured = Color.Lerp(recoloured, Color.white, Mathf.Clamp01((luminance - 0.64f) / 0.36f));
                recoloured.a = pixels[index].a;
                pixels[index] = recoloured;
            }
            tinted.SetPixels(pixels);
            // Uploads without mipmaps and releases the CPU-side copy, leaving the texture
            // non-readable.
            tinted.Apply(false, true);
            tinted.wrapMode = TextureWrapMode.Clamp;
            // The source pivot in pixels is turned into the 0–1 fraction Sprite.Create expects.
            return Sprite.Create(tinted, new Rect(0f, 0f, tinted.width, tinted.height),
                new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height),
                source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(copy);
        }
    }

    private static void LoadAssets()
    {
        // Runs only once even though onLoad and several states each call it.
        if (assetsLoaded) return;
        assetsLoaded = true;
        // Calls EntityStatePreloadCatalog.LoadEntityStateContent through reflection for each
        // listed state, passing enum value 0 of its second parameter's type. This fills the static
        // projectile, effect and sound fields those states expose before this file reads them.
        var method = AccessTools.Method(typeof(EntityStatePreloadCatalog), nameof(EntityStatePreloadCatalog.LoadEntityStateContent));
        object phase = Enum.ToObject(method.GetParameters()[1].ParameterType, 0);
        foreach (Type type in new[] { typeof(FireMegaTurret), typeof(FireTwinRocket), typeof(EntityStates.Toolbot.ToolbotDash) })
            method.Invoke(null, [EntityStateCatalog.GetStateIndex(type), phase]);
        rocketPrefab = FireTwinRocket.projectilePrefab;
        arsenalActivationEffect = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/TeamWarCryActivation");
        arsenalAuraPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/TemporaryVisualEffects/TeamWarCryAura");
        // Headless servers still deserialize the networked character body.
        // Skip the client-only overheat prefab there, but retain it wherever
        // rendering is available.
        if (NetworkClient.active || SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            barrelFirePrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Grandparent/OverheatTemporaryVisualEffect.prefab").WaitForCompletion();
        // A missing rocket prefab only logs a warning; RocketSkill.CanExecute then refuses every
        // salvo.
        if (rocketOn.Value && !rocketPrefab)
            RaldaLio.Log.Warning("Remote TC-280: native Twin Rocket projectile is unavailable.");
    }

    /// <summary>
    /// Floored at 0.01 so Refresh never divides the rocket recharge by zero.
    /// </summary>
    private static float RocketRate => Mathf.Max(0.01f, Value(arsenalRocketRate));

    private static float RocketProc()
    {
        // A non-negative override is returned as is; otherwise the shown value is the projectile
        // coefficient times the blast coefficient, for example 1 × 0.5 = 0.5, or 0 when the prefab
        // is not loaded.
        if (Config.ConfigManager.Get(rocketProcOverride) >= 0f) return Value(rocketProcOverride);
        ProjectileController projectile = rocketPrefab ? rocketPrefab.GetComponent<ProjectileController>() : null;
        ProjectileExplosion explosion = rocketPrefab ? rocketPrefab.GetComponent<ProjectileExplosion>() : null;
        return projectile ? projectile.procCoefficient * (explosion ? explosion.blastProcCoefficient : 1f) : 0f;
    }

    private static void AfterStats(CharacterBody __instance)
    {
        // Runs after every stat recalculation; MachineGun marks stats dirty on entry and exit so
        // the slow starts and stops with firing. At 40%, speed is multiplied by 0.6.
        if (__instance.TryGetComponent(out Control control) && control.Firing)
            SetMoveSpeed.Invoke(__instance, [__instance.moveSpeed * (1f - Mathf.Clamp01(Value(firingSlow) / 100f))]);
    }

    // Self-inflicted burns keep their visuals but drop the looping burn audio.
    private static void SilenceSelfBurnLoop(BurnEffectController __instance)
    {
        // Acts only on the normal burn effect of a body whose Control has self-burned during the
        // current heat cycle. The copied params keep only the overlay material and fire prefab, so
        // every other field, the looping sound included, is left at its default.
        BurnEffectController.EffectParams effect = __instance.effectType;
        if (effect == null || effect != BurnEffectController.normalEffect
            || !__instance.TryGetComponent(out DotController dot) || !dot.victimObject
            || !dot.victimObject.TryGetComponent(out Control control) || !control.SelfBurnedThisHeatCycle) return;
        __instance.effectType = new BurnEffectController.EffectParams { overlayMaterial = effect.overlayMaterial, fireEffectPrefab = effect.fireEffectPrefab };
    }

    // Adds the thruster speed after the native fly state has applied its
    // movement inputs.
    private static void ApplyThrust(PlayerFlyState __instance)
    {
        // Only the authority moves the body, and only while the Thrusters state has set Thrusting.
        if (!__instance.isAuthority || !__instance.gameObject.TryGetComponent(out Control control) || !control.Thrusting) return;
        InputBankTest input = __instance.GetComponent<InputBankTest>();
        RigidbodyMotor motor = __instance.GetComponent<RigidbodyMotor>();
        // Thrust follows the current move direction; a zero move vector normalises to zero, so
        // hovering without input adds nothing.
        if (input && input.skill3.down && motor && control.Fuel > 0f)
            motor.moveVector += motor.moveVector.normalized * Value(thrustSpeed);
    }

    private static void ShowThrusterCooldown(SkillIcon __instance)
    {
        GenericSkill slot = __instance.targetSkill;
        // Applies only to the utility icon holding this file's thruster skill, and only while a
        // thruster countdown remains.
        if (!slot || slot.skillDef != utility || !__instance.cooldownText || !slot.TryGetComponent(out Control control) || control.ThrustCooldown <= 0f) return;
        // Rounds up, so 2.3 s of remaining cooldown shows as 3.
        __instance.cooldownText.SetText(Mathf.CeilToInt(control.ThrustCooldown).ToString(), true);
        __instance.cooldownText.gameObject.SetActive(true);
    }

    /// <summary>
    /// Returns the nearest world or precise-entity hit along the camera-adjusted aim ray, or a
    /// point 1000 m plus the camera extension away when nothing is hit.
    /// </summary>
    private static Vector3 GetWeaponAimPoint(Ray aim, CharacterBody owner)
    {
        Ray ray = CameraRigController.ModifyAimRayIfApplicable(aim, owner.gameObject, out float extension);
        float distance = 1000f + extension;
        Vector3 point = ray.GetPoint(distance);
        foreach (RaycastHit hit in Physics.RaycastAll(ray, distance,
            LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
        {
            HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
            // Skips the owner's own hurt boxes and colliders, and any hit not nearer than the best
            // found so far, because RaycastAll returns hits in no set order.
            if ((hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.body == owner)
                || hit.collider.transform.IsChildOf(owner.transform) || hit.distance >= distance) continue;
            distance = hit.distance;
            point = hit.point;
        }
        return point;
    }

    private static bool ValidTarget(CharacterBody owner, HurtBox target, Vector3 origin)
    {
        // A null target, a dead or teamless body, an owner with no team, a non-enemy team, or a
        // distance beyond lock range all give false. Distances are compared squared: a 100 m range
        // allows a squared distance of 10000.
        HealthComponent health = target ? target.healthComponent : null;
        float range = Value(lockRange);
        return health && health.alive && health.body && health.body.teamComponent
            && owner && owner.teamComponent
            && TeamMask.GetEnemyTeams(owner.teamComponent.teamIndex).HasTeam(health.body.teamComponent.teamIndex)
            && (target.transform.position - origin).sqrMagnitude <= range * range;
    }

    // Cosmetic exhaust trails on both sides of the body's core.
    private static GameObject CreateThrusterVisual(CharacterBody body)
    {
        GameObject root = new("TC-280 Auxiliary Thrusters");
        root.transform.SetParent(body.coreTransform, false);
        // Exhaust size follows body radius, kept within 0.65–3.
        float scale = Mathf.Clamp(body.radius, 0.65f, 3f);
        Color hot = new(0.28f, 0.78f, 1f, 0.9f), cold = new(0.08f, 0.37f, 1f, 0f);
        // Side takes -1 and then 1, mirroring one emitter to each side, slightly below and behind
        // the core.
        for (int side = -1; side <= 1; side += 2)
        {
            GameObject emitter = new("Thruster exhaust");
            emitter.transform.SetParent(root.transform, false);
            emitter.transform.localPosition = new Vector3(side * 0.55f, -0.14f, -0.8f) * scale;
            TrailRenderer trail = emitter.AddComponent<TrailRenderer>();
            trail.sharedMaterial = UnityEngine.UI.Graphic.defaultGraphicMaterial;
            trail.time = 0.23f;
            trail.minVertexDistance = 0.08f;
            trail.startColor = hot;
            trail.endColor = cold;
            trail.startWidth = 0.23f * scale;
            trail.endWidth = 0f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }
        return root;
    }

    private static void ConfigureRocket(ProjectileController projectileController, FireProjectileInfo fireProjectileInfo)
    {
        // The postfix runs for every projectile, so it acts only on projectiles of the rocket
        // prefab owned by the body that LaunchRockets.Fire is currently firing for.
        if (!firingRockets || fireProjectileInfo.owner != firingRockets.gameObject || fireProjectileInfo.projectilePrefab != rocketPrefab)
            return;
        ProjectileDamage damage = projectileController.GetComponent<ProjectileDamage>();
        // Tags rocket damage as Secondary.
        if (damage) damage.damageType.damageSource = DamageSource.Secondary;
        ProjectileExplosion explosion = projectileController.GetComponent<ProjectileExplosion>();
        if (explosion)
        {
            explosion.blastRadius = Value(rocketRadius);
            // A coefficient of 1 with no falloff deals the full per-rocket damage to each enemy in
            // the radius, matching the Damage Per Rocket setting.
            explosion.blastDamageCoefficient = 1f;
            explosion.falloffModel = BlastAttack.FalloffModel.None;
            // With an override, the blast coefficient becomes 1 so the controller coefficient set
            // below is the whole effective value.
            if (Config.ConfigManager.Get(rocketProcOverride) >= 0f) explosion.blastProcCoefficient = 1f;
        }
        else if (projectileController.GetComponent<ProjectileSingleTargetImpact>())
        {
            // Single-target rockets get a blast of the configured radius on impact.
            projectileController.gameObject.AddComponent<RocketSplash>().Radius = Value(rocketRadius);
        }
        if (Config.ConfigManager.Get(rocketProcOverride) >= 0f)
            projectileController.procCoefficient = Value(rocketProcOverride);

        // The native target finders and steering are turned off so RocketGuidance alone decides
        // the heading.
        if (projectileController.TryGetComponent(out ProjectileSphereTargetFinder sphere)) sphere.enabled = false;
        if (projectileController.TryGetComponent(out ProjectileDirectionalTargetFinder directional)) directional.enabled = false;
        if (projectileController.TryGetComponent(out ProjectileSteerTowardTarget steer)) steer.enabled = false;
        ProjectileSimple simple = projectileController.GetComponent<ProjectileSimple>();
        if (simple) simple.oscillate = false;
        // The rocket starts on its fired rotation and flies toward the destination, or the locked
        // target, stored by LaunchRockets.Fire.
        projectileController.gameObject.AddComponent<RocketGuidance>()
            .Initialize(fireProjectileInfo.rotation, rocketDestination, rocketTarget, simple);
    }

    private static bool ReplaceSingleTargetImpact(ProjectileSingleTargetImpact __instance, ProjectileImpactInfo impactInfo)
    {
        // Rockets without RocketSplash return true, which lets the native impact run.
        if (!__instance.TryGetComponent(out RocketSplash splash)) return true;
        // Returning false skips the native impact, so clients, repeat impacts and collider-less
        // impacts do nothing.
        if (!NetworkServer.active || splash.Detonated || !impactInfo.collider) return false;
        ProjectileController controller = __instance.GetComponent<ProjectileController>();
        HurtBox hurt = impactInfo.collider.GetComponent<HurtBox>();
        // Impacts with the owner are ignored, and so are world hits when the projectile is not set
        // to be destroyed by world geometry.
        if (impactInfo.collider.gameObject == controller.owner
            || (hurt && hurt.healthComponent && hurt.healthComponent.gameObject == controller.owner)
            || (!hurt && !__instance.destroyOnWorld)) return false;
        // Set before the blast so a second impact in the same flight cannot detonate again.
        splash.Detonated = true;
        ProjectileDamage damage = __instance.GetComponent<ProjectileDamage>();
        // The blast uses the projectile's own damage, crit, damage type and proc values with no
        // falloff; the enemy-hit sound plays only if the blast hit something.
        if (damage && new BlastAttack
        {
            attacker = controller.owner,
            inflictor = __instance.gameObject,
            teamIndex = controller.teamFilter.teamIndex,
            position = impactInfo.estimatedPointOfImpact,
            radius = splash.Radius,
            baseDamage = damage.damage,
            baseForce = damage.force,
            crit = damage.crit,
            damageType = damage.damageType,
            damageColorIndex = damage.damageColorIndex,
            procChainMask = controller.procChainMask,
            procCoefficient = controller.procCoefficient,
            falloffModel = BlastAttack.FalloffModel.None
        }.Fire().hitCount > 0 && __instance.enemyHitSound)
            EffectManager.SimpleSoundEffect(__instance.enemyHitSound.index, impactInfo.estimatedPointOfImpact, true);
        if (__instance.hitSound) EffectManager.SimpleSoundEffect(__instance.hitSound.index, impactInfo.estimatedPointOfImpact, true);
        if (__instance.impactEffect)
            EffectManager.SimpleImpactEffect(__instance.impactEffect, impactInfo.estimatedPointOfImpact, -__instance.transform.forward, true);
        // Destroying the projectile on the server removes it for every client as well.
        NetworkServer.Destroy(__instance.gameObject);
        return false;
    }

    // Steers each rocket toward its aim point, or toward the marked target
    // while it is alive.
    [DefaultExecutionOrder(100)]
    private sealed class RocketGuidance : MonoBehaviour
    {
        private HurtBox target;
        private Rigidbody motor;
        private Quaternion heading;
        private Vector3 destination;
        /// <summary>
        /// True only for rockets without a marked target; cleared once the aim point falls behind
        /// the rocket.
        /// </summary>
        private bool convergeOnPoint;
        /// <summary>
        /// Left at 0 unless a MissileController rocket has no ProjectileSimple; 0 means the current
        /// speed is kept and only redirected.
        /// </summary>
        private float constantSpeed;

        internal void Initialize(Quaternion rotation, Vector3 point, HurtBox marked,
            ProjectileSimple simple)
        {
            heading = rotation;
            destination = point;
            convergeOnPoint = !marked;
            target = marked;
            motor = GetComponent<Rigidbody>();
            // Gravity is turned off so the rocket holds the heading set each step.
            if (motor) motor.useGravity = false;
            MissileController missile = GetComponent<MissileController>();
            if (missile)
            {
                // The missile's own controller is disabled; its death timer becomes the object's
                // lifetime, at least 0.02 s.
                missile.enabled = false;
                if (!simple)
                {
                    constantSpeed = missile.maxVelocity;
                    Destroy(gameObject, Mathf.Max(0.02f, missile.deathTimer));
                }
            }
            // Applies the first heading at once instead of waiting for the next physics step.
            UpdateHeading();
        }

        private void FixedUpdate() => UpdateHeading();

        private void UpdateHeading()
        {
            // While the marked target lives, the heading turns toward it by at most turnSpeed per
            // second: at 360 degrees per second and a 0.02 s step, 7.2 degrees per step.
            if (target && target.healthComponent && target.healthComponent.alive)
            {
                Vector3 toTarget = target.transform.position - transform.position;
                // Skips turning when the rocket is already at the target, where the direction
                // would be near zero.
                if (toTarget.sqrMagnitude > 0.001f)
                    heading = Quaternion.RotateTowards(heading, Util.QuaternionSafeLookRotation(toTarget),
                        Value(turnSpeed) * Time.fixedDeltaTime);
            }
            else if (convergeOnPoint)
            {
                Vector3 toPoint = destination - transform.position;
                // Once a missed aim point is behind the rocket, straight flight
                // resumes without a sharp turn back through that point.
                if (Vector3.Dot(toPoint, heading * Vector3.forward) > 0.001f)
                    heading = Util.QuaternionSafeLookRotation(toPoint);
                else convergeOnPoint = false;
            }
            // Kinematic bodies are only rotated; dynamic ones also have their rotation, spin and
            // velocity set so physics cannot drift the heading.
            transform.rotation = heading;
            if (motor && !motor.isKinematic)
            {
                motor.rotation = heading;
                motor.angularVelocity = Vector3.zero;
                motor.velocity = heading * Vector3.forward
                    * (constantSpeed > 0f ? constantSpeed : motor.velocity.magnitude);
            }
        }
    }

    /// <summary>
    /// ConfigureRocket sets Radius on single-target rockets; ReplaceSingleTargetImpact sets
    /// Detonated so each rocket explodes only once.
    /// </summary>
    private sealed class RocketSplash : MonoBehaviour
    {
        internal float Radius;
        internal bool Detonated;
    }

    /// <summary>
    /// Per-body state that the skills, states and patches share. The gun states advance spin and
    /// heat, the thruster state drains fuel, and FixedUpdate recovers fuel, spin and heat and
    /// refreshes the rocket lock. LateUpdate and OnGUI turn that state into effects, sounds and
    /// meters on clients.
    /// </summary>
    private sealed class Control : MonoBehaviour
    {
        /// <summary>
        /// MachineGun sets this on entry and StopGun clears it; AfterStats reads it to apply the
        /// movement penalty.
        /// </summary>
        internal bool Firing;
        internal bool Arsenal { get; private set; }
        /// <summary>
        /// Measured in base tanks, starting full at 1, and may rise above 1 up to FuelMaximum when
        /// extra utility stocks are held.
        /// </summary>
        internal float Fuel { get; private set; } = 1f;
        internal float Spin { get; private set; }
        internal float Heat { get; private set; }
        internal bool Thrusting { get; private set; }
        internal bool AtFullHeat => Heat >= 1f;
        internal bool SelfBurnedThisHeatCycle { get; private set; }
        private CharacterBody body;
        private InputBankTest input;
        private SkillLocator skills;
        private Indicator indicator;
        /// <summary>
        /// shotProgress starts at 1 so the first shot fires as soon as MachineGun enters.
        /// </summary>
        private float nextSearch, nextRocketUse, shotProgress = 1f, heatCoolAt, spinDownAt;
        /// <summary>
        /// Starting at negative infinity means no bullet impact counts as recent until one is
        /// recorded.
        /// </summary>
        private float lastBulletHitAt = float.NegativeInfinity;
        private Vector3 lastBulletAim, lastBulletHit;
        /// <summary>
        /// thrustersNeedRelease forces Utility to be released after the tank ran dry;
        /// burnOnNextShot alternates each shot at full heat.
        /// </summary>
        private bool thrustersNeedRelease, burnOnNextShot;
        private bool overheatEffectsActive, overheatAudioActive;
        private uint boostSoundId;
        private GameObject thrusterVisual;
        private GameObject boostEmitter, overheatEmitter;
        private TemporaryVisualEffect arsenalAura, leftBarrelFire, rightBarrelFire;
        private static GUIStyle meterLabel;
        private readonly BullseyeSearch search = new();

        internal HurtBox LockedTarget { get; private set; }
        /// <summary>
        /// Null when the utility slot holds some other skill, which turns off the thruster refill,
        /// countdown and fuel meter.
        /// </summary>
        private GenericSkill ThrusterSlot => skills && skills.utility && skills.utility.skillDef == utility ? skills.utility : null;
        private bool ThrusterRecharging { get { GenericSkill slot = ThrusterSlot; return slot != null && slot.stock < slot.maxStock; } }
        private float FuelMaximum
        {
            get
            {
                GenericSkill slot = ThrusterSlot;
                // One stock or none gives a single tank; with more stocks every stock counts, so 2
                // stocks at 50% give 1 + 2 × 0.5 = 2 tanks.
                return slot == null || slot.maxStock <= 1 ? 1f : 1f + slot.maxStock * Value(fuelPerStock) / 100f;
            }
        }
        internal bool CanThrust => !Thrusting && !thrustersNeedRelease && Fuel > 0f && !ThrusterRecharging;
        /// <summary>
        /// Self-burning needs full heat outside Full Arsenal and a gun that deals damage.
        /// </summary>
        private bool CanSelfBurn => AtFullHeat && !Arsenal && body && body.damage > 0f && Value(gunDamage) > 0f;
        internal float ThrustCooldown
        {
            get
            {
                GenericSkill slot = ThrusterSlot;
                // Cooldown left in seconds at the slot's recharge rate, and 0 while thrusting or
                // when no thruster slot exists.
                return Thrusting || slot == null || slot.rechargeRate <= 0f ? 0f : Mathf.Max(0f, slot.cooldownRemaining / slot.rechargeRate);
            }
        }

        internal void BeginThrust()
        {
            Thrusting = true;
            // Only clients play the boost sound; the Thrusting flag itself is set everywhere.
            if (!NetworkClient.active) return;
            LoadAssets();
            if (!string.IsNullOrEmpty(EntityStates.Toolbot.ToolbotDash.startSoundString))
                boostSoundId = PlayQuietSound(ref boostEmitter, "TC-280 Thruster Audio",
                    EntityStates.Toolbot.ToolbotDash.startSoundString, 0.45f);
        }

        /// <summary>
        /// A 5 s capacity drains 0.2 tank per second, so a 2.5 tank gauge lasts 12.5 s.
        /// </summary>
        internal void DrainFuel(float dt) => Fuel = Mathf.Max(0f, Fuel - dt / PositiveTime(fuelCapacity));
        internal void EndThrust()
        {
            Thrusting = false;
            // Release is required only when fuel ran out while Utility was still held, so holding
            // the key cannot restart thrust as soon as a little fuel returns.
            thrustersNeedRelease = Fuel <= 0.0001f && input && input.skill3.down;
            StopBoostSound();
        }

        private void StopBoostSound()
        {
            if (boostSoundId == 0) return;
            AkSoundEngine.StopPlayingID(boostSoundId);
            boostSoundId = 0;
        }

        internal void AdvanceGun(float dt)
        {
            // Spin and heat rise linearly: a 4 s spin-up adds 0.25 per second, and a 14 s overheat
            // time adds about 0.071 per second.
            Spin = Mathf.Min(1f, Spin + dt / PositiveTime(Arsenal ? arsenalSpinUp : spinUp));
            Heat = Mathf.Min(1f, Heat + dt / PositiveTime(heatBuildTime));
            // Snapping to 1 keeps float residue from leaving AtFullHeat false.
            if (Heat >= 0.9999f) Heat = 1f;
        }

        // At full heat outside Full Arsenal, every other shot burns the firer.
        internal bool ShouldSelfBurn()
        {
            // burnOnNextShot starts false, so the first shot at full heat is spared and the second
            // burns. SelfBurnedThisHeatCycle then marks the body for SilenceSelfBurnLoop until
            // heat cools to zero.
            if (!CanSelfBurn) return false;
            bool burn = burnOnNextShot;
            burnOnNextShot = !burnOnNextShot;
            if (burn) SelfBurnedThisHeatCycle = true;
            return burn;
        }

        private float GunRate()
        {
            // Rate rises linearly with spin: at spin 0.5, 10/3 to 10 shots per second gives about
            // 6.67, and with scaling on, attack speed 1.5 raises that to 10.
            float fireRate = Mathf.Lerp(Value(Arsenal ? arsenalStartRate : startRate),
                Value(Arsenal ? arsenalMaxRate : maxRate), Spin);
            return Config.ConfigManager.Get(attackSpeedScaling)
                ? fireRate * Mathf.Max(0f, body.attackSpeed)
                : fireRate;
        }

        internal int TakeDueShots(float dt)
        {
            // Shots are counted with a fractional accumulator: at 10 shots per second and 0.02 s
            // steps, each step adds 0.2, so a shot fires every fifth step; faster rates can
            // release several shots in one step.
            shotProgress += dt * GunRate();
            int shots = Mathf.FloorToInt(shotProgress);
            shotProgress -= shots;
            return shots;
        }

        internal void StopGun()
        {
            Firing = false;
            // The existing heat is still present, so releasing the trigger
            // visibly stalls the cooling and then allows it to bleed away.
            heatCoolAt = Time.fixedTime + Value(heatCoolDelay);
            spinDownAt = Time.fixedTime + Value(spinDownDelay);
        }

        /// <summary>
        /// Checked by RocketSkill.CanExecute; nextRocketUse is moved forward by
        /// DelayNextRocketSalvo.
        /// </summary>
        internal bool CanFireRocket => input && input.skill2.down && Time.fixedTime >= nextRocketUse;
        internal void DelayNextRocketSalvo() => nextRocketUse = Time.fixedTime + PositiveTime(rocketSalvoInterval);
        internal void RememberBulletImpact(Vector3 aimDirection, Vector3 impact)
        {
            lastBulletAim = aimDirection;
            lastBulletHit = impact;
            lastBulletHitAt = Time.fixedTime;
        }

        internal Vector3 GetRocketDestination(Ray aim)
        {
            // A recent bullet impact along the same aim lets the rockets
            // converge where the gun just hit.
            if (Time.fixedTime - lastBulletHitAt <= 0.25f && Vector3.Dot(lastBulletAim, aim.direction) >= 0.999f
                && Vector3.Dot(lastBulletHit - aim.origin, aim.direction) > 0.01f) return lastBulletHit;
            return GetWeaponAimPoint(aim, body);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>(); input = GetComponent<InputBankTest>(); skills = GetComponent<SkillLocator>();
            // The lock-on indicator is made only where there is a client to show it.
            if (NetworkClient.active)
            {
                GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
                if (prefab) indicator = new Indicator(gameObject, prefab);
            }
        }

        private void FixedUpdate()
        {
            // A dead body or one without health clears any lock and skips all updates.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                ShowTarget(null);
                return;
            }
            float dt = Time.fixedDeltaTime;
            // Clamped every step so that losing utility stocks also shrinks the current fuel.
            Fuel = Mathf.Min(Fuel, FuelMaximum);
            GenericSkill utility = ThrusterSlot;
            // Fuel refills only when not thrusting and only after the utility cooldown has
            // restored every stock.
            if (!Thrusting && utility != null && utility.stock >= utility.maxStock && Fuel < FuelMaximum)
            {
                float baseRecharge = PositiveTime(fuelRefillTime);
                // Cooldown modifiers shorten the refill but never lengthen it past the base time:
                // 12 s at cooldown scale 0.8 gives 9.6 s, so a base tank refills at about 0.104
                // per second at recharge rate 1.
                float interval = Mathf.Min(baseRecharge,
                    Mathf.Max(MinimumCooldown, baseRecharge * utility.cooldownScale - utility.flatCooldownReduction))
                    + utility.temporaryCooldownPenalty;
                Fuel = Mathf.Min(FuelMaximum, Fuel + dt * utility.rechargeRate / Mathf.Max(MinimumCooldown, interval));
            }
            // The forced release ends as soon as Utility is no longer held.
            if (thrustersNeedRelease && input && !input.skill3.down) thrustersNeedRelease = false;
            if (!Firing)
            {
                if (Time.fixedTime >= spinDownAt)
                    Spin = Mathf.Max(0f, Spin - dt / PositiveTime(spinDown));
                // While idle, progress builds back to at most 1 shot, so the next press fires at
                // once without a backlog of shots.
                shotProgress = Mathf.Min(1f, shotProgress + dt * GunRate());
                if (Time.fixedTime >= heatCoolAt)
                {
                    Heat = Mathf.Max(0f, Heat - dt / PositiveTime(heatCoolTime));
                    // Cooling resets the burn alternation; the self-burn flag clears once heat
                    // reaches about zero.
                    burnOnNextShot = false;
                    if (Heat <= 0.0001f) SelfBurnedThisHeatCycle = false;
                }
            }

            // Locking on happens only on the authority, during Full Arsenal, with the homing
            // rocket equipped and ready; otherwise the lock is dropped and the next search runs at
            // once.
            if (!body.hasEffectiveAuthority || !Arsenal || !input || !skills || !skills.secondary
                || skills.secondary.skillDef != arsenalSecondary || !skills.secondary.IsReady())
            {
                ShowTarget(null);
                nextSearch = 0f;
                return;
            }
            Ray aim = input.GetAimRay();
            // A valid lock is kept between searches, which run at most every 0.05 s, and a new
            // search runs at once when the lock stops being valid.
            if (Time.fixedTime < nextSearch && ValidTarget(body, LockedTarget, aim.origin)) return;
            nextSearch = Time.fixedTime + 0.05f;
            search.searchOrigin = aim.origin;
            search.searchDirection = aim.direction;
            search.teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex);
            search.maxDistanceFilter = Value(lockRange);
            search.maxAngleFilter = Mathf.Clamp(Value(lockAngle), 0f, 180f);
            search.filterByLoS = true;
            // Prefer the visible enemy nearest the aim centreline over the
            // closest one.
            search.sortMode = BullseyeSearch.SortMode.Angle;
            search.RefreshCandidates();
            // The first angle-sorted result that also passes ValidTarget's range check becomes the
            // lock, or none.
            ShowTarget(search.GetResults().FirstOrDefault(target => ValidTarget(body, target, aim.origin)));
        }

        private void ShowTarget(HurtBox target)
        {
            LockedTarget = target;
            // LockedTarget is still set on servers, which have no indicator.
            if (indicator == null) return;
            indicator.targetTransform = target ? target.transform : null;
            indicator.active = target;
        }

        internal void SetArsenal(bool active)
        {
            // Repeated calls with the same value do nothing, so Arsenal.OnExit and OnDisable can
            // both turn it off.
            if (Arsenal == active) return;
            Arsenal = active;
            if (skills)
            {
                SwapArsenalSkill(skills.primary, primary, arsenalPrimary, active);
                SwapArsenalSkill(skills.secondary, secondary, arsenalSecondary, active);
            }
            // Turning off clears the lock and lets the aura play its exit before it is dropped.
            if (!active)
            {
                ShowTarget(null);
                if (arsenalAura) arsenalAura.visualState = TemporaryVisualEffect.VisualState.Exit;
                arsenalAura = null;
                return;
            }
            // Sounds and effects are made only on clients.
            if (!NetworkClient.active || !body) return;
            LoadAssets();
            Util.PlaySound("Play_teamWarCry_activate", gameObject);
            if (arsenalActivationEffect)
            {
                EffectData data = new() { origin = body.corePosition };
                data.SetNetworkedObjectReference(gameObject);
                EffectManager.SpawnEffect(arsenalActivationEffect, data, false);
            }
            if (arsenalAuraPrefab)
            {
                GameObject auraObject = Instantiate(arsenalAuraPrefab, body.corePosition, Quaternion.identity);
                arsenalAura = auraObject.GetComponent<TemporaryVisualEffect>();
                if (arsenalAura)
                {
                    arsenalAura.parentTransform = body.coreTransform;
                    arsenalAura.healthComponent = body.healthComponent;
                    arsenalAura.radius = body.bestFitRadius;
                    arsenalAura.visualState = TemporaryVisualEffect.VisualState.Enter;
                    if (auraObject.TryGetComponent(out LocalCameraEffect camera)) camera.targetCharacter = gameObject;
                }
                else Destroy(auraObject);
            }
        }

        // Keep normal cooldown progress and stock counts meaningful while
        // Arsenal replaces the skills' behaviour and action duration.
        private void SwapArsenalSkill(GenericSkill slot, SkillDef normal, SkillDef boosted, bool active)
        {
            // On activation, a slot holding any skill other than the normal one is left untouched,
            // so other overrides are not replaced.
            if (!slot || active && slot.skillDef != normal) return;
            SkillDef from = active ? normal : boosted, to = active ? boosted : normal;
            bool wasOverridden = slot.skillDef == from;
            int stock = slot.stock;
            float interval = slot.GetFinalRechargeInterval();
            // Recharge progress is kept as a fraction: 3 s into a 6 s recharge is 0.5, which
            // becomes 0.75 s of a 1.5 s arsenal recharge after the swap.
            float rechargeFraction = interval > 0f ? Mathf.Clamp01(slot.rechargeStopwatch / interval) : 0f;
            if (active) slot.SetSkillOverride(this, boosted, ArsenalOverride);
            else slot.UnsetSkillOverride(this, boosted, ArsenalOverride);
            // Stock and progress are carried over only if this call actually replaced the expected
            // skill.
            if (wasOverridden && slot.skillDef == to)
            {
                // Stock is clamped to the new maximum only when the new skill does not allow going
                // past it.
                slot.stock = to.dontAllowPastMaxStocks ? Mathf.Min(stock, slot.maxStock) : stock;
                slot.rechargeStopwatch = rechargeFraction * slot.GetFinalRechargeInterval();
            }
        }

        private void LateUpdate()
        {
            // Visuals and audio follow the state on clients only.
            if (!NetworkClient.active || !body) return;
            bool alive = body.healthComponent && body.healthComponent.alive;
            bool desired = alive && Thrusting;
            // The exhaust exists only while the living body is thrusting.
            if (desired && !thrusterVisual) thrusterVisual = CreateThrusterVisual(body);
            else if (!desired && thrusterVisual) { Destroy(thrusterVisual); thrusterVisual = null; }
            if (!alive) StopBoostSound();
            // Overheat audio plays only while self-burn is possible, but the barrel fire shows at
            // full heat in either mode.
            SetOverheatAudio(alive && CanSelfBurn);
            SetOverheatEffects(alive && AtFullHeat);
        }

        private void SetOverheatAudio(bool active)
        {
            // Acts only on a change, so each state is entered once rather than every frame.
            if (overheatAudioActive == active) return;
            overheatAudioActive = active;
            if (!active) StopEmitterSounds(overheatEmitter);
            else
            {
                PlayQuietSound(ref overheatEmitter, "TC-280 Barrel Overheat Audio", OverheatSound, 0.28f);
            }
        }

        private static void StopEmitterSounds(GameObject emitter)
        {
            if (emitter && AkSoundEngine.IsInitialized() && AkSoundEngine.IsGameObjectRegistered(emitter))
                AkSoundEngine.StopAll(emitter);
        }

        /// <summary>
        /// Creates the emitter once, parented to the core, and sets its output volume toward every
        /// default listener before playing, so the sound is quieter than the body's other sounds.
        /// </summary>
        private uint PlayQuietSound(ref GameObject emitter, string name, string sound, float volume)
        {
            // A dedicated Wwise emitter lets this sound play at its own volume.
            if (!emitter)
            {
                emitter = new GameObject(name);
                emitter.transform.SetParent(body.coreTransform, false);
                emitter.AddComponent<AkGameObj>();
            }
            foreach (AkAudioListener listener in AkAudioListener.DefaultListeners.ListenerList)
                if (listener) AkSoundEngine.SetGameObjectOutputBusVolume(emitter, listener.gameObject, volume);
            return Util.PlaySound(sound, emitter);
        }

        private void SetOverheatEffects(bool active)
        {
            // Acts only on a change, starting or ending the fire on both barrels together.
            if (overheatEffectsActive == active) return;
            overheatEffectsActive = active;
            if (active)
            {
                leftBarrelFire = StartBarrelFire("GatLeft");
                rightBarrelFire = StartBarrelFire("GatRight");
            }
            else
            {
                StopBarrelFire(leftBarrelFire);
                StopBarrelFire(rightBarrelFire);
                leftBarrelFire = rightBarrelFire = null;
            }
        }

        private static void StopBarrelFire(TemporaryVisualEffect effect)
        {
            if (!effect) return;
            // Sounds are stopped on the effect and every child, including inactive ones, before
            // the object is hidden and destroyed.
            foreach (Transform child in effect.GetComponentsInChildren<Transform>(true))
                StopEmitterSounds(child.gameObject);
            effect.gameObject.SetActive(false);
            Destroy(effect.gameObject);
        }

        private TemporaryVisualEffect StartBarrelFire(string muzzle)
        {
            ChildLocator locator = body.modelLocator ? body.modelLocator.modelChildLocator : null;
            Transform parent = locator ? locator.FindChild(muzzle) : null;
            // Returns null when the muzzle or prefab is missing; StopBarrelFire accepts that null.
            if (!parent || !barrelFirePrefab) return null;
            GameObject fire = Instantiate(barrelFirePrefab, parent.position, parent.rotation);
            if (!fire.TryGetComponent(out TemporaryVisualEffect visual))
            {
                Destroy(fire);
                return null;
            }
            visual.parentTransform = parent;
            visual.healthComponent = body.healthComponent;
            // The fire is scaled to the body but kept within 0.25–0.8; a best-fit radius of 2
            // gives 0.44.
            visual.radius = Mathf.Clamp(body.bestFitRadius * 0.22f, 0.25f, 0.8f);
            visual.visualState = TemporaryVisualEffect.VisualState.Enter;
            return visual;
        }

        private void OnGUI()
        {
            // Draws only during repaint for the living local authority, and not while paused.
            if (Event.current.type != EventType.Repaint || PauseManager.isPaused || !body || !body.hasEffectiveAuthority
                || !body.healthComponent || !body.healthComponent.alive || !skills) return;
            CameraRigController cameraRig = CameraRigController.readOnlyInstancesList.FirstOrDefault(rig =>
                rig && rig.targetBody == body && rig.localUserViewer != null && rig.sceneCam && rig.hud
                && rig.hud.isActiveAndEnabled);
            if (!cameraRig) return;
            RoR2.UI.MPEventSystem events = cameraRig.localUserViewer.eventSystem;
            // Meters are hidden while a cursor or menu is open for this player.
            if (events && (events.cursorOpenerCount > 0 || events.cursorOpenerForGamepadCount > 0 || events.isCursorVisible)) return;

            Rect local = cameraRig.sceneCam.pixelRect;
            // The GUI origin is at the top left, so the camera centre's y is flipped from screen
            // space.
            float cx = local.center.x, cy = Screen.height - local.center.y;
            // Sizes scale with the view height: 1440 pixels gives 1.33, kept within 0.75–1.6.
            float scale = Mathf.Clamp(local.height / 1080f, 0.75f, 1.6f);
            meterLabel ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
            meterLabel.fontSize = Mathf.RoundToInt(10f * scale);
            Color previous = GUI.color;
            // The fuel bar sits below the crosshair and dims when thrust cannot start.
            if (skills.utility && skills.utility.skillDef == utility)
                DrawMeter(new Rect(cx - 43f * scale, cy + 29f * scale, 86f * scale, 5f * scale), Fuel / FuelMaximum,
                    CanThrust || Thrusting ? new Color(0.25f, 0.8f, 1f) : new Color(0.27f, 0.45f, 0.6f), "FUEL", false, scale);
            // Spin and heat bars flank the crosshair for either gun variant; heat shades from
            // amber to red as it rises.
            if (skills.primary && (skills.primary.skillDef == primary || skills.primary.skillDef == arsenalPrimary))
            {
                DrawMeter(new Rect(cx - 69f * scale, cy - 19f * scale, 5f * scale, 38f * scale), Spin, new Color(1f, 0.82f, 0.3f), "SPIN", true, scale);
                Color heatColour = Color.Lerp(new Color(0.98f, 0.78f, 0.33f), new Color(1f, 0.16f, 0.11f), Heat);
                DrawMeter(new Rect(cx + 64f * scale, cy - 19f * scale, 5f * scale, 38f * scale), Heat, heatColour, "HEAT", true, scale);
            }
            GUI.color = previous;
        }

        private static void DrawMeter(Rect bar, float fill, Color colour, string label, bool vertical, float scale)
        {
            // A dark frame one pixel larger on each side is drawn behind the bar.
            GUI.color = new Color(0.04f, 0.06f, 0.08f, 0.88f);
            GUI.DrawTexture(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), Texture2D.whiteTexture);
            GUI.color = colour;
            // Vertical meters fill upward from the bottom and horizontal ones from the left.
            Rect fillBar = vertical
                ? new Rect(bar.x, bar.yMax - bar.height * fill, bar.width, bar.height * fill)
                : new Rect(bar.x, bar.y, bar.width * fill, bar.height);
            if (fill > 0f) GUI.DrawTexture(fillBar, Texture2D.whiteTexture);
            GUI.color = Color.white;
            // Labels stay outside the gauge: above vertical meters and below
            // horizontal ones.
            Rect labelRect = new(bar.center.x - 26f * scale, vertical ? bar.y - 15f * scale : bar.yMax + 1f,
                52f * scale, 14f * scale);
            GUI.Label(labelRect, label, meterLabel);
        }

        private void OnDisable()
        {
            // Ending overdrive here restores the normal skills and removes the aura before the
            // sounds, emitters, barrel fire and exhaust are cleared.
            SetArsenal(false);
            ShowTarget(null);
            StopBoostSound();
            if (boostEmitter) Destroy(boostEmitter);
            boostEmitter = null;
            SetOverheatAudio(false);
            if (overheatEmitter) Destroy(overheatEmitter);
            overheatEmitter = null;
            SetOverheatEffects(false);
            if (thrusterVisual) Destroy(thrusterVisual);
            thrusterVisual = null;
        }
    }

    /// <summary>
    /// Held-fire gun state: each physics step advances spin and heat on Control, then fires the
    /// shots its accumulator has due. Bullets are fired only by the authority, sounds and flashes
    /// play on clients, and self-burns are applied on the server.
    /// </summary>
    public sealed class MachineGun : BaseState
    {
        private Control control;
        private BulletAttack.HitCallback captureHit;
        private Vector3 shotAimDirection;
        private static readonly int FireAnimation = Animator.StringToHash("FireGat");
        private bool leftBarrel = true;

        public override void OnEnter()
        {
            base.OnEnter();
            LoadAssets();
            control = GetComponent<Control>();
            // The hit callback is stored once so each BulletAttack reuses it.
            captureHit = CaptureHit;
            control.Firing = true;
            // Marking stats dirty makes AfterStats apply the movement penalty now that Firing is
            // set.
            base.characterBody.MarkAllStatsDirty();
            // A zero-length step fires any whole shot already stored, such as the initial 1,
            // giving an immediate shot on press.
            FireDueShots(0f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The authority ends the state when the trigger is released; a dead body ends it too.
            if (!base.healthComponent || !base.healthComponent.alive || (base.isAuthority && (!base.inputBank || !base.inputBank.skill1.down)))
            {
                if (base.isAuthority) outer.SetNextStateToMain();
                return;
            }
            control.AdvanceGun(Time.fixedDeltaTime);
            FireDueShots(Time.fixedDeltaTime);
        }

        private void FireDueShots(float dt)
        {
            int shots = control.TakeDueShots(dt);
            if (shots <= 0) return;
            float spread = Spread(control.Spin, control.Arsenal);
            Ray aim = base.GetAimRay();
            shotAimDirection = aim.direction;
            // Only the authority fires bullets, so only it traces an aim point.
            Vector3 aimPoint = base.isAuthority ? GetWeaponAimPoint(aim, base.characterBody) : default;
            for (int shot = 0; shot < shots; shot++) FireShot(spread, aim, aimPoint);
        }

        /// <summary>
        /// Spread narrows linearly with spin: at spin 0.5, 8 to 1 degrees gives 4.5 degrees.
        /// </summary>
        private static float Spread(float fraction, bool empowered)
            => Mathf.Lerp(Value(empowered ? arsenalWideSpread : wideSpread), Value(empowered ? arsenalTightSpread : tightSpread), fraction);

        // Remembers where a shot struck the world so the rockets can aim
        // at the same point.
        private bool CaptureHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            bool hurt = BulletAttack.defaultHitCallback.Invoke(attack, ref hit);
            // Only hits that hurt nothing are recorded, which lets rockets converge on the world
            // point the gun just struck.
            if (!hurt) control.RememberBulletImpact(shotAimDirection, hit.point);
            return hurt;
        }

        private void FireShot(float spread, Ray aim, Vector3 aimPoint)
        {
            string muzzle = leftBarrel ? "GatLeft" : "GatRight";
            // Shots alternate between the left and right barrels.
            leftBarrel = !leftBarrel;
            // Bullet damage is a percentage of body damage: 12 × 220% = 26.4.
            float damage = base.characterBody.damage * Value(gunDamage) / 100f;
            // ShouldSelfBurn runs on every instance so the alternation advances everywhere, but
            // only the server inflicts the burn, worth half a bullet's damage.
            if (control.ShouldSelfBurn() && NetworkServer.active)
            {
                InflictDotInfo inflictDotInfo = new InflictDotInfo
                {
                    attackerObject = base.gameObject,
                    victimObject = base.gameObject,
                    dotIndex = DotController.DotIndex.Burn,
                    damageMultiplier = 1f,
                    totalDamage = damage * 0.5f
                };
                DotController.InflictDot(ref inflictDotInfo);
            }
            if (NetworkClient.active)
            {
                if (!string.IsNullOrEmpty(FireMegaTurret.attackSoundString)) Util.PlaySound(FireMegaTurret.attackSoundString, base.gameObject);
                PlayAnimation("Gesture, Additive", FireAnimation);
                if (FireMegaTurret.effectPrefab)
                    EffectManager.SimpleMuzzleFlash(FireMegaTurret.effectPrefab, base.gameObject, muzzle, false);
            }
            // Everything below fires the bullet, which only the authority does.
            if (!base.isAuthority) return;
            Transform tracerMuzzle = FindModelChild(muzzle);
            Vector3 tracerOrigin = tracerMuzzle ? tracerMuzzle.position : aim.origin;
            Vector3 barrel = aimPoint - tracerOrigin;
            // Fire from the barrel toward the aimed point, falling back to the
            // aim direction when that point is not ahead of the barrel.
            new BulletAttack
            {
                owner = base.gameObject,
                weapon = base.gameObject,
                muzzleName = muzzle,
                origin = tracerOrigin,
                aimVector = Vector3.Dot(barrel, aim.direction) > 0.01f ? barrel.normalized : aim.direction,
                minSpread = 0f,
                maxSpread = spread,
                damage = damage,
                procCoefficient = Value(gunProc),
                force = FireMegaTurret.force,
                isCrit = base.RollCrit(),
                tracerEffectPrefab = FireMegaTurret.tracerEffectPrefab,
                hitEffectPrefab = FireMegaTurret.hitEffectPrefab,
                hitCallback = captureHit,
                damageType = new DamageTypeCombo(control.AtFullHeat ? DamageType.IgniteOnHit : DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary)
            }.Fire();
        }

        /// <summary>
        /// StopGun starts the cooling and spin-down delays, and marking stats dirty removes the
        /// movement penalty.
        /// </summary>
        public override void OnExit()
        {
            if (control) control.StopGun();
            if (base.characterBody) base.characterBody.MarkAllStatsDirty();
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    public sealed class LaunchRockets : BaseState
    {
        internal Ray Aim;
        internal Vector3 Destination;
        internal HurtBox Target;

        /// <summary>
        /// Written in the same order that OnDeserialize reads it.
        /// </summary>
        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(Aim.origin);
            writer.Write(Aim.direction);
            writer.Write(Destination);
            writer.Write(HurtBoxReference.FromHurtBox(Target));
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            Aim = new Ray(reader.ReadVector3(), reader.ReadVector3());
            Destination = reader.ReadVector3();
            Target = reader.ReadHurtBoxReference().ResolveHurtBox();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            LoadAssets();
            // The target is validated again when fired, since it may have died or left range since
            // it was chosen.
            HurtBox lockTarget = ValidTarget(base.characterBody, Target, Aim.origin) ? Target : null;
            Transform leftMuzzle = FindModelChild("GatLeft");
            Transform rightMuzzle = FindModelChild("GatRight");
            Vector3 left = leftMuzzle ? leftMuzzle.position : Aim.origin;
            Vector3 right = rightMuzzle ? rightMuzzle.position : Aim.origin;
            Fire("GatLeft", left, lockTarget);
            Fire("GatRight", right, lockTarget);
            // Both rockets leave in one step and the state ends at once.
            if (base.isAuthority) outer.SetNextStateToMain();
        }

        private void Fire(string muzzle, Vector3 origin, HurtBox target)
        {
            if (NetworkClient.active && FireTwinRocket.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(FireTwinRocket.muzzleEffectPrefab, base.gameObject, muzzle, false);
            // Only the server spawns projectiles; clients stop after the muzzle flash.
            if (!NetworkServer.active || !rocketPrefab || !ProjectileManager.instance) return;
            Vector3 point = Destination;
            // A destination not in front of the aim is replaced by a point 1000 m straight along
            // it.
            if (Vector3.Dot(point - origin, Aim.direction) <= 0.01f) point = origin + Aim.direction * 1000f;
            // Previous values are saved and restored so a nested fire during the spawn cannot
            // overwrite them for good.
            CharacterBody oldOwner = firingRockets;
            Vector3 oldDestination = rocketDestination;
            HurtBox oldTarget = rocketTarget;
            firingRockets = base.characterBody;
            rocketDestination = point;
            rocketTarget = target;
            try
            {
                // Rocket damage is a percentage of the damage stat: 12 × 400% = 48 per rocket.
                MissileUtils.FireMissile(origin, base.characterBody, default, target ? target.gameObject : null,
                    damageStat * Value(rocketDamage) / 100f, base.RollCrit(), rocketPrefab, DamageColorIndex.Default,
                    (point - origin).normalized, FireTwinRocket.force, false);
            }
            finally
            {
                // FireMissile is synchronous, but never leak the transient
                // rocket state if a downstream mod or error interrupts it.
                firingRockets = oldOwner;
                rocketDestination = oldDestination;
                rocketTarget = oldTarget;
            }
        }
    }

    /// <summary>
    /// State that thrusts while Utility is held: ApplyThrust reads Control.Thrusting each step,
    /// this state drains fuel, and it ends on release, death or an empty tank.
    /// </summary>
    public sealed class Thrusters : BaseState
    {
        private Control control;

        public override void OnEnter()
        {
            base.OnEnter();
            control = GetComponent<Control>();
            control.BeginThrust();
            // Only the server adds the visible thruster buff; OnExit removes it.
            if (NetworkServer.active) base.characterBody.AddBuff(thrusterBuff);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && (!base.inputBank || !base.inputBank.skill3.down || !base.healthComponent || !base.healthComponent.alive))
            {
                outer.SetNextStateToMain();
                return;
            }
            // Fuel drains on every instance running the state, but only the authority decides to
            // stop.
            control.DrainFuel(Time.fixedDeltaTime);
            if (base.isAuthority && control.Fuel <= 0.0001f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (control) control.EndThrust();
            if (NetworkServer.active && base.characterBody && base.characterBody.HasBuff(thrusterBuff))
                base.characterBody.RemoveBuff(thrusterBuff);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>
    /// Timed overdrive: entry swaps in the arsenal skills through Control.SetArsenal, and exit
    /// swaps them back and unblocks the special cooldown.
    /// </summary>
    public sealed class Arsenal : BaseState
    {
        private Control control;
        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            control = GetComponent<Control>();
            duration = Value(arsenalDuration);
            // A zero duration skips activation, and the state ends on its first authority step
            // because fixedAge is already at least 0.
            if (duration > 0f) control.SetArsenal(true);
            if (NetworkServer.active && duration > 0f) base.characterBody.AddTimedBuff(arsenalBuff, duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && base.fixedAge >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (control) control.SetArsenal(false);
            if (NetworkServer.active && base.characterBody) base.characterBody.ClearTimedBuffs(arsenalBuff.buffIndex);
            GenericSkill slot = base.skillLocator ? base.skillLocator.special : null;
            // Unblocking here starts the special cooldown only when Full Arsenal ends, as the
            // Cooldown After Expiry setting describes.
            if (slot && slot.skillDef == special) slot.SetBlockedCooldownSkillState(false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
