/*
 * Drives the Others and Remote Operation tweaks through the game's own entry points after
 * Game.Start has loaded the plugin, then checks what the game answers: XP levels, item decay,
 * death events, tooltips, drone costs and settings files. Private members are reached by
 * reflection through CallPrivate, and the static helpers are called directly with plain numbers.
 * Tests that touch global state, such as static event handlers, Run.instance or the network
 * server, undo it in finally blocks so that later tests do not see it.
 */
using System.IO;
using System.Reflection;
using RoR2;
using RoR2.UI;
using Tweaks.Others;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

// The Others changes and the Remote Operation drones.
public class OthersTests
{
    /// <summary>
    /// Finds a non-public instance method by name on the runtime type and invokes it. GetMethod
    /// returns null for an unknown name, so a renamed method makes the call throw instead of
    /// failing an assertion.
    /// </summary>
    static object CallPrivate(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    [Fact]
    public void LevelCapTemporaryItemsAndPropDeathsChangeTheGamesAnswers()
    {
        Game.Start();
        // The XP curve is rescaled to reach level 100 at vanilla's XP limit; the first level-up stays at 20 XP.
        Assert.Equal(100u, TeamManager.FindLevelForExperience(TeamManager.hardExpCap));
        Assert.Equal(20ul, TeamManager.GetExperienceForLevel(2));
        // Level 2 starts at 20 XP, so 25 XP lies between levels 2 and 3 and reports level 2, and 0
        // XP is level 1.
        Assert.Equal(2u, TeamManager.FindLevelForExperience(25));
        Assert.Equal(1u, TeamManager.FindLevelForExperience(0));
        // A level far past 100 still answers hardExpCap, so the curve is clamped at the cap.
        Assert.Equal(TeamManager.hardExpCap, TeamManager.GetExperienceForLevel(500));
        // A temporary item decays at one stack per set duration (90 s).
        Assert.Equal(1f / 90f, CallPrivate(new GameObject().AddComponent<TempItemContainer>(), "CalcDecayRateForItem", ItemIndex.None));
        // A destroyed prop triggers no death procs, but the game's death event still reaches its listeners.
        var prop = new GameObject("Pot");
        // Neutral team, a body and 1 health let the 5-damage hit below kill the object.
        prop.AddComponent<TeamComponent>().teamIndex = TeamIndex.Neutral;
        prop.AddComponent<CharacterBody>();
        var health = prop.AddComponent<HealthComponent>();
        health.health = 1;
        int deaths = 0, procs = 0;
        System.Action<DamageReport> death = _ => deaths++, proc = _ => procs++;
        // Both events are static, so the handlers are removed in finally. If TakeDamage threw,
        // they would otherwise keep counting in later tests.
        GlobalEventManager.onCharacterDeathGlobal += death;
        GlobalEventManager.onDeathProcServer += proc;
        try { health.TakeDamage(new DamageInfo { damage = 5 }); }
        finally { GlobalEventManager.onCharacterDeathGlobal -= death; GlobalEventManager.onDeathProcServer -= proc; }
        // One death event and no death proc.
        Assert.Equal((1, 0), (deaths, procs));
    }

    // Lunar Coins' prefix on the player controller's Awake (Unity's message) starts each player at the set drop chance.
    [Fact]
    public void LunarCoinChanceStartsAtTheSetting()
    {
        Game.Start();
        // The controller is created inside Game.With's callback, where the setting reads 2, so it
        // must take 2 at Awake.
        Game.With(Game.Setting<float>("Other - Lunar Coins", "Initial Drop Chance (%)"), 2f, () =>
        {
            var player = new GameObject().AddComponent<PlayerCharacterMasterController>();
            Assert.Equal(2f, player.lunarCoinChanceMultiplier);
        });
    }

    [Fact]
    public void BuffIconGetsTheTooltipAndGivesItBack()
    {
        Game.Start();
        var icon = new GameObject().AddComponent<BuffIcon>();
        icon.buffDef = ScriptableObject.CreateInstance<BuffDef>();
        icon.buffDef.name = "MELREVEX_ONE_SHOT_PROTECTION_COOLDOWN";
        // The one-shot-protection cooldown buff gives the icon a TooltipProvider with its own
        // title and body.
        icon.UpdateIcon();
        var tooltip = icon.GetComponent<TooltipProvider>();
        Assert.Equal("One-Shot Protection Cooldown", tooltip.overrideTitleText);
        Assert.Contains("5 seconds", tooltip.overrideBodyText);
        icon.buffDef = ScriptableObject.CreateInstance<BuffDef>();
        // A second update with an unnamed BuffDef must clear the title and disable the provider,
        // so the icon keeps no stale tooltip.
        icon.UpdateIcon();
        Assert.Equal("", tooltip.overrideTitleText);
        Assert.False(tooltip.enabled);
    }

    [Fact]
    public void RemoteDroneCostsComeFromTheDroneSettings()
    {
        Game.Start();
        var picker = new GameObject().AddComponent<RemoteOperationDronePickerPanel>();
        // Every DroneDef carries 77 as its own cost, so any other answer came from the drone-cost
        // settings, matched by body name.
        DroneDef Drone(string body) { var d = ScriptableObject.CreateInstance<DroneDef>(); d.remoteOpBody = new GameObject(body); d.remoteOpCost = 77; return d; }
        // A Run is present for the calls and is reset in finally, so other tests see no run.
        Run.instance = new GameObject().AddComponent<Run>();
        try
        {
            // Missile 200, Copycat 300 and Junk Missile 50 come from the settings; the unlisted
            // body keeps its def's 77.
            Assert.Equal(200, CallPrivate(picker, "GetDroneCost", Drone("MissileDroneBody")));
            Assert.Equal(300, CallPrivate(picker, "GetDroneCost", Drone("CopycatDroneBody")));
            Assert.Equal(50, CallPrivate(picker, "GetDroneCost", Drone("JunkMissileDroneBody")));
            Assert.Equal(77, CallPrivate(picker, "GetDroneCost", Drone("SomeOtherBody")));
        }
        finally { Run.instance = null; }
    }

    // The game's load runs the drone pack's provider: its skill texts and the Disconnect equipment
    // are loaded, and a drone that starts under a player holding Jade Elephant gets Disconnect.
    [Fact]
    public void RemoteDronePackLoadsAndADroneStartsWithDisconnect()
    {
        Game.Start();
        Assert.Equal("Junk Cube", Language.GetString("MELREVEX_REMOTE_JUNKCUBE_NAME"));
        var disconnect = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex("MELREVEXRemoteDroneDisconnect"));
        Assert.True(disconnect);
        var master = new GameObject("Player").AddComponent<CharacterMaster>();
        master.gameObject.AddComponent<PlayerCharacterMasterController>();
        // GainArmor is the Jade Elephant held by the drone's player master.
        master.gameObject.AddComponent<Inventory>().SetEquipmentIndex(RoR2Content.Equipment.GainArmor.equipmentIndex);
        var drone = new GameObject("Drone").AddComponent<CharacterBody>();
        drone.masterObject = master.gameObject;
        drone.isRemoteOp = true;
        // The drone's start is handled on the server, so a server listens on port 0 for one frame
        // and is shut down even if the frame throws.
        Assert.True(NetworkServer.Listen(0));
        try { GameHost.NextFrame(); }
        finally { NetworkServer.Shutdown(); }
        // Disconnect has replaced Jade Elephant in the master's inventory.
        Assert.Equal(disconnect.equipmentIndex, master.inventory.currentEquipmentIndex);
    }

    [Fact]
    public void OthersAndDroneSettingsGoToTheirOwnFiles()
    {
        Game.Start();
        var others = File.ReadAllText(Game.SettingsPath("Others"));
        var drones = File.ReadAllText(Game.SettingsPath("RemoteOperation"));
        foreach (var section in new[] { "Other - Shield Mechanics", "Other - One-Shot Protection", "Other - Lunar Coins", "Others - Player Levels" })
            Assert.Contains("[" + section + "]", others);
        foreach (var section in new[] { "Remote Operation - General", "Remote Operation - Skills", "Remote Operation - Drone Costs" })
            Assert.Contains("[" + section + "]", drones);
        // Checking the bracketed prefixes shows that no section leaked into the other file.
        Assert.DoesNotContain("[Remote Operation", others);
        Assert.DoesNotContain("[Other", drones);
    }

    [Fact]
    public void RemoteOperationSwitchSkipsOnlyTheDrones()
    {
        var folder = Game.NewFolder();
        Directory.CreateDirectory(folder);
        // The folder holds only the modules switch, so every other option takes its default on
        // this run.
        File.WriteAllText(Path.Combine(folder, RaldaLio.VanillaTweaksPlugin.PluginGUID + ".cfg"), "[01 Modules]\n\nRemote Operation Drones = false\n");
        var output = Game.Run(folder);
        Assert.Contains("Module disabled; skipped tweak: MultiplayerDrones", output);
        Assert.Contains("Module disabled; skipped tweak: RemoteDroneSkills", output);
        // The "RemoteDrone" prefix covers every tweak whose name starts with it, RemoteDroneSkills
        // included.
        Assert.DoesNotContain("Initialized tweak: RemoteDrone", output);
        Assert.DoesNotContain("Initialized tweak: MultiplayerDrones", output);
        // Tweaks outside the switched-off module still initialize.
        Assert.Contains("Initialized tweak: CloneAwareness", output);
        Assert.Contains("Initialized tweak: PlayerLevelCap", output);
    }

    [Fact]
    public void ShieldAndBarrierGatesStopTheSpill()
    {
        // With the gate on, 100 damage against 10 shield spills nothing; with it off, 90 spills;
        // with no shield the gate does not hold, and all 100 passes.
        Assert.Equal(0f, ShieldMechanics.SpillDamage(100, 10, true));
        Assert.Equal(90f, ShieldMechanics.SpillDamage(100, 10, false));
        Assert.Equal(100f, ShieldMechanics.SpillDamage(100, 0, true));
        // With the extra arguments and 3, 30 damage (3 × 10) still spills 0, but 31 spills 21,
        // which is 31 − 10. Barrier answers the same.
        Assert.Equal(0f, ShieldMechanics.SpillDamage(30, 10, true, true, 3));
        Assert.Equal(21f, ShieldMechanics.SpillDamage(31, 10, true, true, 3));
        Assert.Equal(0f, BarrierMechanics.SpillDamage(30, 10, true, true, 3));
        Assert.Equal(21f, BarrierMechanics.SpillDamage(31, 10, true, true, 3));
        // Barrier with the gate off returns damage minus barrier even below zero: 5 − 10 = −5.
        Assert.Equal(-5f, BarrierMechanics.SpillDamage(5, 10, false));
        // A rate of 2 gives 0.5, and 0 gives 100 instead of a division by zero.
        Assert.Equal(0.5f, ShieldMechanics.RechargeRate(2));
        Assert.Equal(100f, ShieldMechanics.RechargeRate(0));
        // The flag decides whether the 50 shield is added to the 100 health.
        Assert.Equal(150f, ShieldMechanics.HealingMaximum(100, 50, true));
        Assert.Equal(100f, ShieldMechanics.HealingMaximum(100, 50, false));
    }

    [Fact]
    public void OneShotProtectionThresholdAndAllowance()
    {
        // The same pools (100, 50, 30) give 300 or 180 depending on the three flags. A −50 pool
        // with factor 0.5 leaves 100.
        Assert.Equal(300f, OneShotProtection.CountedMaximum(100, 50, 30, 2, true, true, false));
        Assert.Equal(100f, OneShotProtection.CountedMaximum(100, -50, 30, 0.5f, true, true, false));
        Assert.Equal(180f, OneShotProtection.CountedMaximum(100, 50, 30, 2, false, true, true));
        // 270 is exactly 90% of 300 and is not above; the check is strict, so 271 is above.
        Assert.False(OneShotProtection.AboveThreshold(270, 300, 90));
        Assert.True(OneShotProtection.AboveThreshold(271, 300, 90));
        Assert.False(OneShotProtection.AboveThreshold(0, 0, 0));
        // A percentage over 100 caps the mark at the maximum: with 150%, 301 is above 300 but 300
        // is not. A zero maximum is never above.
        Assert.True(OneShotProtection.AboveThreshold(301, 300, 150));
        Assert.False(OneShotProtection.AboveThreshold(300, 300, 150));
        Assert.Equal(275f, OneShotProtection.DamageAllowance(250, 90, 300, 50));
        Assert.Equal(99f, OneShotProtection.DamageAllowance(1000, 90, 100, 0));
        // A zero maximum and zero damage leave no allowance.
        Assert.Equal(0f, OneShotProtection.DamageAllowance(0, 90, 0, 0));
        // 5 against −1 has spawns, and 2 against 2 has none.
        Assert.True(MultiplayerDrones.HasSpawns(5, -1));
        Assert.False(MultiplayerDrones.HasSpawns(2, 2));
    }
}
