/*
 * Runs the stage, director and enemy tweaks by building the few game objects each hook needs.
 * Server starts the plugin, a listening network server, a Run and a SceneInfo for a named scene.
 * Hooked members are then called directly or reached through GameHost frames, and their results
 * are read back. The server and several singletons are global, so Dispose clears them after each
 * test. Set swaps a config value and returns the old one, for restoring in finally.
 */
using System.Reflection;
using Config;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

// Stage, director and enemy changes, driven through the stand-in game's stages,
// directors and hooked members.
public class StagesTests : System.IDisposable
{
    /// <summary>
    /// True only when this test opened the server, so Dispose shuts down only a server it started.
    /// </summary>
    bool listening;

    // Leaves no server, run, stage, scene or mission behind for other tests.
    public void Dispose()
    {
        if (listening) NetworkServer.Shutdown();
        Run.instance = null; Stage.instance = null; SceneInfo.instance = null; MoonBatteryMissionController.instance = null;
    }

    static T New<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();

    static SceneDef Scene(string name, SceneType type = SceneType.Stage)
    {
        var scene = ScriptableObject.CreateInstance<SceneDef>();
        scene.cachedName = name; scene.sceneType = type;
        return scene;
    }

    // A server with a run in it, on a scene of the given name.
    Run Server(string scene, SceneType type = SceneType.Stage)
    {
        Game.Start();
        // A test may call Server twice. The second call keeps the running server and only replaces
        // the run and the scene.
        if (!NetworkServer.active) listening = NetworkServer.Listen(0);
        Run.instance = New<Run>();
        SceneInfo.instance = New<SceneInfo>();
        SceneInfo.instance.sceneDef = Scene(scene, type);
        return Run.instance;
    }

    static DirectorCard Card(string name, int cost)
    {
        var spawn = ScriptableObject.CreateInstance<InteractableSpawnCard>();
        spawn.name = name; spawn.directorCreditCost = cost;
        return new DirectorCard { spawnCard = spawn };
    }

    static T Set<T>(string section, string key, T value)
    {
        // The entry is looked up in the file that its section is routed to.
        ConfigManager.SettingsFile(section).TryGetEntry<T>(section, key, out var entry);
        var old = entry.Value; entry.Value = value;
        return old;
    }

    [Fact]
    public void StageStartSteersTheNextStageAwayFromTheVisitedFamily()
    {
        var run = Server("lakes");
        SceneDef plains = Scene("golemplains"), plainsAlternate = Scene("golemplains2"), roost = Scene("blackbeach");
        var stage = New<Stage>();
        // Golemplains is the stage now played. After one frame its visit is recorded, so
        // golemplains2, of the same family, loses even at weight 1000 against 0.001.
        stage.sceneDef = plains;
        GameHost.NextFrame();
        var choices = new WeightedSelection<SceneDef>();
        choices.AddChoice(plainsAlternate, 1000f);
        choices.AddChoice(roost, 0.001f);
        run.PickNextStageScene(choices);
        Assert.Same(roost, run.nextStageScene);
    }

    [Fact]
    public void PopulatingANormalStageScalesCreditsAndAmbientDirectorsOnly()
    {
        Server("golemplains");
        var director = New<SceneDirector>();
        var own = director.gameObject.AddComponent<CombatDirector>();
        var ambient = New<CombatDirector>();
        var oneWave = New<CombatDirector>(); oneWave.shouldSpawnOneWave = true;
        director.monsterCredit = 95;
        director.PopulateScene();
        // 95 credits become 114 (95 × 1.2) on a normal stage. The monster team limit and the
        // ambient director's cap change, while the SceneDirector's own director and the one-wave
        // director stay at 6.
        Assert.Equal(114, director.monsterCredit);
        Assert.Equal(60, TeamCatalog.GetTeamDef(TeamIndex.Monster).softCharacterLimit);
        Assert.Equal(8, ambient.maximumNumberToSpawnBeforeSkipping);
        Assert.Equal(6, own.maximumNumberToSpawnBeforeSkipping);
        Assert.Equal(6, oneWave.maximumNumberToSpawnBeforeSkipping);

        Server("moon2");
        director.monsterCredit = 95;
        director.PopulateScene();
        // On moon2 the credits stay at 95.
        Assert.Equal(95, director.monsterCredit);
    }

    [Fact]
    public void VoidInteractableCostsChangeOnlyAtTheirVanillaCostOnRegularStages()
    {
        Server("golemplains");
        // Void camp 50 becomes 30, potential 40 becomes 30, and coin barrel 15 becomes 5.
        Assert.Equal(30, Card("iscVoidCamp", 50).cost);
        Assert.Equal(30, Card("iscVoidPotential", 40).cost);
        Assert.Equal(5, Card("iscVoidCoinBarrel", 15).cost);
        // A void camp at 45 (not its vanilla cost) and a regular chest are left alone, and on the
        // intermission bazaar the camp keeps 50.
        Assert.Equal(45, Card("iscVoidCamp", 45).cost);
        Assert.Equal(15, Card("iscChest1", 15).cost);
        Server("bazaar", SceneType.Intermission);
        Assert.Equal(50, Card("iscVoidCamp", 50).cost);
    }

    [Fact]
    public void CardSelectionRepricesClonesAndLeavesTheSharedCardsAlone()
    {
        Server("golemplains");
        const string section = "Directors - Interactables";
        var old = Set(section, "Legendary Printer Cost", 12);
        try
        {
            DirectorCard military = Card("iscDuplicatorMilitary", 10), lunar = Card("iscLunarChest", 25), repriced = Card("iscLunarChest", 30),
                woods = Card("iscShrineHealing", 15), drone = Card("iscBrokenDrone", 30);
            var selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.categories = new[] {
                new DirectorCardCategorySelection.Category { name = "Misc", cards = new[] { military, lunar, repriced, lunar, woods } },
                new DirectorCardCategorySelection.Category { name = "Drones", cards = new[] { drone } } };
            // ChangeSelection is private and static, so it is found in the plugin's assembly by
            // reflection.
            typeof(Config.ConfigManager).Assembly.GetType("Tweaks.Directors.InteractableSpawns")
                .GetMethod("ChangeSelection", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { New<SceneDirector>(), selection });
            var cards = selection.categories[0].cards;
            // Military takes the set 12 and lunar goes from 25 to 20. Repriced already costs 30
            // and stays the same object. Both lunar slots share one clone, woods goes from 15 to
            // 20 and gets one spawn per stage, and the drone goes from 30 to 25.
            Assert.Equal(new[] { 12, 20, 30, 20, 20 }, System.Array.ConvertAll(cards, card => card.cost));
            Assert.Same(repriced, cards[2]);
            Assert.Same(cards[1], cards[3]);
            Assert.Equal(1, ((InteractableSpawnCard)cards[4].spawnCard).maxSpawnsPerStage);
            Assert.Equal(25, selection.categories[1].cards[0].cost);
            // The original cards keep 10 and 25, so only clones were repriced.
            Assert.Equal(10, military.cost);
            Assert.Equal(25, lunar.cost);
        }
        finally { Set(section, "Legendary Printer Cost", old); }
    }

    [Fact]
    public void EnemyGoldFollowsEntryDifficultyCreditsAndInflationAndBanksFractions()
    {
        var run = Server("golemplains");
        GameHost.NextFrame();
        // Difficulty is now 3, the stage was entered at 2, and one stage is cleared.
        run.difficultyCoefficient = 3f;
        run.stageClearCount = 1;
        Stage.instance = New<Stage>();
        Stage.instance.entryDifficultyCoefficient = 2f;
        uint Kill(uint gold)
        {
            var body = New<CharacterBody>();
            var rewards = body.gameObject.AddComponent<DeathRewards>();
            rewards.goldReward = gold;
            GameHost.NextFrame();
            return rewards.goldReward;
        }
        // 30 × 0.85 × 2/3 ÷ 1.2 × 1.2·2^0.25/1.4 = 14.44: 14 paid, 0.44 banked each time.
        Assert.Equal(new uint[] { 14, 14, 15, 0 }, new[] { Kill(30), Kill(30), Kill(30), Kill(0) });
    }

    [Fact]
    public void AqueductButtonGroupsSpawnTheConfiguredCountOnGoolakeOnly()
    {
        Server("goolake");
        GameObject Plate() => New<PressurePlateController>().gameObject;
        GameObjectToggleGroup[] Awaken(string scene)
        {
            SceneManager.LoadScene(scene);
            // A scene object gets Awake once it is active, with its fields already set.
            var owner = new GameObject();
            owner.SetActive(false);
            var toggle = owner.AddComponent<SceneObjectToggleGroup>();
            toggle.toggleGroups = new[] {
                new GameObjectToggleGroup { objects = new[] { Plate(), Plate(), Plate(), Plate(), Plate(), Plate() }, minEnabled = 1, maxEnabled = 2 },
                new GameObjectToggleGroup { objects = new[] { Plate(), Plate() }, minEnabled = 1, maxEnabled = 1 },
                new GameObjectToggleGroup { objects = new[] { Plate(), new GameObject() }, minEnabled = 1, maxEnabled = 1 } };
            owner.SetActive(true);
            return toggle.toggleGroups;
        }
        var groups = Awaken("goolake");
        // On goolake the six-plate group becomes 4–4 and the two-plate group 2–2, its whole size.
        // The group holding one non-plate object keeps 1–1.
        Assert.Equal((4, 4), (groups[0].minEnabled, groups[0].maxEnabled));
        Assert.Equal((2, 2), (groups[1].minEnabled, groups[1].maxEnabled));
        Assert.Equal((1, 1), (groups[2].minEnabled, groups[2].maxEnabled));
        groups = Awaken("foggyswamp");
        // On foggyswamp the first group keeps 1–2.
        Assert.Equal((1, 2), (groups[0].minEnabled, groups[0].maxEnabled));
    }

    // The Newt Altar monitor finds the loaded stage by its scene name and ensures its preferred
    // letter (B on "nest") once the server is up.
    [Fact]
    public void NewtAltarMonitorEnsuresThePreferredLetterOnTheLoadedStage()
    {
        Server("nest");
        SceneManager.LoadScene("nest");
        GameObject Altar(float x)
        {
            var altar = new GameObject("NewtAltar");
            altar.transform.position = new Vector3(x, 0f, 0f);
            altar.SetActive(false);
            return altar;
        }
        GameObject a = Altar(0f), b = Altar(1f);
        // The altars start inactive, and the 120 frames give the monitor time to act; only b, at x
        // = 1, ends up active.
        for (int frame = 0; frame < 120; frame++) GameHost.NextFrame();
        Assert.Equal((false, true), (a.activeSelf, b.activeSelf));
    }

    // Commencement's mission reads the controller's pillar lists on Awake and sets the required count.
    [Fact]
    public void MoonMissionAwakeTakesThePillarsAndTheRequiredCount()
    {
        Server("moon2");
        SceneManager.LoadScene("moon2");
        var controller = New<MoonBatteryMissionController>();
        var mission = controller.GetComponent<Tweaks.Stages.Commencement.Mission>();
        // No pillar lists are set on the controller, so Zones stays empty while the required count
        // is 4.
        Assert.Equal(4, mission.Needed);
        Assert.Empty(mission.Zones);
    }

    // Void Locus's mission draws the signal count before Start spawns; with no signals spawned it
    // opens the portal at once, which stops where the portal's content is absent.
    [Fact]
    public void VoidLocusMissionStartDrawsTheSignalsAndStopsAtTheAbsentPortal()
    {
        Server("voidstage");
        SceneManager.LoadScene("voidstage");
        // DLC1 gets a def for this test and is reset in finally.
        DLC1Content.DLC1 = ScriptableObject.CreateInstance<RoR2.ExpansionManagement.ExpansionDef>();
        try
        {
            var controller = New<VoidStageMissionController>();
            var error = new System.IO.StringWriter();
            var console = System.Console.Error;
            // Standard error is captured for one frame to read the mission's message, then
            // restored even if the frame throws.
            System.Console.SetError(error);
            try { GameHost.NextFrame(); }
            finally { System.Console.SetError(console); }
            Assert.Contains("Void Locus Deep Void Portal assets are unavailable.", error.ToString());
            Assert.DoesNotContain("NullReference", error.ToString());
            // The signal count lies between 4 and 8, inclusive.
            Assert.InRange(controller.batteryCount, 4, 8);
            Assert.NotNull(controller.GetComponent<Tweaks.Stages.VoidLocus.Mission>());
        }
        finally { DLC1Content.DLC1 = null; }
    }
}
