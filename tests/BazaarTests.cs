/*
 * Exercises the Bazaar, teleporter, shrine, portal and artifact tweaks, partly by driving bare
 * game components and partly by calling pure calculation helpers with fixed numbers. Component
 * tests call Game.Start, build GameObjects and wrap every server-side step in AsHost. AsHost opens
 * a listening server, runs the step, then shuts the server down and clears the current scene.
 * Scene-dependent rules read SceneCatalog.mostRecentSceneDef, so those tests set it through Scene
 * inside AsHost. Static hooks and created objects are removed in finally blocks so later tests
 * start clean.
 */
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using Tweaks.Interactables;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Phase = Tweaks.Interactables.Teleporter.Settings.Phase;

// The Bazaar, the interactables and the artifacts.
public class BazaarTests
{
    /// <summary>
    /// Looks up an instance method by name, public or not, and invokes it. A misspelt name makes
    /// GetMethod return null, so Invoke throws NullReferenceException; a name with several
    /// overloads makes GetMethod throw AmbiguousMatchException.
    /// </summary>
    static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

    // A boss group with its squad, and the squad's defeat on the server: its last member lost.
    static BossGroup Boss() => new GameObject().AddComponent<BossGroup>();

    /// <summary>
    /// The fresh master is the squad's only member, so removing it straight after adding it empties
    /// the squad. Both tests call this inside AsHost, so the defeat happens on the server.
    /// </summary>
    static void Defeat(BossGroup boss)
    {
        var member = new GameObject().AddComponent<CharacterMaster>();
        boss.combatSquad.AddMember(member);
        boss.combatSquad.RemoveMember(member);
    }

    /// <summary>
    /// Only cachedName is set, which is all the tests need to tell the bazaar from golemplains.
    /// </summary>
    static SceneDef Scene(string name) { var s = ScriptableObject.CreateInstance<SceneDef>(); s.cachedName = name; return s; }

    // The game as host: the server runs while the test acts, and stops afterwards.
    static void AsHost(Action act)
    {
        // Listen(0) must succeed before the action runs. The finally block shuts the server down
        // and resets mostRecentSceneDef even when an assertion inside fails, so a scene set by one
        // test never reaches the next.
        Assert.True(NetworkServer.Listen(0));
        try { act(); } finally { NetworkServer.Shutdown(); SceneCatalog.mostRecentSceneDef = null; }
    }

    [Fact]
    public void FleetingMoonIsInTheCatalogAndMakesARunsCoinsTemporary()
    {
        Game.Start();
        Assert.True(Game.Logged("Initialized 2 artifact module(s)."));
        var def = ArtifactCatalog.FindArtifactDef("MELREVEX_ARTIFACT_FLEETING_MOON");
        Assert.Same(def, ArtifactCatalog.GetArtifactDef(def.artifactIndex));
        Assert.Equal("Artifact of the Fleeting Moon", Language.GetString(def.nameToken));
        var user = new GameObject().AddComponent<NetworkUser>();
        var manager = new GameObject().AddComponent<RunArtifactManager>();
        var run = new GameObject().AddComponent<Run>();
        int defeats = 0;
        // The counter proves Defeat raised the static server event exactly once; the handler is
        // removed in finally because the event outlives the test.
        Action<BossGroup> defeated = _ => defeats++;
        BossGroup.onBossGroupDefeatedServer += defeated;
        try
        {
            AsHost(() =>
            {
                // Coin trace: the account holds 100 and enabling the artifact leaves the run a
                // wallet of 5. Spending 2 leaves 3, and the award of 10 goes to the account. A
                // boss defeat adds 3, reaching 6. Destroying the run restores 100 plus the 10
                // awarded, so the 2 spent and the run's coins are gone.
                user.netLunarCoins = 100;
                user.isParticipating = true;
                manager.SetArtifactEnabledServer(def, true);
                GameHost.NextFrame();
                Assert.Equal(5u, user.netLunarCoins);
                user.DeductLunarCoins(2);
                Assert.Equal(3u, user.netLunarCoins);
                // A reward that is no world pickup goes to the account, not to the run's wallet.
                user.AwardLunarCoins(10);
                Assert.Equal(3u, user.netLunarCoins);
                Defeat(Boss());
                Assert.Equal(1, defeats);
                Assert.Equal(6u, user.netLunarCoins);
                UnityEngine.Object.Destroy(run.gameObject);
                Assert.Equal(110u, user.netLunarCoins);
            });
        }
        finally { UnityEngine.Object.Destroy(user.gameObject); UnityEngine.Object.Destroy(manager.gameObject); UnityEngine.Object.Destroy(run.gameObject); BossGroup.onBossGroupDefeatedServer -= defeated; }
    }

    [Fact]
    public void CommandDropsASingleOptionDirectly()
    {
        Game.Start();
        var droplet = new GameObject().AddComponent<PickupDropletController>();
        droplet.createPickupInfo.pickup = new UniquePickup(new PickupIndex(7));
        // CreateCommandCube is reached by name through Call. With a single option, the assertion
        // expects an ordinary GenericPickupController carrying pickup 7 in the scene.
        AsHost(() => Call(droplet, "CreateCommandCube"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<GenericPickupController>(), p => p.pickup.pickupIndex == new PickupIndex(7));
    }

    [Fact]
    public void LunarShopRerollPricesFollowTheFormulaAndPurchasesStopRerolls()
    {
        Game.Start();
        var stage = new GameObject().AddComponent<Stage>();
        var recycler = new GameObject("LunarRecycler").AddComponent<PurchaseInteraction>();
        var bud = new GameObject("LunarShopTerminal").AddComponent<ShopTerminalBehavior>();
        try
        {
            AsHost(() =>
            {
                SceneCatalog.mostRecentSceneDef = Scene("bazaar");
                // "x + y" from a starting price of 1.
                var prices = Enumerable.Range(0, 4).Select(_ => { recycler.ScaleCost(2f); return recycler.cost; });
                // The Select is lazy, so the four ScaleCost calls run only when ToArray enumerates
                // it. Each call adds one more than the step before: 1+1=2, 2+2=4, 4+3=7, 7+4=11.
                Assert.Equal(new[] { 2, 4, 7, 11 }, prices.ToArray());
                // Each round clears hasBeenPurchased so DropPickup counts as a fresh purchase. The
                // recycler must be available before each of the five purchases and unavailable
                // after the fifth.
                for (int i = 0; i < 5; i++)
                {
                    Assert.True(recycler.available);
                    bud.NetworkhasBeenPurchased = false;
                    bud.DropPickup();
                }
                Assert.False(recycler.available);
            });
        }
        finally { UnityEngine.Object.Destroy(stage.gameObject); UnityEngine.Object.Destroy(recycler.gameObject); UnityEngine.Object.Destroy(bud.gameObject); }
    }

    [Fact]
    public void BazaarGoldCanFallButNotRiseInTheBazaarOnly()
    {
        Game.Start();
        var master = new GameObject().AddComponent<CharacterMaster>();
        AsHost(() =>
        {
            // Trace: 50 in the bazaar. GiveMoney(10) and a direct set to 60 both leave 50, while a
            // drop to 30 is kept. On golemplains GiveMoney(10) raises 30 to 40.
            master.money = 50;
            SceneCatalog.mostRecentSceneDef = Scene("bazaar");
            master.GiveMoney(10);
            master.money = 60;
            Assert.Equal(50u, master.money);
            master.money = 30;
            Assert.Equal(30u, master.money);
            SceneCatalog.mostRecentSceneDef = Scene("golemplains");
            master.GiveMoney(10);
            Assert.Equal(40u, master.money);
        });
    }

    [Fact]
    public void TeleporterZoneTakesTheSettingsAndWidensAfterTheBoss()
    {
        Game.Start();
        var zone = new GameObject().AddComponent<HoldoutZoneController>();
        zone.baseRadius = 60;
        zone.baseChargeDuration = 60;
        var teleporter = zone.gameObject.AddComponent<TeleporterInteraction>();
        teleporter.holdoutZoneController = zone;
        teleporter.bossGroup = Boss();
        GameHost.NextFrame();
        // After one frame and a 0.1 s update, the settings turn the base radius of 60 into 90 and
        // the 60-second charge into a rate of 1/90 per second.
        zone.DoUpdate(0.1f);
        Assert.Equal(90f, zone.currentRadius);
        Assert.Equal(1f / 90f, zone.currentChargeRateServer, 5);
        // Two living players, one inside: (1/2)^1 of the rate, or the full rate with "Full Speed With One Player".
        CharacterBody Player(float x, bool remoteOp = false)
        {
            // Each player is a master with a PlayerCharacterMasterController and a 1-health
            // Player-team body prefab, spawned at x. Zero is inside the 90 radius and 500 is
            // outside.
            var master = new GameObject().AddComponent<CharacterMaster>();
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = TeamIndex.Player;
            master.bodyPrefab = new GameObject();
            master.bodyPrefab.AddComponent<CharacterBody>().isRemoteOp = remoteOp;
            master.bodyPrefab.AddComponent<HealthComponent>().health = 1;
            master.bodyPrefab.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            return master.SpawnBody(new Vector3(x, 0, 0), Quaternion.identity);
        }
        // Resets the charge and runs one full second, so the returned charge equals the per-second
        // rate the asserts compare with shares of 1/90.
        float Charge() { zone.charge = 0; zone.DoUpdate(1); return zone.charge; }
        CharacterBody inside = Player(0), outside = Player(500);
        Assert.Equal(0.5f / 90f, Charge(), 5);
        Game.With(Game.Setting<bool>("Interactables - Teleporter", "Full Speed With One Player"), true, () => Assert.Equal(1f / 90f, Charge(), 5));
        // A third player pilots a Remote Operation drone (its master's body): the zone counts it in neither total; with
        // "Drones Can Charge Teleporter" inside it counts in both (2 of 3), outside in neither.
        CharacterBody drone = Player(0, true);
        var drones = Game.Setting<bool>("Remote Operation - General", "Drones Can Charge Teleporter");
        // Each tuple is drone position, drone setting and expected share. Only the inside drone
        // with the setting on moves the share from 1 of 2 to 2 of 3.
        foreach (var (x, on, share) in new[] { (0f, false, 0.5f), (500f, false, 0.5f), (500f, true, 0.5f), (0f, true, 2f / 3f) })
        {
            drone.transform.position = new Vector3(x, 0, 0);
            Game.With(drones, on, () => Assert.Equal(share / 90f, Charge(), 5));
        }
        // The charged teleporter brings the pilot back as its survivor, with Immune, when "Revive Drone Players On Boss
        // Defeat" is on; the walking players keep their bodies.
        drone.master.originalBodyPrefab = inside.master.bodyPrefab;
        // Run.instance exists only for the two FinishCharging calls and is cleared in finally. The
        // first call, with revival off, must leave the drone body; the second uses the default,
        // which revives.
        Run.instance = new GameObject().AddComponent<Run>();
        try
        {
            Game.With(Game.Setting<bool>("Remote Operation - General", "Revive Drone Players On Boss Defeat"), false, () => AsHost(teleporter.FinishCharging));
            Assert.Same(drone, drone.master.GetBody());
            AsHost(teleporter.FinishCharging);
        }
        finally { Run.instance = null; }
        // The pilot is a new body built from originalBodyPrefab, the inside player's prefab, so it
        // is not remote-op.
        CharacterBody pilot = drone.master.GetBody();
        Assert.False(pilot.isRemoteOp);
        Assert.True(pilot.HasBuff(RoR2Content.Buffs.Immune));
        Assert.Same(inside, inside.master.GetBody());
        outside.transform.position = Vector3.zero;
        Assert.Equal(1f / 90f, Charge(), 5);
        foreach (var body in new[] { inside, outside, drone, pilot }) { UnityEngine.Object.Destroy(body.masterObject); UnityEngine.Object.Destroy(body.gameObject); }
        teleporter.BeginCharging();
        // Defeating the boss group after BeginCharging widens the zone to 10000 and raises the
        // rate by 1.5 to 1.5/90, with no player bodies left.
        AsHost(() => Defeat(teleporter.bossGroup));
        zone.DoUpdate(0.1f);
        Assert.Equal(10000f, zone.currentRadius);
        Assert.Equal(1.5f / 90f, zone.currentChargeRateServer, 5);
    }

    [Fact]
    public void TeleporterOverchargeKeepsItsOwnTimingAndBossBonus()
    {
        Assert.Equal(Phase.Overcharge, Teleporter.Settings.Classify("EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingState"));
        Assert.Equal(Phase.Interlude, Teleporter.Settings.Classify("EntityStates.TeleporterCatastrophe.DLC4.Teleporter.OverchargingInterludeState"));
        Assert.Equal(Phase.Normal, Teleporter.Settings.Classify(null));
        // In Normal the flag picks between the last two durations, 90 when true and 60 when false.
        // In Overcharge the first duration, 30, is used regardless.
        Assert.Equal(90f, Teleporter.Settings.DurationForPhase(Phase.Normal, 30, true, 90, 60));
        Assert.Equal(60f, Teleporter.Settings.DurationForPhase(Phase.Normal, 30, false, 90, 60));
        Assert.Equal(30f, Teleporter.Settings.DurationForPhase(Phase.Overcharge, 30, true, 90, 60));
        Assert.Equal(0.2f, Teleporter.Settings.RateForPhase(Phase.Overcharge, 0.2f, true, 1.5f));
        Assert.Equal(0f, Teleporter.Settings.RateForPhase(Phase.Normal, 0f, true, 1.5f));
        // In Overcharge the bonus is ready for (false, true, true) but not for (true, false,
        // false). In the Interlude it is not ready even with all three flags true.
        Assert.False(Teleporter.Settings.BossBonusReady(Phase.Overcharge, true, false, false));
        Assert.True(Teleporter.Settings.BossBonusReady(Phase.Overcharge, false, true, true));
        Assert.False(Teleporter.Settings.BossBonusReady(Phase.Interlude, true, true, true));
    }

    [Fact]
    public void VoidSeedLimitGrowsWithLoopsAndItemsUpToTheCap()
    {
        // Edge cases: int.MaxValue or long.MaxValue counts end at the cap of 10 instead of
        // overflowing. A negative first argument still gives 2, and a zero fifth argument leaves
        // the base of 3. A cap of -1 gives 0.
        Assert.Equal(7, VoidSeedLimit.CalculateLimit(3, 2, 1, 12, 5, 10));
        Assert.Equal(10, VoidSeedLimit.CalculateLimit(3, int.MaxValue, int.MaxValue, 0, 5, 10));
        Assert.Equal(10, VoidSeedLimit.CalculateLimit(3, 0, 0, long.MaxValue, 1, 10));
        Assert.Equal(2, VoidSeedLimit.CalculateLimit(-5, 0, 0, 10, 5, 10));
        Assert.Equal(3, VoidSeedLimit.CalculateLimit(3, 0, 0, 100, 0, 10));
        Assert.Equal(0, VoidSeedLimit.CalculateLimit(3, 0, 0, 0, 5, -1));
    }

    [Fact]
    public void ChanceShrineImprovesFromCommonThenUncommonThenFailure()
    {
        // Each call moves up to 10 points by index. First it takes from the third entry, split 9
        // to the fourth and 1 to the fifth. When the third holds less than 10, the fourth gives 10
        // to the fifth. When both hold less, the first gives all its 5 to the fifth.
        float[] weights = { 50, 0, 40, 9, 1 };
        ShrineOfChance.Improve(weights, 10, 9, 1);
        Assert.Equal(new float[] { 50, 0, 30, 18, 2 }, weights);
        weights = new float[] { 50, 0, 1, 30, 19 };
        ShrineOfChance.Improve(weights, 10, 9, 1);
        Assert.Equal(new float[] { 50, 0, 1, 20, 29 }, weights);
        weights = new float[] { 5, 0, 1, 1, 93 };
        ShrineOfChance.Improve(weights, 10, 9, 1);
        Assert.Equal(new float[] { 0, 0, 1, 1, 98 }, weights);
    }

    [Fact]
    public void GreenPortalsRouteThroughTheFullPathAndLateMeridian()
    {
        // From lemuriantemple the last flag picks habitatfall over habitat, and habitatfall leads
        // to meridian. Other stages at these counts go to lemuriantemple. With the second flag
        // set, 4 reaches meridian while 3 gives null, no destination.
        Assert.Equal("habitat", GreenPortals.SelectDestination(true, false, 2, 1, "lemuriantemple", false));
        Assert.Equal("habitatfall", GreenPortals.SelectDestination(true, false, 2, 1, "lemuriantemple", true));
        Assert.Equal("meridian", GreenPortals.SelectDestination(true, false, 3, 2, "habitatfall", false));
        Assert.Equal("lemuriantemple", GreenPortals.SelectDestination(true, false, 3, 2, "golemplains", false));
        Assert.Equal("meridian", GreenPortals.SelectDestination(false, true, 4, 0, "golemplains", false));
        Assert.Null(GreenPortals.SelectDestination(false, true, 3, 0, "golemplains", false));
    }
}
