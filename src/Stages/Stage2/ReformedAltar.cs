/*
 * Adds a one-claim-per-visit food reward to the Wok in the lemuriantemple scene for players whose
 * Wok data marks the chef as unlocked. Harmony prefixes on WokController take over
 * interactability, context text and interaction for those players. On the server, an interaction
 * spawns an OptionPickup that offers a random subset of tier-1 foods. Claims live in the shared
 * Claimed set, keyed per account or connection and reset whenever the epoch changes. The server
 * broadcasts the set after each claim, and clients request a snapshot from Tick until one arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RaldaLio;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Stages.Stage2 {
    internal static class ReformedAltar {
        /// <summary>
        /// Claim keys from ClaimKey for the current epoch. On clients, each accepted snapshot
        /// replaces the whole set.
        /// </summary>
        static readonly HashSet<string> Claimed = new HashSet<string>();
        /// <summary>
        /// Item names looked up in ItemCatalog. Names that are missing or fail the filters in Foods
        /// are skipped, so the pool can hold fewer than six.
        /// </summary>
        static readonly string[] FoodNames = { "FlatHealth", "Mushroom", "HealWhileSafe", "SprintBonus", "AttackSpeedAndMoveSpeed", "HealingPotion" };
        /// <summary>
        /// SnapshotMessage carries claim lists from server to client, and RequestMessage is a
        /// client asking for one. The ids must match on every peer.
        /// </summary>
        const short SnapshotMessage = 183;
        const short RequestMessage = 184;
        static ConfigEntry<bool> enabled;
        static ConfigEntry<float> offsetX;
        static ConfigEntry<float> offsetY;
        static ConfigEntry<float> offsetZ;
        static ConfigEntry<int> choices;
        /// <summary>
        /// Identity of the current visit as built by EnsureEpoch. A change clears all claim state.
        /// </summary>
        static string epoch = "";
        /// <summary>
        /// Client whose snapshot handler was last registered. Tick compares it by reference to
        /// detect a new client object.
        /// </summary>
        static NetworkClient client;
        static bool serverRegistered;
        /// <summary>
        /// Set once a snapshot for this epoch is accepted, which stops the periodic requests in
        /// Tick.
        /// </summary>
        static bool received;
        static float nextRequest;

        internal static void Init() {
            enabled = Config.ConfigManager.BindBool("Stages - Stage 2 - Reformed Altar - Wok Food Potential",
                "Enabled", true, "Let players who completed Order Up! claim one food potential from the Wok per visit.");
            // Keep already-saved installs from preserving the old orphaned chance entry.
            var orphans = ReflectionTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(
                Config.ConfigManager.SettingsFile("Stages - Stage 2 - Reformed Altar - Wok Food Potential"), null) as IDictionary<ConfigDefinition, string>;
            // Saves the settings file only when the stale entry was actually removed, so files
            // without it are not rewritten.
            if (orphans != null && orphans.Remove(new ConfigDefinition("Stages - Stage 2 - Reformed Altar - Wok Food Potential", "Spawn Chance (%)")))
                Config.ConfigManager.SettingsFile("Stages - Stage 2 - Reformed Altar - Wok Food Potential").Save();
            // The range 1 to 6 matches the six FoodNames, and SpawnPotential also caps the value
            // at the pool size.
            choices = Config.ConfigManager.Bind("Stages - Stage 2 - Reformed Altar - Wok Food Potential", "Food Choices", 3, new ConfigDescription(
                "Number of different food items offered.", new AcceptableValueRange<int>(1, 6)));
            offsetX = Config.ConfigManager.Bind("Stages - Stage 2 - Reformed Altar - Wok Food Potential", "Drop Offset X", 0f, "Horizontal X offset from the Wok.");
            offsetY = Config.ConfigManager.Bind("Stages - Stage 2 - Reformed Altar - Wok Food Potential", "Drop Offset Y", 2f, "Height above the Wok.");
            offsetZ = Config.ConfigManager.Bind("Stages - Stage 2 - Reformed Altar - Wok Food Potential", "Drop Offset Z", 0f, "Horizontal Z offset from the Wok.");
            var harmony = new Harmony("quameTia.sybeVia.Stages.ReformedAltar");
            harmony.Patch(ReflectionTools.Method(typeof(WokController), "GetInteractability"),
                prefix: new HarmonyMethod(typeof(ReformedAltar), "BeforeInteractability"));
            harmony.Patch(ReflectionTools.Method(typeof(WokController), "OnInteractionBegin"),
                prefix: new HarmonyMethod(typeof(ReformedAltar), "BeforeInteraction"));
            harmony.Patch(ReflectionTools.Method(typeof(WokController), "GetContextString"),
                prefix: new HarmonyMethod(typeof(ReformedAltar), "BeforeContext"));
            // Postfixes on both visibility methods can re-show the Wok after the game's own logic
            // hides it.
            foreach (var method in new[] { "EvaluateChefVisibility", "RpcHideChef" })
                harmony.Patch(ReflectionTools.Method(typeof(WokController), method), postfix: new HarmonyMethod(typeof(ReformedAltar), "KeepWokVisible"));
            RoR2Application.onFixedUpdate += Tick;
            // Resets claim state at run end, because EnsureEpoch resets only when the epoch value
            // differs.
            Run.onRunDestroyGlobal += _ => { epoch = ""; Claimed.Clear(); received = false; };
        }

        static void EnsureEpoch() {
            // Example: seed 123, two stages cleared and scene lemuriantemple give
            // "123:2:lemuriantemple"; any change counts as a new visit.
            string value = Run.instance && SceneCatalog.mostRecentSceneDef ? Run.instance.seed + ":" + Run.instance.stageClearCount + ":" + SceneCatalog.mostRecentSceneDef.baseSceneName : "";
            if (value == epoch) return;
            // Setting nextRequest to 0 lets a client ask for the new epoch's snapshot on the next
            // Tick.
            epoch = value; Claimed.Clear(); received = false; nextRequest = 0;
        }
        /// <summary>
        /// Gate for every patch: a Wok in lemuriantemple during a run, with the feature enabled and
        /// both expansions active. Otherwise the game's own Wok logic runs.
        /// </summary>
        static bool Ready(WokController wok) => wok && wok.gameObject.scene.name == "lemuriantemple" && Run.instance
            && Config.ConfigManager.Get(enabled) && SpawnRequirements.ExpansionEnabled("DLC2") && SpawnRequirements.ExpansionEnabled("DLC1");
        static object UserId(NetworkUser user) => user ? ReflectionTools.Property(user.GetType(), "netId")?.GetValue(user, null) : null;
        /// <summary>
        /// Prefers an account identity, so one account maps to the same key across connections. An
        /// account counts when its numeric value is non-zero or its string is non-empty, and the
        /// string is Base64-encoded so it cannot hold the newline that separates snapshot lines.
        /// Otherwise the key falls back to the connection netId.
        /// </summary>
        static string ClaimKey(NetworkUser user) {
            var id = user ? ReflectionTools.Property(user.GetType(), "id")?.GetValue(user, null) : null;
            if (id != null) {
                var value = ReflectionTools.Field(id.GetType(), "value")?.GetValue(id);
                var text = ReflectionTools.Field(id.GetType(), "strValue")?.GetValue(id) as string;
                var sub = ReflectionTools.Field(id.GetType(), "subId")?.GetValue(id);
                if (value is ulong steam && steam != 0 || !string.IsNullOrEmpty(text))
                    return "account:" + value + ":" + sub + ":" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
            }
            return "connection:" + UserId(user);
        }
        /// <summary>
        /// Looks up the user's netId in the Wok's static dictionary and returns its unlockedChef
        /// flag. Any missing piece counts as locked, which hands control back to the original Wok
        /// methods.
        /// </summary>
        static bool Unlocked(NetworkUser user) {
            var id = UserId(user);
            var dict = ReflectionTools.Field(typeof(WokController), "wokDataDictionary")?.GetValue(null) as IDictionary;
            if (id == null || dict == null || !dict.Contains(id)) return false;
            var data = dict[id];
            return data != null && ReflectionTools.Field(data.GetType(), "unlockedChef")?.GetValue(data) is bool unlocked && unlocked;
        }
        /// <summary>
        /// Non-player interactors give null, which Unlocked treats as locked.
        /// </summary>
        static NetworkUser User(Interactor activator) {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body && body.master && body.master.playerCharacterMasterController ? body.master.playerCharacterMasterController.networkUser : null;
        }
        /// <summary>
        /// Builds a fresh list on each call, because SpawnPotential removes entries from it while
        /// picking.
        /// </summary>
        static List<ItemIndex> Foods() {
            var pool = new List<ItemIndex>();
            foreach (var name in FoodNames) {
                var item = ItemCatalog.FindItemIndex(name);
                if (item == ItemIndex.None) continue;
                var def = ItemCatalog.GetItemDef(item);
                if (def && def.tier == ItemTier.Tier1 && SpawnRequirements.ItemAllowed(def) && Run.instance.IsItemAvailable(item)) pool.Add(item);
            }
            return pool;
        }
        /// <summary>
        /// Returning false skips the original and uses __result. An unlocked player sees Available
        /// until their key is claimed or no food is left, and Disabled after that.
        /// </summary>
        static bool BeforeInteractability(WokController __instance, Interactor __0, ref Interactability __result) {
            if (!Ready(__instance)) return true;
            EnsureEpoch();
            var user = User(__0);
            if (!Unlocked(user)) return true;
            __result = !Claimed.Contains(ClaimKey(user)) && Foods().Count > 0 ? Interactability.Available : Interactability.Disabled;
            return false;
        }
        static bool BeforeContext(WokController __instance, Interactor __0, ref string __result) {
            if (!Ready(__instance) || !Unlocked(User(__0))) return true;
            __result = "Savour the offering";
            return false;
        }
        /// <summary>
        /// Runs on every peer, but only the server spawns. Clients still return false, so the
        /// original interaction never runs for unlocked players.
        /// </summary>
        static bool BeforeInteraction(WokController __instance, Interactor __0) {
            if (!Ready(__instance)) return true;
            var user = User(__0);
            if (!Unlocked(user)) return true;
            if (!NetworkServer.active) return false;
            EnsureEpoch();
            var key = ClaimKey(user);
            // A repeat interaction under the same key in this epoch does nothing.
            if (Claimed.Contains(key)) return false;
            try {
                var pool = Foods();
                if (pool.Count == 0) return false;
                // Seeding from stageRng ties the offer to the run seed, and drawing nextUlong also
                // advances stageRng.
                var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
                SpawnPotential(__instance, pool, rng);
                // The claim is recorded only after a successful spawn, so a logged failure leaves
                // the player free to retry. Re-evaluating visibility lets the Wok hide once nobody
                // can claim.
                Claimed.Add(key); Broadcast(); ReflectionTools.Method(typeof(WokController), "EvaluateChefVisibility")?.Invoke(__instance, null);
            } catch (Exception exception) { Log.Warning("Wok food potential could not be spawned: " + exception); }
            return false;
        }
        /// <summary>
        /// Throws on failure, so BeforeInteraction does not record the claim.
        /// </summary>
        static void SpawnPotential(WokController wok, List<ItemIndex> foods, Xoroshiro128Plus rng) {
            var prefab = StageInteractableAssets.Prefab("OptionPickup");
            if (!StageFeatureSpawnHelper.PrefabAllowed(prefab)) throw new InvalidOperationException("Void Potential prefab is not enabled for this run.");
            // Example: 3 choices with 5 foods give 3 options, and 3 choices with 2 foods give 2.
            int count = Mathf.Min(Config.ConfigManager.Get(choices), foods.Count);
            var options = new PickupPickerController.Option[count];
            for (int i = 0; i < count; i++) {
                // Picks without repeats because each chosen entry is removed. With 5 foods, the
                // draws come from 0..4, then 0..3, then 0..2.
                int pick = rng.RangeInt(0, foods.Count);
                options[i] = new PickupPickerController.Option { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(foods[pick])), available = true };
                foods.RemoveAt(pick);
            }
            var position = wok.transform.position + new Vector3(Config.ConfigManager.Get(offsetX), Config.ConfigManager.Get(offsetY), Config.ConfigManager.Get(offsetZ));
            var instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            // If setup fails after Instantiate, the instance is destroyed and the exception
            // rethrown, so no half-built pickup stays in the scene.
            try {
                var picker = instance.GetComponent<PickupPickerController>();
                if (!picker) throw new InvalidOperationException("Void Potential has no pickup picker.");
                // Limits the picker to one selection. The call is skipped if the method is not
                // found.
                picker.SetOptionsServer(options); ReflectionTools.Method(typeof(PickupPickerController), "SetMaxOptionCount", new[] { typeof(int) })?.Invoke(picker, new object[] { 1 });
                var networker = instance.GetComponent<PickupIndexNetworker>();
                if (networker) networker.NetworkpickupState = new UniquePickup(PickupCatalog.FindPickupIndex(ItemTier.Tier1));
                NetworkServer.Spawn(instance); Util.PlaySound("Play_obj_chefWok_cook_complete", wok.gameObject);
            } catch { UnityEngine.Object.Destroy(instance); throw; }
        }
        /// <summary>
        /// Re-activates the Wok animator's object while at least one unlocked player has not yet
        /// claimed. One such player is enough, so the loop stops there.
        /// </summary>
        static void KeepWokVisible(WokController __instance) {
            if (!Ready(__instance)) return;
            EnsureEpoch();
            foreach (var controller in PlayerCharacterMasterController.instances) {
                var user = controller ? controller.networkUser : null;
                if (!user || !Unlocked(user) || Claimed.Contains(ClaimKey(user))) continue;
                if (ReflectionTools.Field(typeof(WokController), "WokAnimator")?.GetValue(__instance) is Animator wok && wok) wok.gameObject.SetActive(true);
                return;
            }
        }
        sealed class ClaimMessage : MessageBase { public string payload; public override void Serialize(NetworkWriter writer) { writer.Write(payload ?? ""); } public override void Deserialize(NetworkReader reader) { payload = reader.ReadString(); } }
        static ClaimMessage Snapshot() => new ClaimMessage { payload = epoch + "\n" + string.Join("\n", Claimed) };
        static void Broadcast() { if (!NetworkServer.active) return; var message = Snapshot(); message.payload += "\n@serving"; NetworkServer.SendToAll(SnapshotMessage, message); }
        static void OnRequest(NetworkMessage message) { EnsureEpoch(); if (NetworkServer.active && message.conn != null) message.conn.Send(SnapshotMessage, Snapshot()); }
        static void OnSnapshot(NetworkMessage message) {
            EnsureEpoch(); var lines = (message.ReadMessage<ClaimMessage>().payload ?? "").Split('\n');
            // Snapshots from another epoch are ignored, such as a reply that arrives after the
            // stage changed.
            if (lines.Length == 0 || lines[0] != epoch) return;
            bool serving = false, newClaim = false; var latest = new HashSet<string>();
            for (int i = 1; i < lines.Length; i++) if (lines[i] == "@serving") serving = true; else if (lines[i].Length > 0) { latest.Add(lines[i]); if (!Claimed.Contains(lines[i])) newClaim = true; }
            // Replaces the set rather than merging, so the server's list wins.
            Claimed.Clear(); Claimed.UnionWith(latest); received = true;
            // Plays the cooking sound once, on the first ready Wok, when @serving came with a new
            // key. The host skips it because SpawnPotential already played the sound there.
            if (serving && newClaim && !NetworkServer.active) foreach (var wok in UnityEngine.Object.FindObjectsOfType<WokController>()) if (Ready(wok)) { Util.PlaySound("Play_obj_chefWok_cook_complete", wok.gameObject); break; }
        }
        /// <summary>
        /// Registers the server request handler once per server session. On a pure client, it
        /// registers the snapshot handler for each new client object.
        /// </summary>
        static void Tick() {
            EnsureEpoch();
            if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler(RequestMessage, OnRequest); serverRegistered = true; }
            if (!NetworkServer.active) serverRegistered = false;
            // Hosts and offline play clear client, so a later connection is treated as new.
            if (!NetworkClient.active || NetworkServer.active) { client = null; return; }
            var current = NetworkManager.singleton ? NetworkManager.singleton.client : null;
            if (current != client) { client = current; received = false; client?.RegisterHandler(SnapshotMessage, OnSnapshot); }
            // Retries every two seconds of unscaled time until a snapshot for this epoch is
            // accepted.
            if (client != null && client.isConnected && !received && Time.unscaledTime >= nextRequest) {
                client.Send(RequestMessage, new ClaimMessage { payload = "" });
                nextRequest = Time.unscaledTime + 2;
            }
        }
    }
}
