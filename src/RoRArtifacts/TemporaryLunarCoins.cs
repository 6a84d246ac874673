/*
 * Turns Lunar Coins into a per-run currency while the custom artifact is enabled, and puts the
 * real account balance back when the run ends. Init registers settings and the artifact, patches
 * NetworkUser's coin award, deduction and sync methods plus purchase, HUD and Karma methods with
 * Harmony, and subscribes to run, stage, boss and pickup events. BeginRun clears state and
 * CheckRunActivation polls each update until the artifact and server authority are confirmed; it
 * then snapshots each user's real balance and writes the temporary balance into the networked coin
 * property. Balances live in static dictionaries keyed by NetworkUser, or in one shared long that
 * the server broadcasts to clients for their HUD. World coin pickups also build progress toward
 * permanent coins, which are granted on the next update through the real award method.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.RoRArtifacts
{
    internal static class TemporaryLunarCoins
    {
        private const string Section = "Artifacts - Fleeting Moon";
        /// <summary>
        /// Message type id used by both the server's SendToAll/Send calls and the client handler in
        /// RegisterBalanceClient; the two must agree or clients never receive the shared balance.
        /// </summary>
        private const short SharedBalanceMessageId = 190;
        /// <summary>
        /// Temporary coins paid to the team when a stage finishes with every item source collected.
        /// </summary>
        private const uint StageLootCoinReward = 2;
        /// <summary>
        /// Each Karma point gained pays this many coins; going from 2 to 4 Karma pays (4 - 2) * 5 =
        /// 10.
        /// </summary>
        private const uint CoinsPerKarma = 5;

        private static ConfigEntry<int> startingCoins;
        private static ConfigEntry<int> bossCoinReward;
        private static ConfigEntry<bool> shareRunWallet;
        private static ConfigEntry<float> dropMultiplier;
        private static ConfigEntry<bool> earnPermanentCoins;
        private static ConfigEntry<int> permanentCoinInterval;
        private static ConfigEntry<bool> debugGrantEnabled;
        private static ConfigEntry<KeyboardShortcut> debugGrantKey;
        private static ConfigEntry<int> debugGrantAmount;
        /// <summary>
        /// Each user's real account balance read when their wallet is initialized, raised by
        /// permanent awards during the run, and written back by EndRun.
        /// </summary>
        private static readonly Dictionary<NetworkUser, uint> savedBalances = new Dictionary<NetworkUser, uint>();
        /// <summary>
        /// Per-user temporary balance. A key here also marks the user's wallet as initialized, and
        /// InitializeWallet checks for it even when the shared wallet is used.
        /// </summary>
        private static readonly Dictionary<NetworkUser, uint> temporaryBalances = new Dictionary<NetworkUser, uint>();
        /// <summary>
        /// Leftover world coins toward the next permanent coin; RecordPickupForPermanentRewards
        /// keeps it below the threshold.
        /// </summary>
        private static readonly Dictionary<NetworkUser, uint> pickupProgress = new Dictionary<NetworkUser, uint>();
        /// <summary>
        /// Permanent coins earned but not yet granted; FlushPermanentAwards empties it on the next
        /// update.
        /// </summary>
        private static readonly Dictionary<NetworkUser, uint> pendingPermanentAwards = new Dictionary<NetworkUser, uint>();
        private static ArtifactDef artifact;
        /// <summary>
        /// Keeps FlushPermanentAwards from being queued on onNextUpdate more than once per batch.
        /// </summary>
        private static bool flushScheduled;
        /// <summary>
        /// The award overload found and patched in Init; FlushPermanentAwards invokes it to grant
        /// permanent coins, and null turns permanent rewards off.
        /// </summary>
        private static MethodInfo awardMethod;
        /// <summary>
        /// True only while FlushPermanentAwards invokes the award method, so InterceptAward lets
        /// that call change the real wallet.
        /// </summary>
        private static bool grantingPermanent;
        /// <summary>
        /// Reflected networked coin property; every read and write of the displayed balance goes
        /// through it, and null means no override was installed.
        /// </summary>
        private static PropertyInfo networkCoinsProperty;
        /// <summary>
        /// Instance IDs of controllers whose drop chance has been set, so the Awake postfix and the
        /// activation pass do not apply the multiplier twice.
        /// </summary>
        private static readonly HashSet<int> boostedControllers = new HashSet<int>();
        /// <summary>
        /// Set only once CheckRunActivation has confirmed the artifact and server authority; most
        /// hooks do nothing until then.
        /// </summary>
        private static bool active;
        private static bool sharedWallet;
        /// <summary>
        /// Kept as a long so shared deductions can fall below zero without wrapping; it is clamped
        /// to zero when written to users.
        /// </summary>
        private static long sharedBalance;
        /// <summary>
        /// Client-side copy of the shared balance from the last SharedBalanceMessage;
        /// hasClientBalance says whether it has been received since the client was registered.
        /// </summary>
        private static long clientBalance;
        private static bool hasClientBalance;
        /// <summary>
        /// Compared every update so the message handler is registered once for each new
        /// NetworkClient.
        /// </summary>
        private static NetworkClient registeredClient;
        /// <summary>
        /// Counts the polls made by CheckRunActivation; both of its checks share this count and
        /// give up at 120.
        /// </summary>
        private static int activationAttempts;
        /// <summary>
        /// Run awaiting its activation check; callbacks queued for any other run stop at once.
        /// </summary>
        private static Run pendingRun;
        /// <summary>
        /// Stage on which a player last picked up an item; OnStageComplete pays only for that
        /// stage.
        /// </summary>
        private static Stage stageWithCollectedLoot;
        /// <summary>
        /// Last stage already judged for the loot reward, so one stage is never judged twice.
        /// </summary>
        private static Stage lastCompletedLootStage;
        /// <summary>
        /// One-shot flag shared by the missing-field warning and the write-failure warning, so only
        /// the first of either is logged.
        /// </summary>
        private static bool warned;

        /// <summary>
        /// Carries the shared balance from server to clients as a 64-bit integer; Serialize and
        /// Deserialize must write and read the same type in the same order.
        /// </summary>
        private sealed class SharedBalanceMessage : MessageBase
        {
            internal long Balance;
            public override void Serialize(NetworkWriter writer) => writer.Write(Balance);
            public override void Deserialize(NetworkReader reader) => Balance = reader.ReadInt64();
        }

        internal static void Init()
        {
            startingCoins = Config.ConfigManager.Bind(Section, "Starting Lunar Coins", 5,
                "Temporary Lunar Coins at run start. A shared wallet starts with this amount once, and individual wallets each start with this amount.");
            shareRunWallet = Config.ConfigManager.BindBool(Section, "Share Temporary Lunar Coin Wallet", true,
                "Pool temporary Lunar Coins for the entire team. Pickups add once, and spending reduces everyone's balance. Applies on the next run with Fleeting Moon.");
            bossCoinReward = Config.ConfigManager.Bind(Section, "Boss Encounter Coin Reward", 3,
                new ConfigDescription("Temporary Lunar Coins awarded once when every boss in an encounter is defeated, however many bosses it contains.",
                    new AcceptableValueRange<int>(0, 999)));
            dropMultiplier = Config.ConfigManager.Bind(Section, "Lunar Coin Drop Rate Multiplier", 5f,
                "Multiplier to the configured base Lunar Coin drop chance (5 means five times normal). Successful-drop reduction is controlled separately in Other - Lunar Coins.");
            earnPermanentCoins = Config.ConfigManager.Bind(Section, "Earn Permanent Coins From Pickups", true,
                "While the Artifact is active, earn one permanent Lunar Coin for every N world Lunar Coins collected. With Shared Lunar Coins enabled, each player counts their own awarded coins.");
            permanentCoinInterval = Config.ConfigManager.Bind(Section, "Pickups Per Permanent Coin", 0,
                "World Lunar Coins needed to earn one permanent coin. 0 means round the drop-rate multiplier UP (5x = 5 coins). Any positive value overrides it.");

            const string DebugSection = "Debug - Fleeting Moon";
            debugGrantEnabled = Config.ConfigManager.BindBool(DebugSection, "Grant Temporary Lunar Coins On Key Press", true,
                "Let the host add temporary Lunar Coins during a Fleeting Moon run.");
            debugGrantKey = Config.ConfigManager.Bind(DebugSection, "Grant Temporary Lunar Coins Shortcut",
                new KeyboardShortcut(KeyCode.F9), "Shortcut to add temporary Lunar Coins as the host.");
            debugGrantAmount = Config.ConfigManager.Bind(DebugSection, "Temporary Lunar Coins Per Press", 5,
                new ConfigDescription("Temporary Lunar Coins added to the shared wallet or your individual wallet.", new AcceptableValueRange<int>(1, 999)));

            // The artifact is built at runtime with two generated ring icons, one per selection
            // state.
            artifact = ScriptableObject.CreateInstance<ArtifactDef>();
            artifact.cachedName = "MELREVEX_ARTIFACT_FLEETING_MOON";
            artifact.nameToken = "MELREVEX_ARTIFACT_FLEETING_MOON_NAME";
            artifact.descriptionToken = "MELREVEX_ARTIFACT_FLEETING_MOON_DESC";
            artifact.smallIconSelectedSprite = CreateIcon(new Color(0.41f, 0.77f, 0.95f, 1f));
            artifact.smallIconDeselectedSprite = CreateIcon(new Color(0.28f, 0.31f, 0.4f, 1f));
            LanguageAPI.Add(artifact.nameToken, "Artifact of the Fleeting Moon");
            UpdateArtifactDescription();
            // Rebuilds the description whenever effective settings change, so the Bazaar sentence
            // follows the current setting.
            Config.ConfigManager.EffectiveSettingsChanged += UpdateArtifactDescription;
            ContentAddition.AddArtifactDef(artifact);

            networkCoinsProperty = typeof(NetworkUser).GetProperty("NetworknetLunarCoins",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Without a readable and writable coin property, Init returns here: none of the
            // patches or event hooks below are installed, and the artifact can be selected but has
            // no effect.
            if (networkCoinsProperty == null || !networkCoinsProperty.CanRead || !networkCoinsProperty.CanWrite)
            {
                Log.Warning("Fleeting Moon: NetworkUser.NetworknetLunarCoins is unavailable; currency override disabled.");
                return;
            }

            var harmony = new Harmony("quameTia.sybeVia.Artifact.FleetingMoon");
            // The award overload gets the InterceptAward prefix and, if found, the AfterAward
            // postfix, which rewrites the temporary balance after any award that was allowed to
            // run.
            awardMethod = PatchSingleAmountMethod(harmony, "AwardLunarCoins", nameof(InterceptAward));
            if (awardMethod != null)
                harmony.Patch(awardMethod, postfix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(AfterAward)));
            // The deduction overload is only intercepted; its MethodInfo is not kept because only
            // the award method is invoked later.
            PatchSingleAmountMethod(harmony, "DeductLunarCoins", nameof(InterceptDeduction));
            // Blocking this sync stops vanilla from pushing the account wallet over the temporary
            // balance mid-run.
            var syncMethod = ReflectionTools.Method(typeof(NetworkUser), "SyncLunarCoinsToServer");
            if (syncMethod != null)
                harmony.Patch(syncMethod, prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(PreventRealWalletSync)));
            else
                Log.Warning("Fleeting Moon: SyncLunarCoinsToServer method not found.");
            // The Awake postfix covers player controllers created after activation; those already
            // present are handled in CheckRunActivation.
            var awakeMethod = ReflectionTools.Method(typeof(PlayerCharacterMasterController), "Awake");
            if (awakeMethod != null)
                harmony.Patch(awakeMethod, postfix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(AdjustCoinDropChance)));
            else
                Log.Warning("Fleeting Moon: player controller Awake method not found; drop rate boost unavailable.");

            // Replaces the affordability check for Lunar Coin purchases with a check against the
            // temporary wallet.
            var affordable = ReflectionTools.Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.CanBeAffordedByInteractor), new[] { typeof(Interactor) });
            if (affordable != null)
                harmony.Patch(affordable, prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(CheckLunarAffordability)));
            else
                Log.Warning("Fleeting Moon: could not patch lunar purchase affordability.");

            // Cancels a Lunar Coin interaction before it starts when the temporary wallet cannot
            // pay, so no deduction is attempted.
            var interact = ReflectionTools.Method(typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin), new[] { typeof(Interactor) });
            if (interact != null)
                harmony.Patch(interact, prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(BlockUnaffordableLunarPurchase)));
            else
                Log.Warning("Fleeting Moon: could not patch lunar purchase transaction.");

            // The HUD postfix shows the temporary or shared balance instead of the account
            // balance.
            var hudUpdate = ReflectionTools.Method(typeof(HUD), "Update");
            if (hudUpdate != null)
                harmony.Patch(hudUpdate, postfix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(UpdateTemporaryCoinCounter)));
            else
                Log.Warning("Fleeting Moon: HUD.Update not found; temporary coin counter display unavailable.");

            // Patched for every cost type; the CheckCoinCost prefix itself limits the override to
            // the Lunar Coin cost definition.
            harmony.Patch(ReflectionTools.Method(typeof(CostTypeDef), nameof(CostTypeDef.IsAffordable), new[] { typeof(int), typeof(Interactor) }),
                prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(CheckCoinCost)));

            // The prefix stores Karma before the call in Harmony's __state, and the postfix pays
            // coins for any increase.
            harmony.Patch(ReflectionTools.Method(typeof(KarmaManager), "ModifyKarma", new[] { typeof(int) }),
                prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(BeforeModifyKarma)),
                postfix: new HarmonyMethod(typeof(TemporaryLunarCoins), nameof(AfterModifyKarma)));

            // Event hooks for boss, item and stage rewards; each handler returns early unless the
            // run is active on the server.
            BossGroup.onBossGroupDefeatedServer += OnBossGroupDefeated;
            GlobalEventManager.onCharacterPickupItem += OnCharacterPickupItem;
            GenericPickupController.onPickupConsumed += OnPickupConsumed;
            Stage.onServerStageComplete += OnStageComplete;
            // Registers the shared-balance handler on whatever client exists; it runs each update
            // so a reconnect gets a new handler.
            RoR2Application.onUpdate += RegisterBalanceClient;
            RoR2Application.onUpdate += CheckDebugGrant;
            Log.Info($"Fleeting Moon debug: temporary lunar coin shortcut bound ({debugGrantKey.Value}, {debugGrantAmount.Value} coins per press). Requires Use Debug Options.");
            // Late joiners get a wallet and the current shared balance when their scene loads on
            // the server.
            NetworkUser.onNetworkUserLoadedSceneServer += SyncNewPlayer;
            Run.onRunStartGlobal += BeginRun;
            Run.onRunDestroyGlobal += EndRun;
            Log.Info("Artifact of the Fleeting Moon registered; run-start activation check installed.");
        }

        /// <summary>
        /// Sets the description token, adding a Bazaar sentence only while the Bazaar alternate
        /// mode is enabled by this artifact.
        /// </summary>
        private static void UpdateArtifactDescription()
        {
            var description = "Lunar coins are temporary.";
            if (Bazaar.BazaarAlternateMode.EnabledByFleetingMoon)
                description += " The Bazaar can be upgraded throughout the run with lunar coins.";
            LanguageAPI.Add(artifact.descriptionToken, description);
        }

        /// <summary>
        /// Scans NetworkUser's instance methods for the first one named name that takes a single
        /// uint or int, patches it with the named prefix and returns it; it logs a warning and
        /// returns null when none matches. The parameter type matters later because
        /// FlushPermanentAwards converts its argument to it.
        /// </summary>
        private static MethodInfo PatchSingleAmountMethod(Harmony harmony, string name, string patchName)
        {
            foreach (var method in typeof(NetworkUser).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var parameters = method.GetParameters();
                if (method.Name != name || parameters.Length != 1 || (parameters[0].ParameterType != typeof(uint) && parameters[0].ParameterType != typeof(int)))
                    continue;

                harmony.Patch(method, prefix: new HarmonyMethod(typeof(TemporaryLunarCoins), patchName));
                return method;
            }
            Log.Warning($"Fleeting Moon: {name} was not found. That transaction won't be intercepted.");
            return null;
        }

        /// <summary>
        /// Checks the artifact directly rather than active, so the affordability and HUD patches
        /// also work on clients, where active stays false.
        /// </summary>
        private static bool UseTemporaryWallet => networkCoinsProperty != null && IsArtifactActive();

        /// <summary>
        /// Shared balances are authoritative only on the server; clients read clientBalance
        /// instead.
        /// </summary>
        internal static bool SharedWalletActive => active && sharedWallet && NetworkServer.active;

        /// <summary>
        /// Polled every update: on the host, during an active run with the debug option on, each
        /// shortcut press adds the configured amount to the shared wallet or to the first local
        /// user's wallet.
        /// </summary>
        private static void CheckDebugGrant()
        {
            if (!active || !Run.instance || !NetworkServer.active || !Config.ConfigManager.Get(debugGrantEnabled)) return;
            if (!Config.ConfigManager.Get(debugGrantKey).IsDown()) return;
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user) return;
            // InitializeWallet comes first because AddTemporaryCoins reads the user's dictionary
            // entry in individual mode.
            InitializeWallet(user);
            var amount = (uint)Config.ConfigManager.Get(debugGrantAmount);
            AddTemporaryCoins(user, amount);
            Log.Info($"Fleeting Moon debug: added {amount} temporary lunar coins.");
        }

        private static bool IsArtifactActive()
        {
            return RunArtifactManager.instance != null && artifact != null && RunArtifactManager.instance.IsArtifactEnabled(artifact);
        }

        /// <summary>
        /// Clears everything left from a previous run and holds the hooks off (active false) until
        /// CheckRunActivation confirms the artifact on the next update.
        /// </summary>
        private static void BeginRun(Run run)
        {
            active = false;
            stageWithCollectedLoot = null;
            lastCompletedLootStage = null;
            sharedWallet = false;
            sharedBalance = 0;
            hasClientBalance = false;
            savedBalances.Clear();
            temporaryBalances.Clear();
            pickupProgress.Clear();
            pendingPermanentAwards.Clear();
            boostedControllers.Clear();
            flushScheduled = false;
            pendingRun = run;
            activationAttempts = 0;
            Log.Info("Fleeting Moon: run started; checking artifact activation.");
            RoR2Application.onNextUpdate += CheckRunActivation;
        }

        /// <summary>
        /// Re-queues itself on onNextUpdate, up to 120 polls in all, until the artifact is enabled
        /// and server authority exists. It stops quietly for runs without the artifact; if
        /// authority never arrives it stops polling but leaves pendingRun set. On success it seeds
        /// the balances, initializes every current user and boosts existing player controllers.
        /// </summary>
        private static void CheckRunActivation()
        {
            // A callback queued for an earlier run stops here, because pendingRun is cleared or
            // Run.instance has changed.
            if (pendingRun == null || Run.instance != pendingRun) return;
            if (!IsArtifactActive())
            {
                if (++activationAttempts < 120)
                    RoR2Application.onNextUpdate += CheckRunActivation;
                else
                {
                    Log.Info("Fleeting Moon: artifact is not enabled for this run (checked 120 updates).");
                    pendingRun = null;
                }
                return;
            }

            if (!NetworkServer.active)
            {
                if (++activationAttempts < 120)
                    RoR2Application.onNextUpdate += CheckRunActivation;
                else
                    Log.Warning("Fleeting Moon: artifact enabled, but server authority did not become available.");
                return;
            }

            pendingRun = null;
            active = true;
            // Negative settings start at zero: a value of -3 gives 0 coins.
            var startingAmount = (uint)Math.Max(0, Config.ConfigManager.Get(startingCoins));
            // The shared flag must be set before the wallets are initialized, because
            // RestoreTemporaryBalance chooses between the shared and per-user balance from it.
            sharedWallet = Config.ConfigManager.Get(shareRunWallet);
            sharedBalance = startingAmount;
            int initialized = 0;
            foreach (var user in NetworkUser.readOnlyInstancesList) { InitializeWallet(user); initialized++; }
            if (sharedWallet) PublishSharedBalance();
            var controllers = UnityEngine.Object.FindObjectsOfType<PlayerCharacterMasterController>();
            int controllerCount = 0;
            foreach (var controller in controllers) { controllerCount++; AdjustCoinDropChance(controller); }
            Log.Info($"Fleeting Moon: player controllers found at activation={controllerCount}");
            Log.Info($"Fleeting Moon: ACTIVATED. Starting temporary coins={startingAmount}, users initialized={initialized}, drop multiplier={Config.ConfigManager.Get(dropMultiplier)}.");
        }

        /// <summary>
        /// Runs once per user per run, since a key in temporaryBalances makes later calls no-ops.
        /// The real balance is read into savedBalances before RestoreTemporaryBalance overwrites
        /// the networked value; reversing those steps would save the temporary amount as the
        /// account balance.
        /// </summary>
        private static void InitializeWallet(NetworkUser user)
        {
            if (user == null || temporaryBalances.ContainsKey(user)) return;
            savedBalances[user] = ReadNetCoins(user);
            var startingAmount = (uint)Math.Max(0, Config.ConfigManager.Get(startingCoins));
            temporaryBalances[user] = startingAmount;
            pickupProgress[user] = 0;
            RestoreTemporaryBalance(user);
            Log.Info($"Fleeting Moon: wallet initialized for {user.name}: temporary balance={ReadNetCoins(user)}");
        }

        /// <summary>
        /// Harmony prefix on the award method; returning true lets the original award run. Awards
        /// the pickup check does not classify as world coins run normally and are added to the
        /// saved real balance. World coins go into the temporary wallet and count toward permanent
        /// coins, and the original is skipped.
        /// </summary>
        private static bool InterceptAward(NetworkUser __instance, object __0)
        {
            if (!active || !NetworkServer.active || __instance == null || grantingPermanent) return true;
            InitializeWallet(__instance);
            uint amount;
            // An argument that cannot be converted to uint is passed through to the original
            // award.
            try { amount = Convert.ToUInt32(__0); } catch { return true; }
            bool worldCoin = IsWorldCoinAward();
            Log.Info($"Fleeting Moon: AwardLunarCoins({amount}) for {__instance.name}, classified as {(worldCoin ? "world pickup" : "permanent reward")}.");
            if (!worldCoin)
            {
                // Added to the saved balance so EndRun's write-back keeps this reward; the
                // original award also runs, and AfterAward then puts the temporary balance back on
                // screen.
                savedBalances[__instance] = SaturatingAdd(savedBalances[__instance], amount);
                return true;
            }

            AddTemporaryCoins(__instance, amount);
            // When the other feature shares pickups, every other participating user gets
            // permanent-coin progress for the same amount; the collector is counted below in
            // either case.
            if (sharedWallet && Others.SharedLunarCoins.SharesPickups)
                foreach (var user in NetworkUser.readOnlyInstancesList)
                    if (user && user != __instance && user.isParticipating) RecordPickupForPermanentRewards(user, amount);
            RecordPickupForPermanentRewards(__instance, amount);
            return false;
        }

        /// <summary>
        /// Shared mode raises the one shared balance, capped at uint.MaxValue, and broadcasts it;
        /// individual mode saturates the user's own entry and writes it. In individual mode the
        /// caller must have initialized the user, because the dictionary read needs an entry.
        /// </summary>
        private static void AddTemporaryCoins(NetworkUser user, uint amount)
        {
            if (sharedWallet)
            {
                sharedBalance = Math.Min(uint.MaxValue, sharedBalance + amount);
                PublishSharedBalance();
            }
            else
            {
                temporaryBalances[user] = SaturatingAdd(temporaryBalances[user], amount);
                RestoreTemporaryBalance(user);
            }
        }

        /// <summary>
        /// Pays a team reward: with a shared wallet the amount is added once, and with individual
        /// wallets each participating user receives it. For 3 coins and four players, the shared
        /// wallet grows by 3 and individual wallets grow by 3 each. Nothing is logged if no
        /// participant was found.
        /// </summary>
        private static void AwardTeamTemporaryCoins(uint amount, string objective)
        {
            if (!active || !NetworkServer.active || !Run.instance || amount == 0) return;
            bool paid = false;
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user || !user.isParticipating) continue;
                InitializeWallet(user);
                AddTemporaryCoins(user, amount);
                paid = true;
                // Shared wallets add once; per-player wallets add to each participant.
                if (sharedWallet) break;
            }
            if (paid) Log.Info($"Fleeting Moon: awarded {amount} temporary lunar coins for {objective}.");
        }

        private static void OnBossGroupDefeated(BossGroup group)
        {
            var amount = Config.ConfigManager.Get(bossCoinReward);
            if (!active || !NetworkServer.active || !group || amount <= 0) return;
            // The boss group is the encounter, so a multi-boss fight counts once
            // rather than once per boss.
            AwardTeamTemporaryCoins((uint)amount, "defeating a boss encounter");
        }

        private static void BeforeModifyKarma(KarmaManager __instance, out uint __state)
        {
            // Stores the Karma value before ModifyKarma runs so the postfix can measure the
            // change.
            __state = __instance.NetworkactualKarma;
        }

        private static void AfterModifyKarma(KarmaManager __instance, uint __state)
        {
            var after = __instance.NetworkactualKarma;
            // Only increases pay; going from 3 to 5 Karma pays (5 - 3) * 5 = 10 coins. The product
            // is computed as ulong and capped at uint.MaxValue.
            if (after > __state)
                AwardTeamTemporaryCoins((uint)Math.Min(uint.MaxValue, (ulong)(after - __state) * CoinsPerKarma), "gaining Karma");
        }

        /// <summary>
        /// Consumed pickups count as one collected item, through the same handler as normal
        /// pickups.
        /// </summary>
        private static void OnPickupConsumed(CharacterBody body, UniquePickup pickup)
        {
            OnCharacterPickupItem(body, pickup.pickupIndex, 1);
        }

        /// <summary>
        /// Records the current stage when a player-team body collects an actual item; equipment and
        /// other non-item pickups leave it unchanged.
        /// </summary>
        private static void OnCharacterPickupItem(CharacterBody body, PickupIndex pickupIndex, int count)
        {
            if (active && NetworkServer.active && count > 0 && body && body.teamComponent &&
                body.teamComponent.teamIndex == TeamIndex.Player && IsItemPickup(pickupIndex))
                stageWithCollectedLoot = Stage.instance;
        }

        /// <summary>
        /// Pays the stage reward at most once per stage, and only when a player collected an item
        /// there, the scene is a normal stage or intermission, and no item source remains.
        /// </summary>
        private static void OnStageComplete(Stage stage)
        {
            if (!active || !NetworkServer.active || !stage || stageWithCollectedLoot != stage || lastCompletedLootStage == stage || !stage.sceneDef) return;
            if (stage.sceneDef.sceneType != SceneType.Stage && stage.sceneDef.sceneType != SceneType.Intermission)
                return;
            // Marked before the loot check, so a stage that still had loot when it finished is not
            // judged again.
            lastCompletedLootStage = stage;
            // Uses the SceneInfo object's scene when present and the stage object's scene
            // otherwise.
            var scene = SceneInfo.instance ? SceneInfo.instance.gameObject.scene : stage.gameObject.scene;
            // Multiple players can collect the final item at once. Count the
            // stage as cleared only once the last visible item source is gone.
            if (!HasUncollectedStageLoot(scene))
                AwardTeamTemporaryCoins(StageLootCoinReward, "collecting all stage items");
        }

        /// <summary>
        /// Returns true while any item source remains in the scene; an invalid or unloaded scene
        /// also counts as uncleared, so no reward is paid for it.
        /// </summary>
        private static bool HasUncollectedStageLoot(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return true;

            // Item pickups lying in the scene that nobody has consumed yet.
            foreach (var pickup in UnityEngine.Object.FindObjectsOfType<GenericPickupController>())
                if (pickup.gameObject.scene == scene && !pickup.consumed && IsItemPickup(pickup.GetPickupIndex()))
                    return true;
            // Droplets still in flight that will become item pickups.
            foreach (var droplet in UnityEngine.Object.FindObjectsOfType<PickupDropletController>())
                if (droplet.gameObject.scene == scene && IsItemPickup(droplet.GetPickupIndex()))
                    return true;
            // Choice pickers still offering an item. Crafting pickers, pickers under a scrapper
            // and pickers sold through a purchase are skipped.
            foreach (var picker in UnityEngine.Object.FindObjectsOfType<PickupPickerController>())
            {
                if (picker.gameObject.scene != scene || picker.options == null || picker is CraftingController ||
                    picker.gameObject.GetComponentInParent<ScrapperController>() || picker.GetComponent<PurchaseInteraction>())
                    continue;
                var prompt = picker.GetComponent<NetworkUIPromptController>();
                // An unavailable picker still counts while its prompt has a participant choosing,
                // since its choice is not yet final.
                if (!picker.available && (!prompt || !prompt.currentParticipantMaster))
                    continue;
                foreach (var option in picker.options)
                    if (option.available && IsItemPickup(option.pickup.pickupIndex))
                        return true;
            }

            // Purchasable sources that are still available.
            foreach (var purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                if (purchase.gameObject.scene != scene || !purchase.available) continue;
                if (purchase.TryGetComponent<ChestBehavior>(out var chest) && !chest.NetworkisChestOpened)
                {
                    var visiblePickup = chest.currentPickup.pickupIndex;
                    // An unopened chest counts when its shown pickup is an item or is not yet
                    // known (PickupIndex.none).
                    if (visiblePickup == PickupIndex.none || IsItemPickup(visiblePickup)) return true;
                }
                // Option and roulette chests count as loot while they can still be bought.
                if (purchase.GetComponent<OptionChestBehavior>() || purchase.GetComponent<RouletteChestController>()) return true;
                // Chance shrines count until their successful purchases reach the maximum.
                if (purchase.TryGetComponent<ShrineChanceBehavior>(out var shrine) &&
                    shrine.successfulPurchaseCount < shrine.maxPurchaseCount) return true;
                // Unsold shop terminals count only with a stage shop cost type and an item on
                // offer.
                if (purchase.TryGetComponent<ShopTerminalBehavior>(out var terminal) &&
                    !terminal.NetworkhasBeenPurchased && IsStageShopCost(purchase.costType) &&
                    IsItemPickup(terminal.CurrentPickup().pickupIndex)) return true;
            }
            return false;
        }

        /// <summary>
        /// Cost types treated as ordinary stage shops; terminals with any other cost type never
        /// hold a stage open.
        /// </summary>
        private static bool IsStageShopCost(CostTypeIndex cost)
        {
            return cost == CostTypeIndex.Money || cost == CostTypeIndex.None ||
                   cost == CostTypeIndex.PercentHealth || cost == CostTypeIndex.LunarCoin ||
                   cost == CostTypeIndex.TreasureCacheItem || cost == CostTypeIndex.TreasureCacheVoidItem;
        }

        /// <summary>
        /// False for pickups that are not items and for indexes with no pickup definition.
        /// </summary>
        private static bool IsItemPickup(PickupIndex pickupIndex)
        {
            var def = PickupCatalog.GetPickupDef(pickupIndex);
            return def != null && def.itemIndex != ItemIndex.None;
        }

        /// <summary>
        /// Harmony postfix on the award method: after an award that ran normally has changed the
        /// networked value, this writes the temporary balance back.
        /// </summary>
        private static void AfterAward(NetworkUser __instance)
        {
            if (!active || !NetworkServer.active || __instance == null) return;
            RestoreTemporaryBalance(__instance);
        }

        /// <summary>
        /// Caps at uint.MaxValue instead of wrapping: 4294967290 + 10 gives 4294967295, not 4.
        /// </summary>
        private static uint SaturatingAdd(uint value, uint amount)
        {
            return amount > uint.MaxValue - value ? uint.MaxValue : value + amount;
        }

        /// <summary>
        /// Trusts the other feature's in-progress flag first. Otherwise it walks the current call
        /// stack, without file information, for frames whose declaring type and method names match
        /// a coin pickup grant; some names are compared exactly and others as case-insensitive
        /// substrings.
        /// </summary>
        private static bool IsWorldCoinAward()
        {
            if (Others.SharedLunarCoins.WorldCoinPickupInProgress) return true;
            var frames = new StackTrace(false).GetFrames();
            if (frames == null) return false;
            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                var type = method != null ? method.DeclaringType : null;
                if (type == null) continue;
                if ((type.Name == "LunarCoinDef" && method.Name == "GrantPickup") ||
                    type.Name.IndexOf("LunarCoinPickup", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (type.Name == "GenericPickupController" && method.Name.IndexOf("Grant", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (type.Name == "SharedLunarCoins" && method.Name == "AfterCoinAward"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A positive setting is used as given; otherwise the drop multiplier is rounded up, so 2.5
        /// gives 3. A zero or negative multiplier gives 1, which keeps the division in
        /// RecordPickupForPermanentRewards from dividing by zero.
        /// </summary>
        private static int GetPermanentThreshold()
        {
            var configured = Config.ConfigManager.Get(permanentCoinInterval);
            return configured > 0 ? configured :
                Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0f, Config.ConfigManager.Get(dropMultiplier))));
        }

        /// <summary>
        /// Adds the amount to the user's progress and converts whole thresholds into queued
        /// permanent coins. With threshold 5, progress 3 and amount 4, the total of 7 earns 1 coin
        /// and leaves progress 2. The first coin queued in a batch schedules one flush for the next
        /// update.
        /// </summary>
        private static void RecordPickupForPermanentRewards(NetworkUser user, uint amount)
        {
            if (!Config.ConfigManager.Get(earnPermanentCoins) || amount == 0 || awardMethod == null) return;
            pickupProgress.TryGetValue(user, out uint progress);
            ulong total = (ulong)progress + amount;
            uint threshold = (uint)GetPermanentThreshold();
            uint earnedCoins = (uint)Math.Min(uint.MaxValue, total / threshold);
            pickupProgress[user] = (uint)(total % threshold);
            if (earnedCoins == 0) return;
            pendingPermanentAwards.TryGetValue(user, out uint pending);
            pendingPermanentAwards[user] = SaturatingAdd(pending, earnedCoins);
            if (!flushScheduled)
            {
                flushScheduled = true;
                RoR2Application.onNextUpdate += FlushPermanentAwards;
            }
        }

        /// <summary>
        /// Grants the queued permanent coins through the real award method. If the run is no longer
        /// active on the server, the queue is dropped.
        /// </summary>
        private static void FlushPermanentAwards()
        {
            flushScheduled = false;
            if (!active || !NetworkServer.active)
            {
                pendingPermanentAwards.Clear();
                return;
            }
            // Works on a copy and empties the live queue first, so coins queued during the loop
            // start a new batch.
            var queued = new Dictionary<NetworkUser, uint>(pendingPermanentAwards);
            pendingPermanentAwards.Clear();
            foreach (var item in queued)
            {
                var user = item.Key;
                uint amount = item.Value;
                if (user == null || amount == 0) continue;
                // Tells InterceptAward to let this award reach the real wallet.
                grantingPermanent = true;
                try
                {
                    // The int overload gets a checked cast; an amount above int.MaxValue throws
                    // OverflowException, which the catch below logs.
                    object value = awardMethod.GetParameters()[0].ParameterType == typeof(int) ? checked((int)amount) : amount;
                    awardMethod.Invoke(user, new[] { value });
                    // Also raises the saved balance so EndRun's write-back keeps the permanent
                    // coin; this happens only if the user has a saved entry.
                    if (savedBalances.TryGetValue(user, out uint saved)) savedBalances[user] = SaturatingAdd(saved, amount);
                }
                catch (Exception exception) { Log.Warning($"Fleeting Moon: permanent pickup reward could not be awarded: {exception}"); }
                finally
                {
                    grantingPermanent = false;
                    // AwardLunarCoins synchronizes the permanent balance directly;
                    // restore Fleeting Moon's temporary total immediately so the HUD
                    // cannot briefly flash the permanent amount.
                    RestoreTemporaryBalance(user);
                }
            }
        }

        /// <summary>
        /// Costs of zero or less are always affordable; a missing activator or network user never
        /// is. The shared wallet compares the server's shared balance. Otherwise the user's
        /// temporary balance is used, falling back to the networked value when this side has no
        /// entry, as on clients.
        /// </summary>
        private static bool CanAffordTemporaryLunars(Interactor activator, int cost)
        {
            if (cost <= 0) return true;
            if (activator == null) return false;
            var user = Util.LookUpBodyNetworkUser(activator.gameObject);
            if (user == null) return false;
            if (SharedWalletActive) return sharedBalance >= cost;
            if (!temporaryBalances.TryGetValue(user, out uint available)) available = ReadNetCoins(user);
            return available >= (uint)cost;
        }

        /// <summary>
        /// Harmony prefix on CostTypeDef.IsAffordable: __0 is the cost and __1 the interactor. Only
        /// the Lunar Coin definition is answered here, and the original is skipped for it.
        /// </summary>
        private static bool CheckCoinCost(CostTypeDef __instance, int __0, Interactor __1, ref bool __result)
        {
            if (!UseTemporaryWallet || __instance != CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin)) return true;
            __result = CanAffordTemporaryLunars(__1, __0);
            return false;
        }

        /// <summary>
        /// Same override for PurchaseInteraction's own affordability check, used for Lunar Coin
        /// purchases only.
        /// </summary>
        private static bool CheckLunarAffordability(PurchaseInteraction __instance, Interactor activator, ref bool __result)
        {
            if (!UseTemporaryWallet || __instance == null || __instance.costType != CostTypeIndex.LunarCoin) return true;
            __result = CanAffordTemporaryLunars(activator, __instance.cost);
            return false;
        }

        /// <summary>
        /// Returning false cancels the interaction, so nothing is bought or deducted when the
        /// temporary wallet is short.
        /// </summary>
        private static bool BlockUnaffordableLunarPurchase(PurchaseInteraction __instance, Interactor activator)
        {
            if (!UseTemporaryWallet || __instance == null || __instance.costType != CostTypeIndex.LunarCoin) return true;
            if (CanAffordTemporaryLunars(activator, __instance.cost)) return true;
            if (NetworkServer.active) Log.Info($"Fleeting Moon: blocked unaffordable Lunar Coin purchase (cost={__instance.cost}).");
            return false;
        }

        /// <summary>
        /// Harmony prefix on the deduction method; while active on the server it always skips the
        /// original, so the account wallet is never charged. A shared deduction is applied
        /// unconditionally and may push the balance below zero; Math.Max keeps the long subtraction
        /// from underflowing. Individual deductions larger than the balance are refused and leave
        /// it unchanged.
        /// </summary>
        private static bool InterceptDeduction(NetworkUser __instance, object __0)
        {
            if (!active || !NetworkServer.active || __instance == null) return true;
            InitializeWallet(__instance);
            uint amount = Convert.ToUInt32(__0);
            if (sharedWallet)
            {
                sharedBalance = Math.Max(long.MinValue + amount, sharedBalance) - amount;
                PublishSharedBalance();
                return false;
            }
            uint available = temporaryBalances[__instance];
            if (amount > available)
            {
                Log.Warning($"Fleeting Moon: rejected Lunar Coin deduction of {amount} because only {available} temporary coins remain.");
                return false;
            }
            uint remaining = amount >= available ? 0 : available - amount;
            temporaryBalances[__instance] = remaining;
            WriteNetCoins(__instance, remaining);
            Log.Info($"Fleeting Moon: temporary deduction {amount}; network readback={ReadNetCoins(__instance)}");
            return false;
        }

        /// <summary>
        /// Harmony prefix: returning false skips the vanilla sync. It checks the artifact directly,
        /// so it applies on clients too.
        /// </summary>
        private static bool PreventRealWalletSync()
        {
            // Leaving/rejoining can force vanilla to resend the account wallet.
            // Suppress that sync only while Fleeting Moon owns this run.
            return !IsArtifactActive();
        }

        /// <summary>
        /// Sets the controller's coin chance field to the configured base chance times the
        /// multiplier, replacing the current value instead of compounding it. With a base of 0.5
        /// and a multiplier of 5, the field becomes 2.5. Each controller is changed once per run,
        /// and calls made before activation do nothing.
        /// </summary>
        private static void AdjustCoinDropChance(PlayerCharacterMasterController __instance)
        {
            if (!active || __instance == null) return;
            int id = __instance.GetInstanceID();
            if (boostedControllers.Contains(id)) return;
            var field = ReflectionTools.Field(typeof(PlayerCharacterMasterController), "lunarCoinChanceMultiplier");
            if (field == null)
            {
                if (!warned) { warned = true; Log.Warning("Fleeting Moon: lunarCoinChanceMultiplier field missing."); }
                return;
            }
            float multiplier = Mathf.Max(0f, Config.ConfigManager.Get(dropMultiplier));
            float original = Convert.ToSingle(field.GetValue(__instance));
            // The other feature derives the configured base chance from the controller's original
            // value before the multiplier is applied.
            float baseChance = Other.LunarCoins.ConfiguredStartingChance(original);
            field.SetValue(__instance, baseChance * multiplier);
            Log.Info($"Fleeting Moon: drop multiplier adjusted on controller {id} from {original} to {Convert.ToSingle(field.GetValue(__instance))}");
            boostedControllers.Add(id);
        }

        /// <summary>
        /// Each HUD update sets the counter's target to the shared balance on the server, the
        /// received shared balance on clients, or else the first local user's temporary balance or
        /// networked value. The result is clamped into int range.
        /// </summary>
        private static void UpdateTemporaryCoinCounter(HUD __instance)
        {
            if (__instance == null || !IsArtifactActive() || __instance.lunarCoinText == null) return;
            NetworkUser user = null;
            foreach (var networkUser in NetworkUser.readOnlyInstancesList)
            {
                if (networkUser != null && networkUser.localUser != null) { user = networkUser; break; }
            }
            if (user == null) return;
            long balance;
            if (SharedWalletActive) balance = sharedBalance;
            else if (!NetworkServer.active && hasClientBalance) balance = clientBalance;
            else balance = temporaryBalances.TryGetValue(user, out uint local) ? local : ReadNetCoins(user);
            __instance.lunarCoinText.targetValue = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, balance));
        }

        /// <summary>
        /// On the server, every saved real balance is written back into the networked property
        /// before the dictionaries are cleared; the rest mirrors the reset in BeginRun.
        /// </summary>
        private static void EndRun(Run run)
        {
            if (NetworkServer.active)
                foreach (var item in savedBalances)
                    if (item.Key != null) WriteNetCoins(item.Key, item.Value);
            active = false;
            stageWithCollectedLoot = null;
            lastCompletedLootStage = null;
            sharedWallet = false;
            sharedBalance = 0;
            hasClientBalance = false;
            pendingRun = null;
            boostedControllers.Clear();
            savedBalances.Clear();
            temporaryBalances.Clear();
            pickupProgress.Clear();
            pendingPermanentAwards.Clear();
            flushScheduled = false;
        }

        /// <summary>
        /// Writes the balance for initialized users only. Shared mode writes the shared balance
        /// floored at zero, so -3 shows as 0; otherwise the user's own balance is written.
        /// </summary>
        private static void RestoreTemporaryBalance(NetworkUser user)
        {
            if (!temporaryBalances.TryGetValue(user, out uint value)) return;
            WriteNetCoins(user, sharedWallet ? (uint)Math.Max(0, sharedBalance) : value);
        }

        /// <summary>
        /// Initializes any user who is still missing a wallet, writes the shared balance into each
        /// user's networked property, then broadcasts it so client HUDs can show it.
        /// </summary>
        private static void PublishSharedBalance()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                InitializeWallet(user);
                RestoreTemporaryBalance(user);
            }
            NetworkServer.SendToAll(SharedBalanceMessageId, new SharedBalanceMessage { Balance = sharedBalance });
        }

        /// <summary>
        /// Initializes a joining user's wallet and, in shared mode, sends the current balance only
        /// to that user's connection.
        /// </summary>
        private static void SyncNewPlayer(NetworkUser user)
        {
            if (!active || !NetworkServer.active || !user) return;
            InitializeWallet(user);
            if (sharedWallet && user.connectionToClient is { } connection)
                connection.Send(SharedBalanceMessageId, new SharedBalanceMessage { Balance = sharedBalance });
        }

        /// <summary>
        /// Registers the handler only when the client object changes, and clears hasClientBalance
        /// so a value from an earlier connection is not shown. The handler ignores messages on the
        /// host, where sharedBalance is authoritative.
        /// </summary>
        private static void RegisterBalanceClient()
        {
            var manager = NetworkManager.singleton;
            var client = manager ? manager.client : null;
            if (client == registeredClient) return;
            registeredClient = client;
            hasClientBalance = false;
            client?.RegisterHandler(SharedBalanceMessageId, message =>
            {
                if (NetworkServer.active) return;
                clientBalance = message.ReadMessage<SharedBalanceMessage>().Balance;
                hasClientBalance = true;
            });
        }

        /// <summary>
        /// Any reflection or conversion failure reads as 0.
        /// </summary>
        private static uint ReadNetCoins(NetworkUser user)
        {
            try { return Convert.ToUInt32(networkCoinsProperty.GetValue(user, null)); }
            catch { return 0; }
        }

        /// <summary>
        /// A failed write is logged only once, through the flag shared with the drop-chance
        /// warning.
        /// </summary>
        private static void WriteNetCoins(NetworkUser user, uint amount)
        {
            try { networkCoinsProperty.SetValue(user, amount, null); }
            catch (Exception exception)
            {
                if (!warned) { warned = true; Log.Warning($"Fleeting Moon: unable to set temporary coin balance: {exception}"); }
            }
        }

        /// <summary>
        /// Draws a 32x32 ring: pixels whose distance from the centre (15.5, 15.5) lies between 8
        /// and 12 take the colour, and all others are transparent. Pixel (15, 4), for example, is
        /// about 11.5 away and falls inside the ring.
        /// </summary>
        private static Sprite CreateIcon(Color color)
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float xx = x - 15.5f;
                    float yy = y - 15.5f;
                    float distance = Mathf.Sqrt(xx * xx + yy * yy);
                    bool ring = distance < 12f && distance > 8f;
                    texture.SetPixel(x, y, ring ? color : Color.clear);
                }
            }
            // Apply uploads the pixel changes before the sprite is created with a centred pivot.
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        }
    }
}
