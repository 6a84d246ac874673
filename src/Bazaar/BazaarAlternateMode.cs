/*
 * Runs the Bazaar unlock layout. While it is active, each locked interactable spawned in the
 * Bazaar is paired with a networked ice-crystal purchase that players pay lunar coins to shatter,
 * and the interactable refuses use until then. The server keeps Gate records in targets and
 * crystals and decides who may buy or use each slot from in-memory grant sets and saved
 * per-profile progress. It publishes InteractionState messages so clients can answer the same
 * questions from clientStates. Harmony patches on interactor search, interactability, context
 * strings and interaction begin all route through UnlockPurchase and CanInteract, and
 * TryPayForUnlock charges, records the grant, republishes and plays the shatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using RaldaLio;
using Config;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Tweaks.Bazaar {
    internal static class BazaarAlternateMode {
        /// <summary>
        /// Every Slot.ProgressKey still starts with LegacySection, so in-memory and saved unlocks
        /// are keyed under it while config entries live under Section; Init retires the unbound
        /// entries left in its config tree.
        /// </summary>
        private const string LegacySection = "Bazaar - 06 Alternate Mode";
        private const string Section = "Bazaar - 06 Unlock Mode";
        private const string ModeSettings = Section + " - 01 Mode Settings";
        private const string ContextToken = "MELREVEX_BAZAAR_UNLOCK_CONTEXT";
        private const string LockedContextToken = "MELREVEX_BAZAAR_LOCKED_CONTEXT";
        private const string CrystalNamePrefix = "MELREVEX_BAZAAR_CRYSTAL_NAME_";
        private const string LunarShopSlotNamePrefix = "Lunar Shop Slot ";
        /// <summary>
        /// Equals CrystalNamePrefix plus LunarShopSlotNamePrefix with spaces turned into
        /// underscores and uppercased, which is exactly the token BindSlot and LockSpawn build for
        /// a shop slot.
        /// </summary>
        private const string LunarShopCrystalTokenPrefix = "MELREVEX_BAZAAR_CRYSTAL_NAME_LUNAR_SHOP_SLOT_";
        private const string CauldronGroup = "02 Cauldrons";
        private const string LockedMagePrefabPath = "RoR2/Base/Mage/LockedMage.prefab";
        private const string CrystalChargeSound = "Play_mage_m2_charge";
        private const string CrystalBreakSound = "Play_item_proc_iceRingSpear";
        /// <summary>
        /// Scales both the aim ray length in FindCrystalTarget and the server distance check in
        /// TryPayForUnlock, so a maximum interaction distance of 3 allows unlocking from 2.4.
        /// </summary>
        private const float UnlockRangeMultiplier = .8f;
        /// <summary>
        /// Read by Active: FleetingMoonOnly also requires the artifact to be enabled in the current
        /// run.
        /// </summary>
        private enum Activation { FleetingMoonOnly, AlwaysOff, AlwaysOn }
        /// <summary>
        /// EveryVisit grants go to visitUnlocks and the rest to runUnlocks; EveryGameLaunch,
        /// EveryRunWin and PermanentlyUnlocked also consult host progress, and only the last two
        /// are loaded from and written to the progress file.
        /// </summary>
        private enum ResetWhen { EveryVisit, EveryRun, EveryGameLaunch, EveryRunWin, PermanentlyUnlocked }
        private enum Recipients { Everyone, Host, Buyer }
        /// <summary>
        /// One configurable interactable. Name is the display name, Spawns and Locked are its
        /// per-slot config switches, and Cost is the lunar coin price of its crystal.
        /// </summary>
        internal sealed class Slot {
            internal string Name;
            /// <summary>
            /// Grants are stored under this key rather than under Name, so renaming a slot does not
            /// change which unlocks apply to it.
            /// </summary>
            internal string ProgressKey;
            internal ConfigEntry<bool> Spawns, Locked;
            internal ConfigEntry<int> Cost;
        }
        /// <summary>
        /// Server-side link between a locked interactable and its crystal; one instance is shared
        /// by the targets and crystals maps.
        /// </summary>
        private sealed class Gate {
            internal Slot Slot;
            internal GameObject Target;
            internal global::RoR2.PurchaseInteraction Crystal;
            /// <summary>
            /// Replicated to clients inside the crystal's InteractionState, because clients cannot
            /// measure the target the way LockSpawn does.
            /// </summary>
            internal Vector3 CrystalSize;
        }
        /// <summary>
        /// Builds and animates the crystal cluster on every peer. The server sets Size in
        /// LockSpawn, while clients take it from their received state, and the cluster is only
        /// built once Size is known.
        /// </summary>
        private sealed class CrystalVisual : MonoBehaviour {
            private GameObject model;
            private BoxCollider hitbox;
            private global::RoR2.PurchaseInteraction purchase;
            private Coroutine breaking;
            private uint chargeSoundId;
            internal Vector3 Size;
            /// <summary>
            /// Shop slot crystal tokens start with this prefix. For example, "Lunar Shop Slot 3"
            /// becomes MELREVEX_BAZAAR_CRYSTAL_NAME_LUNAR_SHOP_SLOT_3, the same name LockSpawn
            /// builds.
            /// </summary>
            private bool IsShopCrystal => purchase.displayNameToken?.StartsWith(LunarShopCrystalTokenPrefix, StringComparison.Ordinal) == true;
            /// <summary>
            /// TryFindUnlockHit uses this to accept the trigger hitbox as an aim target only on
            /// Lunar Shop slot crystals.
            /// </summary>
            internal bool IsShopHitbox(Collider collider) => collider == hitbox && IsShopCrystal;
            /// <summary>
            /// Runs when the spawned crystal activates. At that point the template's trigger hitbox
            /// is the only BoxCollider, because shards are added later.
            /// </summary>
            private void Awake() {
                hitbox = GetComponentInChildren<BoxCollider>();
                purchase = GetComponent<global::RoR2.PurchaseInteraction>();
            }
            /// <summary>
            /// Lays out one main shard plus, for multi-shard slots, three leaning side shards
            /// around it. It also sizes the trigger hitbox to the cluster, 25% larger for shop
            /// crystals.
            /// </summary>
            private void CreateCluster() {
                model = new GameObject("Unlock crystal cluster");
                model.transform.SetParent(transform, false);
                hitbox.size = IsShopCrystal ? Size * 1.25f : Size;
                // Raises the box so that any extra height lies above the cluster. A shop crystal
                // with Size.y 2 gets a box height of 2.5 centred at 0.25 + 0.96 = 1.21.
                hitbox.center = Vector3.up * ((hitbox.size.y - Size.y) * .5f + Size.y * .48f);
                hitbox.enabled = true;
                // Seeding from the network id gives the server and every client that sees the same
                // crystal the same random sequence and therefore the same layout. This only holds
                // while the order of Range calls below stays unchanged.
                var random = new System.Random((int)GetComponent<NetworkIdentity>().netId.Value);
                float rotation = Range(random, 0f, 360f), radius = Mathf.Min(Size.x, Size.z);
                AddShard(Vector3.zero, Quaternion.Euler(Range(random, -9f, 9f), rotation, Range(random, -9f, 9f)), Size.y, radius * .9f);
                // Cauldrons, seers, Hallowed Pools and Shrine of the Woods tokens were registered
                // in singleCrystalTokens by BindSlot, so they keep only the main shard.
                if (singleCrystalTokens.Contains(purchase.displayNameToken)) return;
                for (int i = 0; i < 3; i++) {
                    // Side shards are spread about 120 degrees apart, each jittered by up to 22
                    // degrees.
                    float yaw = rotation + i * 120f + Range(random, -22f, 22f);
                    var orientation = Quaternion.Euler(0f, yaw, 0f);
                    // The offset is 0.26 to 0.38 of a unit vector, then stretched by the cluster
                    // footprint so it lands inside Size.x by Size.z.
                    Vector3 origin = orientation * Vector3.forward * Range(random, .26f, .38f);
                    origin = Vector3.Scale(origin, new Vector3(Size.x, 1f, Size.z));
                    // Drops each side shard's base onto the ground found within 1.5 above or
                    // below, measured relative to the crystal root. GroundPosition skips crystal
                    // colliders, so shards do not stack on one another.
                    origin.y = GroundPosition(transform.position + origin, 1.5f).y - transform.position.y;
                    Quaternion lean = orientation * Quaternion.AngleAxis(Range(random, 14f, 32f), Vector3.right) * Quaternion.AngleAxis(Range(random, 0f, 360f), Vector3.up);
                    // Height ranges shrink with the index: the first side shard is 0.63 to 0.82 of
                    // Size.y and the third is 0.47 to 0.66.
                    AddShard(origin, lean, Size.y * Range(random, .63f - i * .08f, .82f - i * .08f), radius * Range(random, .45f, .68f));
                }
            }
            /// <summary>
            /// Maps NextDouble, which lies in [0, 1), linearly onto [min, max).
            /// </summary>
            private static float Range(System.Random random, float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());
            /// <summary>
            /// Uses the loaded ice mesh with a convex MeshCollider when available, otherwise a
            /// tinted primitive cube. Either way the shard sits on the world layer and points back
            /// to the crystal through EntityLocator.
            /// </summary>
            private void AddShard(Vector3 origin, Quaternion orientation, float height, float width) {
                var shard = crystalMesh ? new GameObject("IceMesh") : GameObject.CreatePrimitive(PrimitiveType.Cube);
                var shardTransform = shard.transform; shardTransform.SetParent(model.transform, false);
                // Places the shard's base at origin along its own axis, then sinks it by 14% of
                // its width so it does not float above the ground.
                shardTransform.localPosition = origin + orientation * Vector3.up * (height * .5f) - Vector3.up * (width * .14f); shardTransform.localRotation = orientation;
                if (crystalMesh) {
                    // The mesh is rotated -90 degrees about X so that its Z axis points up. Mesh X
                    // and Y are therefore scaled to the width and mesh Z to the height.
                    var bounds = crystalMesh.bounds; var scale = new Vector3(width / bounds.size.x, width / bounds.size.y, height / bounds.size.z);
                    shardTransform.localRotation *= Quaternion.Euler(-90f, 0f, 0f); shardTransform.localScale = scale;
                    // Subtracting the scaled and rotated bounds centre moves the mesh so that its
                    // visual centre, not its pivot, sits at the computed position.
                    shardTransform.localPosition -= shardTransform.localRotation * Vector3.Scale(bounds.center, scale);
                    shard.AddComponent<MeshFilter>().sharedMesh = crystalMesh; shard.AddComponent<MeshRenderer>().sharedMaterials = crystalMaterials;
                    var meshCollider = shard.AddComponent<MeshCollider>(); meshCollider.convex = true; meshCollider.sharedMesh = crystalMesh;
                } else {
                    shardTransform.localScale = new Vector3(width, height, width);
                    // A property block tints this renderer without changing the cube's shared
                    // material.
                    var block = new MaterialPropertyBlock(); block.SetColor("_Color", new Color(.48f, .72f, 1f));
                    shard.GetComponent<Renderer>().SetPropertyBlock(block);
                }
                // The world layer makes the shards collide like terrain and block world-mask
                // raycasts. EntityLocator lets hits on a shard resolve to the crystal.
                shard.layer = LayerIndex.world.intVal; shard.AddComponent<EntityLocator>().entity = gameObject;
                var highlight = GetComponent<Highlight>();
                // Only the first shard becomes the highlight target, so the outline follows the
                // main shard.
                if (!highlight.targetRenderer) { highlight.targetRenderer = shard.GetComponent<Renderer>(); highlight.highlightColor = Highlight.HighlightColor.interactive; }
            }
            /// <summary>
            /// Runs on every peer each frame. It shows the crystal only to a first local user who
            /// can still buy it, and leaves the model alone while a break animation owns it.
            /// </summary>
            private void Update() {
                if (!EnsureCluster()) return;
                var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
                if (!user) return;
                bool visible = CrystalIsVisible(purchase, user);
                if (hitbox.enabled != visible) hitbox.enabled = visible;
                if (breaking == null && model.activeSelf != visible) model.SetActive(visible);
            }
            /// <summary>
            /// On clients Size comes from the replicated state. If Size.y is still zero because no
            /// state has arrived, the method returns false and later frames retry.
            /// </summary>
            private bool EnsureCluster() {
                if (!model) {
                    if (!NetworkServer.active && TryGetState(purchase, out var state)) Size = state.CrystalSize;
                    if (Size.y <= 0f) return false;
                    CreateCluster();
                }
                return true;
            }
            /// <summary>
            /// Ignores calls while a break is already playing. It forces the model visible, because
            /// the breaking user usually can no longer buy and would otherwise not see the shatter,
            /// and it turns the hitbox off.
            /// </summary>
            internal void PlayBreak() {
                if (breaking != null || !EnsureCluster()) return;
                model.SetActive(true); hitbox.enabled = false; breaking = StartCoroutine(BreakCluster());
            }
            /// <summary>
            /// Stops a charge sound that would otherwise keep playing if the crystal is destroyed
            /// mid-animation.
            /// </summary>
            private void OnDestroy() => StopChargeSound();
            private void StopChargeSound() {
                // Zero marks that no charge sound is being tracked.
                if (chargeSoundId == 0) return;
                AkSoundEngine.StopPlayingID(chargeSoundId); chargeSoundId = 0;
            }
            /// <summary>
            /// A 0.15 second pulse with the charge sound, then a 0.55 second burst in which the
            /// shards fly outward, arc, tip over and shrink. Afterwards every shard is restored so
            /// the cluster can be shown again to users who may still buy it.
            /// </summary>
            private System.Collections.IEnumerator BreakCluster() {
                var originals = new List<(Transform t, Vector3 p, Vector3 s, Quaternion r)>();
                // Shard colliders are off during the animation and are turned back on at the end.
                foreach (Transform shard in model.transform) { shard.GetComponent<Collider>().enabled = false; originals.Add((shard, shard.localPosition, shard.localScale, shard.localRotation)); }
                chargeSoundId = Util.PlaySound(CrystalChargeSound, gameObject);
                // A half sine pulse: at t = 0.075 the cluster reaches 1.08 times its size, and it
                // returns to 1 at the end.
                for (float t = 0f; t < .15f; t += Time.deltaTime) { model.transform.localScale = Vector3.one * (1f + .08f * Mathf.Sin(Mathf.PI * t / .15f)); yield return null; }
                model.transform.localScale = Vector3.one;
                StopChargeSound(); Util.PlaySound(CrystalBreakSound, gameObject);
                for (float t = 0f; t < .55f; t += Time.deltaTime) {
                    float progress = t / .55f;
                    for (int i = 0; i < originals.Count; i++) {
                        var (shard, position, scale, rotation) = originals[i];
                        // Each shard gets its own outward direction, evenly spaced by index; with
                        // 4 shards these are 0, 90, 180 and 270 degrees.
                        Vector3 outward = Quaternion.Euler(0f, 360f * i / originals.Count, 0f) * Vector3.forward;
                        // The vertical offset 0.4p - 0.45p² peaks near p = 0.44 at about 0.089 ×
                        // Size.y and ends at -0.05 × Size.y, so shards rise and then fall slightly
                        // below their start.
                        shard.localPosition = position + outward * (Size.x * .35f * progress) + Vector3.up * (Size.y * (.4f * progress - .45f * progress * progress));
                        shard.localRotation = Quaternion.AngleAxis(85f * progress, Vector3.Cross(Vector3.up, outward)) * rotation;
                        // Shrinks quadratically to zero scale at p = 1.
                        shard.localScale = scale * (1f - progress * progress);
                    }
                    yield return null;
                }
                var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
                // Visibility is recomputed from the current rules, because PlayBreak forced the
                // model on.
                model.SetActive(user && CrystalIsVisible(purchase, user));
                foreach (var (shard, position, scale, rotation) in originals) { shard.SetLocalPositionAndRotation(position, rotation); shard.localScale = scale; shard.GetComponent<Collider>().enabled = true; }
                breaking = null;
            }
        }
        /// <summary>
        /// Remembers, per terminal, whether unlocking should roll a fresh item (Lunar Shop slots)
        /// and whether the terminal was already hidden before locking.
        /// </summary>
        private sealed class LockedTerminal {
            internal bool Reroll;
            internal bool WasHidden;
        }
        /// <summary>
        /// Carries only the crystal's net id; the server sends it to individual clients that should
        /// see the shatter.
        /// </summary>
        private sealed class CrystalBreakMessage : MessageBase {
            internal NetworkInstanceId Id;
            public override void Serialize(NetworkWriter writer) => writer.Write(Id);
            public override void Deserialize(NetworkReader reader) => Id = reader.ReadNetworkId();
        }
        /// <summary>
        /// Has two wire shapes chosen by IsSceneObject: a scene object's enabled flag and pose, or
        /// a gate's crystal size, linked crystal id and allowed user list. Deserialize must read
        /// the fields in exactly the order Serialize writes them.
        /// </summary>
        private sealed class InteractionState : MessageBase {
            internal NetworkInstanceId Id;
            internal NetworkInstanceId CrystalId;
            internal bool IsSceneObject;
            internal bool Enabled;
            internal Pose Pose;
            internal Vector3 CrystalSize;
            internal List<NetworkInstanceId> Allowed;
            /// <summary>
            /// A null user is never allowed. Allowed is only filled for gate states, so this is not
            /// called on scene-object states.
            /// </summary>
            internal bool Allows(NetworkUser user) => user && Allowed.Contains(user.netId);
            public override void Serialize(NetworkWriter writer) {
                writer.Write(Id);
                writer.Write(IsSceneObject);
                if (IsSceneObject) { writer.Write(Enabled); writer.Write(Pose.position); writer.Write(Pose.rotation); }
                else { writer.Write(CrystalSize); writer.Write(CrystalId); writer.Write((ushort)Allowed.Count); foreach (var user in Allowed) writer.Write(user); }
            }
            public override void Deserialize(NetworkReader reader) {
                Id = reader.ReadNetworkId();
                IsSceneObject = reader.ReadBoolean();
                if (IsSceneObject) { Enabled = reader.ReadBoolean(); Pose = new Pose(reader.ReadVector3(), reader.ReadQuaternion()); }
                else { CrystalSize = reader.ReadVector3(); CrystalId = reader.ReadNetworkId(); int count = reader.ReadUInt16(); Allowed = new List<NetworkInstanceId>(count); for (int i = 0; i < count; i++) Allowed.Add(reader.ReadNetworkId()); }
            }
        }
        /// <summary>
        /// Server gate lookup by target object and by crystal purchase. ClearVisit clears both maps
        /// on a new stage.
        /// </summary>
        private static readonly Dictionary<GameObject, Gate> targets = new Dictionary<GameObject, Gate>();
        private static readonly Dictionary<global::RoR2.PurchaseInteraction, Gate> crystals = new Dictionary<global::RoR2.PurchaseInteraction, Gate>();
        /// <summary>
        /// Tokens of crystals that get a single shard, filled by BindSlot.
        /// </summary>
        private static readonly HashSet<string> singleCrystalTokens = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Default config group and unlock cost for each slot name. BindSlot looks names up here
        /// before renaming, so every name it receives must be a key of this map.
        /// </summary>
        private static readonly Dictionary<string, (string Group, int Cost)> slotDefaults = new Dictionary<string, (string Group, int Cost)>(StringComparer.Ordinal) {
            ["Lunar Shop Slot 1"] = ("01 Lunar Shop", 0), ["Lunar Shop Slot 2"] = ("01 Lunar Shop", 0), ["Lunar Shop Slot 3"] = ("01 Lunar Shop", 1),
            ["Lunar Shop Slot 4"] = ("01 Lunar Shop", 2), ["Lunar Shop Slot 5"] = ("01 Lunar Shop", 3), ["Common Cauldron"] = ("02 Cauldrons", 1), ["Common Cauldron 2"] = ("02 Cauldrons", 2),
            ["Uncommon Cauldron 1"] = ("02 Cauldrons", 2), ["Uncommon Cauldron 2"] = ("02 Cauldrons", 3), ["Legendary Cauldron 1"] = ("02 Cauldrons", 3), ["Legendary Cauldron 2"] = ("02 Cauldrons", 5),
            ["3D Printer"] = ("03 Printers and Scrapper", 2), ["3D Printer 2"] = ("03 Printers and Scrapper", 3), ["Scrapper"] = ("03 Printers and Scrapper", 3),
            ["Shrine of Order"] = ("04 Shrines", 3), ["Shrine of the Woods"] = ("04 Shrines", 2), ["Shrine of the Woods 2"] = ("04 Shrines", 3),
            ["Cleansing Pool"] = ("05 Pools", 5), ["Hallowed Pool 1"] = ("05 Pools", 2), ["Hallowed Pool 2"] = ("05 Pools", 4), ["Hallowed Pool 3"] = ("05 Pools", 6),
            ["Lockbox 1"] = ("06 Lockboxes", 1), ["Lockbox 2"] = ("06 Lockboxes", 1), ["Lockbox 3"] = ("06 Lockboxes", 2),
            ["Lunar Pod"] = ("07 Lunar Pods and Void Cradle", 1), ["Lunar Pod 2"] = ("07 Lunar Pods and Void Cradle", 2), ["Lunar Pod 3"] = ("07 Lunar Pods and Void Cradle", 3),
            ["Void Cradle"] = ("07 Lunar Pods and Void Cradle", 4), ["Lunar Seer 1"] = ("08 Lunar Seers", 2), ["Lunar Seer 2"] = ("08 Lunar Seers", 2),
            ["Lunar Seer 3"] = ("08 Lunar Seers", 2), ["Wandering Chef"] = ("09 Wandering Chef", 3), ["Exit Portal"] = ("10 Exit Portal", 0)
        };
        /// <summary>
        /// Server-side list of shop terminals whose contents are held hidden or empty until their
        /// gate unlocks.
        /// </summary>
        private static readonly Dictionary<ShopTerminalBehavior, LockedTerminal> lockedTerminals = new Dictionary<ShopTerminalBehavior, LockedTerminal>();
        /// <summary>
        /// Resolved through reflection and may be null, which AfterHiddenSync checks for.
        /// </summary>
        private static readonly MethodInfo redrawTerminal = ReflectionTools.Method(typeof(ShopTerminalBehavior), "UpdatePickupDisplayAndAnimations");
        private static readonly List<SeerStationController> seers = new List<SeerStationController>();
        /// <summary>
        /// Reusable scratch list for reading and writing a seer renderer's shared materials,
        /// cleared after each use.
        /// </summary>
        private static readonly List<Material> seerMaterials = new List<Material>();
        /// <summary>
        /// Client copies of gate states, keyed by the net id of the target or the crystal.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, InteractionState> clientStates = new Dictionary<NetworkInstanceId, InteractionState>();
        /// <summary>
        /// Server record of scene objects announced through PublishSceneObject, replayed to players
        /// who load in later.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> movedObjects = new Dictionary<GameObject, bool>();
        private static readonly List<NetworkInstanceId> appliedPoses = new List<NetworkInstanceId>();
        /// <summary>
        /// Scene-object poses whose objects did not exist locally yet, retried each frame by
        /// UpdateNetwork.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, InteractionState> pendingPoses = new Dictionary<NetworkInstanceId, InteractionState>();
        /// <summary>
        /// Saved progress cached per scope string from Scope.
        /// </summary>
        private static readonly Dictionary<string, HostProgress> hostProgress = new Dictionary<string, HostProgress>(StringComparer.Ordinal);
        /// <summary>
        /// Unlocks granted in memory per user id; visitUnlocks serves the EveryVisit mode and
        /// runUnlocks serves every other mode.
        /// </summary>
        private static readonly Dictionary<NetworkUserId, HashSet<string>> visitUnlocks = new Dictionary<NetworkUserId, HashSet<string>>();
        private static readonly Dictionary<NetworkUserId, HashSet<string>> runUnlocks = new Dictionary<NetworkUserId, HashSet<string>>();
        private static ConfigEntry<Activation> mode;
        private static GameObject crystalPrefab;
        private static Mesh crystalMesh;
        private static Material[] crystalMaterials;
        private static Stage currentStage;
        /// <summary>
        /// True while a Bazaar interactable search is running. AfterInteractability then reports
        /// unlockable targets as Disabled so the vanilla search skips them, and FindCrystalTarget
        /// substitutes the crystal.
        /// </summary>
        private static bool findingNearbyInteractable;
        private static ConfigEntry<bool> hideLockedContents;
        private const string SeerPrefabPath = "RoR2/Base/bazaar/SeerStation.prefab";
        private static Material hiddenSeerMaterial;
        /// <summary>
        /// Set before the first load attempt, so a failed seer prefab load is not retried.
        /// </summary>
        private static bool hiddenSeerResolved;
        private static Stage seerStage;
        private static float nextSeerCheck;
        private static float seerRescanUntil;
        /// <summary>
        /// The server sends with these ids and UpdateNetwork registers the client handlers for
        /// them.
        /// </summary>
        private const short StateMessageId = 188, CrystalBreakMessageId = 191;
        /// <summary>
        /// The client whose handlers are registered; a change to it triggers re-registration.
        /// </summary>
        private static NetworkClient registeredClient;
        private static ConfigEntry<ResetWhen> resetWhen;
        private static ConfigEntry<Recipients> recipients;
        private static ConfigEntry<bool> launchCharacter, launchGameMode, permanentCharacter, permanentGameMode;
        /// <summary>
        /// Separate config file for host progress, created on the first load.
        /// </summary>
        private static ConfigFile progress;
        /// <summary>
        /// Player key stored for the host, and the marker IsUnlocked requires before any saved
        /// grant counts.
        /// </summary>
        private const string HostRecipient = "host";

        /// <summary>
        /// Reports only the configured mode and ignores whether a run exists or the artifact is
        /// enabled.
        /// </summary>
        internal static bool EnabledByFleetingMoon => mode != null && Config.ConfigManager.Get(mode) == Activation.FleetingMoonOnly;
        /// <summary>
        /// True only during a run, with AlwaysOn or with FleetingMoonOnly while the artifact is
        /// enabled.
        /// </summary>
        internal static bool Active {
            get {
                if (mode == null || !Run.instance) return false;
                switch (Config.ConfigManager.Get(mode)) {
                    case Activation.AlwaysOn: return true;
                    case Activation.FleetingMoonOnly:
                        var artifacts = RunArtifactManager.instance; var fleetingMoon = ArtifactCatalog.FindArtifactDef("MELREVEX_ARTIFACT_FLEETING_MOON");
                        return artifacts && fleetingMoon && artifacts.IsArtifactEnabled(fleetingMoon);
                    default: return false;
                }
            }
        }

        /// <summary>
        /// Binds config, prepares the crystal prefab, subscribes run, stage, update and network
        /// events, and installs the Harmony patches. Mode and progression entries are bound before
        /// any hook can read them.
        /// </summary>
        internal static void Init() {
            Config.ConfigManager.RetireUnboundSectionTree(LegacySection);
            Config.ConfigManager.RetireUnboundSectionTree("Bazaar - Artificer");
            mode = Config.ConfigManager.Bind(ModeSettings, "Activation", Activation.FleetingMoonOnly,
                "Use the unlock layout with the Artifact of the Fleeting Moon, every run, or never.");
            BindProgression();
            BazaarAlternateLayout.Bind();

            LanguageAPI.Add(ContextToken, "Unlock {0}");
            LanguageAPI.Add(LockedContextToken, "Locked");
            PrepareCrystalPrefab();
            RoR2Application.onLoad += LoadCrystalMesh;
            // A null stage makes ClearVisit also drop clientStates and pendingPoses at run start
            // and end.
            Run.onRunStartGlobal += _ => ClearVisit(null);
            Run.onRunDestroyGlobal += _ => ClearVisit(null);
            RoR2Application.onUpdate += UpdateNetwork;
            NetworkUser.onNetworkUserLoadedSceneServer += SendToLoadedPlayer;
            Stage.onStageStartGlobal += ClearVisit;

            var harmony = new Harmony("quameTia.sybeVia.Bazaar.AlternateMode");
            BindLockedContents(harmony);
            // The prefix saves and sets the search flag, the postfix may replace the result with a
            // crystal, and the finalizer restores the flag even if the search throws.
            harmony.Patch(ReflectionTools.Method(typeof(Interactor), nameof(Interactor.FindBestInteractableObject),
                    new[] { typeof(Ray), typeof(float), typeof(Vector3), typeof(float) }),
                prefix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(BeginInteractionSearch)),
                postfix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(FindCrystalTarget)),
                finalizer: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(EndInteractionSearch)));
            harmony.Patch(ReflectionTools.Method(typeof(Interactor), nameof(Interactor.PerformInteraction), new[] { typeof(GameObject) }),
                prefix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(BeforePerformInteraction)));

            // For each interactable type, both the public method name and the explicit interface
            // name are tried, and patches are applied only to methods that were found.
            foreach (var type in new[] { typeof(global::RoR2.PurchaseInteraction), typeof(PickupPickerController),
                    typeof(GenericInteraction), typeof(BazaarUpgradeInteraction) }) {
                var availability = ReflectionTools.Method(type, nameof(IInteractable.GetInteractability))
                    ?? ReflectionTools.Method(type, "RoR2.IInteractable.GetInteractability");
                var interaction = ReflectionTools.Method(type, nameof(IInteractable.OnInteractionBegin))
                    ?? ReflectionTools.Method(type, "RoR2.IInteractable.OnInteractionBegin");
                var context = ReflectionTools.Method(type, nameof(IInteractable.GetContextString))
                    ?? ReflectionTools.Method(type, "RoR2.IInteractable.GetContextString");
                if (availability != null) harmony.Patch(availability,
                    postfix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(AfterInteractability)) { priority = Priority.Last });
                if (interaction != null) harmony.Patch(interaction,
                    prefix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(BeforeInteraction)) { priority = Priority.VeryHigh });
                if (context != null) harmony.Patch(context,
                    postfix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(AfterContext)));
            }
            Log.Info("Bazaar unlock crystals: solid collision, lunar coin interaction and synchronized shatter installed.");
        }

        /// <summary>
        /// For "Lockbox 3" the defaults are group "06 Lockboxes" and cost 2. The name becomes "Void
        /// Lockbox", the section ends in "06 Lockboxes - Void Lockbox", and the token becomes
        /// MELREVEX_BAZAAR_CRYSTAL_NAME_VOID_LOCKBOX.
        /// </summary>
        internal static Slot BindSlot(string progressSuffix, string name) {
            var (group, cost) = slotDefaults[name];
            // Every slot defaults to locked except the Exit Portal and the first two Lunar Shop
            // slots.
            bool locked = name != "Exit Portal" && name != "Lunar Shop Slot 1" && name != "Lunar Shop Slot 2";
            if (name == "Lockbox 3") name = "Void Lockbox";
            string section = Section + " - 02 Interactables - " + group + " - " + name;
            Config.ConfigManager.ReadRetiredValue(section, "Spawn Pose", "");
            var slot = new Slot {
                Name = name, ProgressKey = LegacySection + " - " + progressSuffix,
                Spawns = Config.ConfigManager.BindBool(section, "Spawns", true,
                    "Include this interactable in the Bazaar unlock layout."),
                Locked = Config.ConfigManager.BindBool(section, "Locked By Default", locked,
                    "Require an unlock before using this interactable."),
                Cost = Config.ConfigManager.Bind(section, "Lunar Coin Unlock Cost", cost,
                    new ConfigDescription("Lunar coins to unlock this interactable. 0 makes the unlock free.",
                        new AcceptableValueRange<int>(0, 999)))
            };
            // Spaces become underscores and the result is uppercased. This is the same transform
            // LockSpawn applies to displayNameToken, so CreateCluster's singleCrystalTokens check
            // matches.
            string token = CrystalNamePrefix + name.Replace(' ', '_').ToUpperInvariant();
            if (group == CauldronGroup || name.StartsWith("Lunar Seer ", StringComparison.Ordinal)
                    || name.StartsWith("Hallowed Pool ", StringComparison.Ordinal)
                    || name.StartsWith("Shrine of the Woods", StringComparison.Ordinal)) singleCrystalTokens.Add(token);
            // Registers the slot name as the crystal's display text, which AfterContext places
            // into "Unlock {0}".
            LanguageAPI.Add(token, name);
            return slot;
        }

        /// <summary>
        /// Builds a networked crystal template: a trigger hitbox on the entity-precise layer that
        /// stays disabled until a cluster exists, a lunar-coin PurchaseInteraction with empty
        /// events and stat names, and CrystalVisual. The inactive source object is destroyed after
        /// cloning.
        /// </summary>
        private static void PrepareCrystalPrefab() {
            var prefab = new GameObject("Bazaar unlock crystal template");
            // Kept inactive so the components added below do not run Awake on the template.
            prefab.SetActive(false);
            prefab.AddComponent<NetworkIdentity>();
            var hitbox = new GameObject("Interaction hitbox");
            hitbox.transform.SetParent(prefab.transform, false); hitbox.layer = LayerIndex.entityPrecise.intVal;
            var collider = hitbox.AddComponent<BoxCollider>(); collider.isTrigger = true; collider.enabled = false;
            hitbox.AddComponent<EntityLocator>().entity = prefab;
            var purchase = prefab.AddComponent<global::RoR2.PurchaseInteraction>();
            purchase.purchaseStatNames = Array.Empty<string>();
            purchase.onSetAvailable = new PurchaseAvailabilityEvent(); purchase.onSetUnavailable = new PurchaseAvailabilityEvent();
            purchase.onDetailedPurchaseServer = new DetailedPurchaseEvent(); purchase.onPurchase = new global::RoR2.PurchaseEvent();
            purchase.costType = CostTypeIndex.LunarCoin; purchase.contextToken = ContextToken;
            purchase.shouldProximityHighlight = true; purchase.saleStarCompatible = false; purchase.automaticallyScaleCostWithDifficulty = false;
            prefab.AddComponent<CrystalVisual>();
            crystalPrefab = PrefabAPI.InstantiateClone(prefab, "melreVex_BazaarUnlockCrystal");
            Object.Destroy(prefab);
        }

        /// <summary>
        /// Casts from searchDistance above the point down through twice that distance and returns
        /// the hit whose height is closest to the point. From y = 10 with a distance of 4, the ray
        /// spans y = 14 to 6.
        /// </summary>
        private static Vector3 GroundPosition(Vector3 point, float searchDistance) {
            Vector3 ground = point;
            float nearest = float.PositiveInfinity;
            foreach (var hit in Physics.RaycastAll(point + Vector3.up * searchDistance, Vector3.down, searchDistance * 2f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
                // Skips steep or downward-facing surfaces, where normal.y is below 0.2, and any
                // crystal shard.
                if (hit.normal.y < .2f || hit.collider.GetComponentInParent<CrystalVisual>()) continue;
                float distance = Mathf.Abs(hit.point.y - point.y);
                if (distance >= nearest) continue;
                nearest = distance; ground = hit.point;
            }
            // With no valid hit, the original point is returned unchanged.
            return ground;
        }
        /// <summary>
        /// Merges the world bounds of enabled mesh and skinned renderers, ignoring text and, except
        /// for lockboxes, pickup displays. Shop slots measure only the interaction's object. With
        /// no match, the result is zero-sized at the measured root.
        /// </summary>
        private static Bounds ModelBounds(GameObject instance, Component anchor, bool shopSlot, bool lockbox) {
            var bounds = new Bounds(shopSlot ? anchor.transform.position : instance.transform.position, Vector3.zero);
            bool found = false;
            GameObject root = shopSlot ? anchor.gameObject : instance;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>()) {
                if (!renderer.enabled || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer) || renderer.GetComponent<TMPro.TMP_Text>()
                        || !lockbox && renderer.GetComponentInParent<PickupDisplay>()) continue;
                if (found) bounds.Encapsulate(renderer.bounds); else bounds = renderer.bounds;
                found = true;
            }
            return bounds;
        }
        /// <summary>
        /// Shop slots, the Scrapper and seers centre on their highlight renderer when one exists;
        /// everything else uses the merged bounds centre.
        /// </summary>
        private static Vector3 CrystalCenter(GameObject instance, Component anchor, Slot slot, Bounds bounds, bool shopSlot) {
            if (shopSlot || slot.Name == "Scrapper" || slot.Name.StartsWith("Lunar Seer ", StringComparison.Ordinal)) {
                var highlight = anchor.GetComponent<Highlight>() ?? instance.GetComponent<Highlight>();
                if (highlight && highlight.targetRenderer) return highlight.targetRenderer.bounds.center;
            }
            return bounds.center;
        }
        /// <summary>
        /// Height is measured from the grounded origin to the bounds top. For bounds 4 wide and 3
        /// high above ground, the large size is (6.6, 7, 6.6) because 5.05 clamps up to 7; Shrine
        /// of the Woods gets 0.75 of that and Lunar Pods 0.85.
        /// </summary>
        private static Vector3 CrystalDimensions(Slot slot, Bounds bounds, Vector3 origin, bool shopSlot, bool lockbox) {
            float height = bounds.max.y - origin.y;
            // Shop crystals get a fixed 1.75 footprint, and their height is the object height plus
            // 0.4, clamped to 1.8 to 2.9.
            if (shopSlot) return new Vector3(1.75f, Mathf.Clamp(height + .4f, 1.8f, 2.9f), 1.75f);
            var compact = new Vector3(Mathf.Clamp(bounds.size.x * 1.15f, 3.2f, 12f), Mathf.Clamp(height + .7f, 4.6f, 16f), Mathf.Clamp(bounds.size.z * 1.15f, 3.2f, 12f));
            if (lockbox) return compact;
            if (slot.Name == "Scrapper") return compact * 1.2f;
            var large = new Vector3(Mathf.Clamp(bounds.size.x * 1.65f, 5.6f, 16f), Mathf.Clamp(height * 1.35f + 1f, 7f, 22f), Mathf.Clamp(bounds.size.z * 1.65f, 5.6f, 16f));
            if (slot.Name.StartsWith("Shrine of the Woods", StringComparison.Ordinal)) return large * .75f;
            return slot.Name.StartsWith("Lunar Pod", StringComparison.Ordinal) ? large * .85f : large;
        }
        /// <summary>
        /// Runs on game load and takes the mesh and materials from the locked mage prefab's
        /// highlight renderer. On failure it logs a warning, and clusters built afterwards use
        /// tinted cubes instead.
        /// </summary>
        private static void LoadCrystalMesh() {
            try {
                var prefab = StageFeatureSpawnHelper.LoadPrefab(LockedMagePrefabPath);
                var renderer = prefab.GetComponent<Highlight>()?.targetRenderer as MeshRenderer;
                var filter = renderer ? renderer.GetComponent<MeshFilter>() : null;
                if (!filter || !filter.sharedMesh) throw new InvalidOperationException("The LockedMage highlight has no ice mesh.");
                crystalMaterials = renderer.sharedMaterials;
                crystalMesh = filter.sharedMesh;
            } catch (Exception e) { Log.Warning("Bazaar unlock crystal could not load the Artificer's ice mesh: " + e.Message); }
        }
        /// <summary>
        /// Repeated calls for the same stage do nothing. Gate maps and visit grants always reset,
        /// while client state caches survive only on a pure client entering the Bazaar, so states
        /// received before this runs are kept.
        /// </summary>
        private static void ClearVisit(Stage stage) {
            if (stage && currentStage == stage) return;
            currentStage = stage;
            targets.Clear(); crystals.Clear(); movedObjects.Clear(); visitUnlocks.Clear(); lockedTerminals.Clear();
            if (NetworkServer.active || !stage || !BazaarSpawnHelper.InBazaar()) {
                clientStates.Clear();
                pendingPoses.Clear();
            }
        }

        /// <summary>
        /// Server-side. It measures the target, grounds and sizes a crystal, spawns it with the
        /// slot's cost and token, records the Gate, then publishes it, hides the target's contents
        /// and refreshes seers. Nothing happens when the mode is inactive, the slot is unlocked by
        /// default, the prefab is missing, the target is already gated or has no interaction, or
        /// its purchase has a lockGameObject.
        /// </summary>
        internal static void LockSpawn(GameObject instance, Slot slot) {
            if (slot == null || !Active || !Config.ConfigManager.Get(slot.Locked) || !crystalPrefab) return;
            // Resets lazily if the stage-start event has not yet cleared the maps for this stage.
            if (Stage.instance && currentStage != Stage.instance) ClearVisit(Stage.instance);
            if (targets.ContainsKey(instance)) return;
            // Takes the first match in this order; the found component also anchors shop slot
            // measurements.
            Component interaction = instance.GetComponentInChildren<global::RoR2.PurchaseInteraction>()
                ?? (Component)instance.GetComponentInChildren<PickupPickerController>()
                ?? instance.GetComponentInChildren<GenericInteraction>() ?? (Component)instance.GetComponentInChildren<BazaarUpgradeInteraction>();
            if (!interaction || (interaction as global::RoR2.PurchaseInteraction)?.lockGameObject) return;
            bool shopSlot = slot.Name.StartsWith(LunarShopSlotNamePrefix, StringComparison.Ordinal);
            bool lockbox = slot.Name.StartsWith("Lockbox ", StringComparison.Ordinal) || slot.Name == "Void Lockbox";
            Bounds bounds = ModelBounds(instance, interaction, shopSlot, lockbox);
            Vector3 center = CrystalCenter(instance, interaction, slot, bounds, shopSlot);
            // Shop slots start from the terminal's height; other targets start from the lower of
            // their root and their model bottom.
            float baseY = shopSlot ? interaction.transform.position.y : Mathf.Min(instance.transform.position.y, bounds.min.y);
            Vector3 position = GroundPosition(new Vector3(center.x, baseY, center.z), 4f);
            Vector3 size = CrystalDimensions(slot, bounds, position, shopSlot, lockbox);
            var crystal = Object.Instantiate(crystalPrefab, position, Quaternion.identity);
            crystal.GetComponent<CrystalVisual>().Size = size;
            var purchase = crystal.GetComponent<global::RoR2.PurchaseInteraction>();
            int cost = Config.ConfigManager.Get(slot.Cost);
            purchase.Networkcost = cost;
            // A cost of 0 makes the crystal free through CostTypeIndex.None.
            purchase.NetworkcostType = cost == 0 ? CostTypeIndex.None : CostTypeIndex.LunarCoin;
            purchase.NetworkdisplayNameToken = CrystalNamePrefix + slot.Name.Replace(' ', '_').ToUpperInvariant();
            var gate = new Gate { Slot = slot, Target = instance, Crystal = purchase, CrystalSize = size };
            targets.Add(instance, gate); crystals.Add(purchase, gate);
            // Size and the network fields are set before activation and spawning, so the crystal
            // is spawned with them already in place.
            crystal.SetActive(true);
            purchase.SetAvailable(true);
            NetworkServer.Spawn(crystal);
            Tweaks.DebugStuff.InteractablePlacementEditor.Link(instance, crystal);
            PublishGate(gate);
            HideContents(gate);
            RefreshSeers();
        }

        /// <summary>
        /// Walks from the component up through its parents, so a child interaction resolves to the
        /// gated root.
        /// </summary>
        private static Gate FindGate(Component interaction) {
            for (var node = interaction.transform; node; node = node.parent)
                if (targets.TryGetValue(node.gameObject, out var gate)) return gate;
            return null;
        }
        private static NetworkUser GetUser(Interactor activator) => activator ? Util.LookUpBodyNetworkUser(activator.gameObject) : null;
        /// <summary>
        /// On the server, crystals without a gate are visible and gated crystals are visible to
        /// users who can buy them. On clients, a crystal with no received state stays visible.
        /// </summary>
        private static bool CrystalIsVisible(global::RoR2.PurchaseInteraction purchase, NetworkUser user) {
            if (NetworkServer.active) return !crystals.TryGetValue(purchase, out var gate) || CanBuy(gate, user);
            return !TryGetState(purchase, out var state) || state.Allows(user);
        }
        /// <summary>
        /// In Host mode any buyer may pay while the host still lacks the unlock. Otherwise the
        /// buyer may pay only while they themselves lack it.
        /// </summary>
        private static bool CanBuy(Gate gate, NetworkUser buyer) => buyer && (Config.ConfigManager.Get(recipients) == Recipients.Host
            ? Host && !IsUnlocked(gate.Slot, Host) : !IsUnlocked(gate.Slot, buyer));
        private static bool IsCrystal(Component interaction) => interaction is global::RoR2.PurchaseInteraction && interaction.GetComponent<CrystalVisual>();
        /// <summary>
        /// Outside the Bazaar nothing is blocked. The server allows crystals to users who can buy
        /// and targets to users who have unlocked them, and leaves untracked objects open; clients
        /// follow their received state.
        /// </summary>
        private static bool CanInteract(Component interaction, Interactor activator) {
            if (!BazaarSpawnHelper.InBazaar()) return true;
            var user = GetUser(activator);
            if (NetworkServer.active) {
                if (interaction is global::RoR2.PurchaseInteraction purchase && crystals.TryGetValue(purchase, out var crystalGate)) return CanBuy(crystalGate, user);
                var gate = FindGate(interaction);
                return gate == null || IsUnlocked(gate.Slot, user);
            }
            return !TryGetState(interaction, out var state) || state.Allows(user);
        }
        /// <summary>
        /// Returns the crystal a user should pay to unlock the given crystal or target, or null. On
        /// clients a target qualifies only when the user is not allowed to use it but is allowed to
        /// buy its linked crystal.
        /// </summary>
        private static global::RoR2.PurchaseInteraction UnlockPurchase(Component interaction, NetworkUser user) {
            if (NetworkServer.active) {
                Gate gate = interaction is global::RoR2.PurchaseInteraction p && crystals.TryGetValue(p, out var crystalGate) ? crystalGate : FindGate(interaction);
                return gate != null && !IsUnlocked(gate.Slot, user) && CanBuy(gate, user) ? gate.Crystal : null;
            }
            if (!TryGetState(interaction, out var state)) return null;
            if (IsCrystal(interaction)) return state.Allows(user) ? (global::RoR2.PurchaseInteraction)interaction : null;
            if (state.Allows(user) || state.CrystalId.IsEmpty() || !clientStates.TryGetValue(state.CrystalId, out var crystalState) || !crystalState.Allows(user)) return null;
            var crystal = ClientScene.FindLocalObject(state.CrystalId);
            return crystal ? crystal.GetComponent<global::RoR2.PurchaseInteraction>() : null;
        }
        /// <summary>
        /// Returning false skips the original OnInteractionBegin. Crystals never run their own
        /// purchase, and targets run only when CanInteract allows them; otherwise payment is
        /// attempted, which TryPayForUnlock performs only on the server.
        /// </summary>
        private static bool BeforeInteraction(Component __instance, Interactor __0) {
            if (!BazaarSpawnHelper.InBazaar()) return true;
            var user = GetUser(__0);
            var unlockPurchase = UnlockPurchase(__instance, user);
            if (!unlockPurchase) return !IsCrystal(__instance) && CanInteract(__instance, __0);
            TryPayForUnlock(unlockPurchase, __0, user);
            return false;
        }
        private static void BeginInteractionSearch(out bool __state) {
            __state = findingNearbyInteractable;
            findingNearbyInteractable = BazaarSpawnHelper.InBazaar();
        }
        private static void EndInteractionSearch(bool __state) => findingNearbyInteractable = __state;
        /// <summary>
        /// Postfix on the interactable search. When the user's shortened aim ray hits a target or
        /// crystal they can unlock, the found object is replaced by the crystal, walking up from
        /// the hit entity. Remote-operated interactors are left alone.
        /// </summary>
        private static void FindCrystalTarget(Interactor __instance, Ray __0, float __1, ref GameObject __result) {
            if (!Active || !BazaarSpawnHelper.InBazaar() || __instance.isRemoteOp) return;
            var user = GetUser(__instance);
            if (!user || !TryFindUnlockHit(__0, __1 * UnlockRangeMultiplier, user, __result, out var hit)) return;
            var hitObject = EntityLocator.GetEntity(hit.collider.gameObject);
            for (var current = hitObject ? hitObject.transform : hit.collider.transform; current; current = current.parent) {
                foreach (var interactable in current.GetComponents<IInteractable>()) {
                    if (interactable is not Component component) continue;
                    var unlockPurchase = UnlockPurchase(component, user);
                    if (!unlockPurchase) continue;
                    __result = unlockPurchase.gameObject;
                    return;
                }
            }
        }
        /// <summary>
        /// Prefers a solid interactable or world hit and returns immediately if it lies on the
        /// vanilla target. Otherwise it looks for a nearer shop-crystal trigger the user can
        /// unlock, keeping the closest one.
        /// </summary>
        private static bool TryFindUnlockHit(Ray ray, float range, NetworkUser user, GameObject vanillaTarget, out RaycastHit hit) {
            bool found = Physics.Raycast(ray, out hit, range,
                LayerIndex.CommonMasks.interactable | LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            if (found && vanillaTarget && (hit.collider.transform.IsChildOf(vanillaTarget.transform)
                    || EntityLocator.GetEntity(hit.collider.gameObject) == vanillaTarget)) return true;
            // Trigger candidates must be nearer than the solid hit, so a wall in front hides a
            // shop crystal behind it.
            float max = found ? hit.distance : range;
            foreach (var candidate in Physics.RaycastAll(ray, max, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)) {
                if (!candidate.collider.isTrigger || candidate.distance >= max) continue;
                var visual = candidate.collider.GetComponentInParent<CrystalVisual>();
                if (!visual || !visual.IsShopHitbox(candidate.collider) || !UnlockPurchase(visual.GetComponent<global::RoR2.PurchaseInteraction>(), user)) continue;
                hit = candidate; max = candidate.distance; found = true;
            }
            return found;
        }
        /// <summary>
        /// Server prefix. An interaction with a target the user can unlock becomes an unlock
        /// payment, and the original interaction is skipped.
        /// </summary>
        private static bool BeforePerformInteraction(Interactor __instance, GameObject __0) {
            if (!NetworkServer.active || !__0 || !Active || !BazaarSpawnHelper.InBazaar()) return true;
            var user = GetUser(__instance);
            foreach (var interactable in __0.GetComponents<IInteractable>()) {
                if (interactable is not Component component) continue;
                var unlockPurchase = UnlockPurchase(component, user);
                if (!unlockPurchase) continue;
                TryPayForUnlock(unlockPurchase, __instance, user);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Re-checks on the server that the buyer can buy and afford the unlock, stands within the
        /// shortened range of the hitbox, and has line of sight. It then charges, grants,
        /// republishes, reveals contents, refreshes seers and shatters the crystal for those who
        /// lost access.
        /// </summary>
        private static void TryPayForUnlock(global::RoR2.PurchaseInteraction purchase, Interactor activator, NetworkUser buyer) {
            if (!NetworkServer.active || activator.isRemoteOp || !buyer || !crystals.TryGetValue(purchase, out var gate) || !CanBuy(gate, buyer) || !CanUnlock(purchase, activator)) return;
            var box = purchase.GetComponentInChildren<BoxCollider>();
            if (!box) return;
            var localPoint = box.transform.InverseTransformPoint(activator.transform.position);
            var bounds = new Bounds(box.center, box.size); float range = activator.maxInteractionDistance * UnlockRangeMultiplier;
            // The distance is measured in the hitbox's local space. With a maximum distance of 3,
            // the squared limit is 2.4² = 5.76.
            if (bounds.SqrDistance(localPoint) > range * range) return;
            var input = activator.GetComponent<InputBankTest>();
            Vector3 eye = input ? input.aimOrigin : activator.transform.position;
            Vector3 nearest = box.transform.TransformPoint(bounds.ClosestPoint(box.transform.InverseTransformPoint(eye)));
            // The sightline runs from the aim origin to the nearest point on the box. It is
            // blocked only by world geometry that belongs to neither this crystal nor the gated
            // target.
            if (Physics.Linecast(eye, nearest, out var wall, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wall.collider.GetComponentInParent<CrystalVisual>() != purchase.GetComponent<CrystalVisual>() && !wall.collider.transform.IsChildOf(gate.Target.transform)) return;
            var beganNearby = new List<NetworkUser>();
            // Taken before the grant, so PublishCrystalBreak can tell who could buy the crystal
            // before and cannot now.
            foreach (var candidate in NetworkUser.readOnlyInstancesList) if (CanBuy(gate, candidate)) beganNearby.Add(candidate);
            if (purchase.cost > 0) buyer.DeductLunarCoins((uint)purchase.cost);
            GrantUnlock(gate.Slot, buyer); PublishGate(gate); RevealContents(gate); RefreshSeers(); PublishCrystalBreak(gate, beganNearby);
            Bazaar.Newt.CommentOnUnlock();
            Log.Info($"Bazaar unlocked {gate.Slot.Name} for {purchase.cost} lunar coins.");
        }
        /// <summary>
        /// Free crystals are always affordable; otherwise the lunar coin cost definition decides
        /// for the activator.
        /// </summary>
        private static bool CanUnlock(global::RoR2.PurchaseInteraction purchase, Interactor activator) => purchase.cost == 0
            || CostTypeCatalog.GetCostTypeDef(CostTypeIndex.LunarCoin).IsAffordable(purchase.cost, activator);
        /// <summary>
        /// Unlockable objects report Disabled during the vanilla search, so only FindCrystalTarget
        /// can choose them, and Available otherwise. Crystals the user cannot buy and targets the
        /// user cannot use report Disabled.
        /// </summary>
        private static void AfterInteractability(Component __instance, Interactor __0, ref Interactability __result) {
            if (!BazaarSpawnHelper.InBazaar()) return;
            var unlockPurchase = UnlockPurchase(__instance, GetUser(__0));
            if (unlockPurchase) __result = findingNearbyInteractable ? Interactability.Disabled : Interactability.Available;
            else if (IsCrystal(__instance) || !CanInteract(__instance, __0)) __result = Interactability.Disabled;
        }
        /// <summary>
        /// Unlockable objects read "Unlock &lt;slot name&gt;" plus the fee and a warning if coins
        /// are short. Crystals the user cannot buy show no text, and blocked targets read "Locked".
        /// </summary>
        private static void AfterContext(Component __instance, Interactor __0, ref string __result) {
            if (!BazaarSpawnHelper.InBazaar()) return;
            var unlockPurchase = UnlockPurchase(__instance, GetUser(__0));
            if (unlockPurchase) {
                __result = Language.GetStringFormatted(ContextToken, Language.GetString(unlockPurchase.displayNameToken));
                if (unlockPurchase.cost > 0) __result += Bazaar.BazaarUseCosts.FormatFee(unlockPurchase.cost);
                if (!CanUnlock(unlockPurchase, __0)) __result += " <style=cDeath>Not enough lunar coins</style>";
            } else if (IsCrystal(__instance)) __result = "";
            else if (!CanInteract(__instance, __0)) __result = Language.GetString(LockedContextToken);
        }

        /// <summary>
        /// Binds the hiding option, patches terminal pickup setting and hidden sync, and starts the
        /// periodic seer refresh.
        /// </summary>
        private static void BindLockedContents(Harmony harmony) {
            hideLockedContents = Config.ConfigManager.BindBool(ModeSettings, "Hide Locked Contents", true,
                "Locked Lunar Shop slots stay empty and roll an item when unlocked. Locked printers, cauldrons and Hallowed Pools show a hidden item, and locked Lunar Seers show no stage, until unlocked.");
            harmony.Patch(ReflectionTools.Method(typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.SetPickup), new[] { typeof(UniquePickup), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(KeepLockedContentsHidden)));
            harmony.Patch(ReflectionTools.Method(typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.OnSyncHidden)),
                postfix: new HarmonyMethod(typeof(BazaarAlternateMode), nameof(AfterHiddenSync)));
            RoR2Application.onUpdate += SeerTick;
        }
        /// <summary>
        /// Server prefix on SetPickup for locked terminals. Shop slots are forced to an empty,
        /// unhidden pickup, and other terminals keep their pickup but are forced hidden.
        /// </summary>
        private static void KeepLockedContentsHidden(ShopTerminalBehavior __instance, ref UniquePickup newPickup, ref bool newHidden) {
            if (!NetworkServer.active || lockedTerminals.Count == 0 || !lockedTerminals.TryGetValue(__instance, out var lock_)) return;
            if (lock_.Reroll) { newPickup = UniquePickup.none; newHidden = false; }
            else newHidden = true;
        }
        /// <summary>
        /// On clients in the Bazaar, redraws the terminal after a hidden-state sync so the pickup
        /// display matches the new flag.
        /// </summary>
        private static void AfterHiddenSync(ShopTerminalBehavior __instance) {
            if (!NetworkClient.active || !__instance || redrawTerminal == null || !BazaarSpawnHelper.InBazaar()) return;
            redrawTerminal.Invoke(__instance, null);
        }
        private static bool AnyUnlocked(Slot slot) {
            foreach (var user in NetworkUser.readOnlyInstancesList) if (user && IsUnlocked(slot, user)) return true;
            return false;
        }
        /// <summary>
        /// Does nothing if any current player already has the unlock. Otherwise it registers each
        /// terminal under the target and re-applies its current pickup, which passes through
        /// KeepLockedContentsHidden.
        /// </summary>
        private static void HideContents(Gate gate) {
            if (!NetworkServer.active || !Config.ConfigManager.Get(hideLockedContents) || !gate.Target || AnyUnlocked(gate.Slot)) return;
            bool reroll = gate.Slot.Name.StartsWith(LunarShopSlotNamePrefix, StringComparison.Ordinal);
            foreach (var terminal in gate.Target.GetComponentsInChildren<ShopTerminalBehavior>(true)) {
                if (lockedTerminals.ContainsKey(terminal)) continue;
                // WasHidden records the flag before locking, so RevealContents can restore it.
                lockedTerminals.Add(terminal, new LockedTerminal { Reroll = reroll, WasHidden = terminal.pickupIndexIsHidden });
                terminal.SetPickup(terminal.CurrentPickup(), terminal.pickupIndexIsHidden);
            }
        }
        /// <summary>
        /// Each terminal is removed from lockedTerminals before the change so the prefix stops
        /// intercepting. Shop slots then roll a new item, and other terminals get their original
        /// hidden flag back.
        /// </summary>
        private static void RevealContents(Gate gate) {
            if (!NetworkServer.active || !gate.Target) return;
            foreach (var terminal in gate.Target.GetComponentsInChildren<ShopTerminalBehavior>(true)) {
                if (!lockedTerminals.TryGetValue(terminal, out var lock_)) continue;
                lockedTerminals.Remove(terminal);
                if (lock_.Reroll) terminal.GenerateNewPickupServer(false); else terminal.SetHidden(lock_.WasHidden);
            }
        }

        // Seers show their destination through a portal material; locked seers get the seer prefab's own material.
        private static Material HiddenSeerMaterial() {
            if (hiddenSeerResolved) return hiddenSeerMaterial;
            hiddenSeerResolved = true;
            try {
                var prefab = StageFeatureSpawnHelper.LoadPrefab(SeerPrefabPath);
                var seer = prefab ? prefab.GetComponentInChildren<SeerStationController>(true) : null;
                if (seer && seer.targetRenderer) hiddenSeerMaterial = SeerMaterial(seer);
            } catch (Exception e) { Log.Warning("Bazaar seers: could not load the seer prefab: " + e.Message); }
            if (!hiddenSeerMaterial) Log.Warning("Bazaar seers: no neutral seer material found; locked seers keep their stage preview.");
            return hiddenSeerMaterial;
        }
        /// <summary>
        /// Refreshes seers at most every 0.25 seconds of unscaled time.
        /// </summary>
        private static void SeerTick() {
            if (Time.unscaledTime < nextSeerCheck) return;
            nextSeerCheck = Time.unscaledTime + .25f; RefreshSeers();
        }
        /// <summary>
        /// Judged from the first local user's view: the server uses the gate and unlock records,
        /// and clients use their received state.
        /// </summary>
        private static bool SeerLocked(SeerStationController seer) {
            if (hideLockedContents == null || !Config.ConfigManager.Get(hideLockedContents) || !BazaarSpawnHelper.InBazaar()) return false;
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (!user) return false;
            if (NetworkServer.active) { var gate = FindGate(seer); return gate != null && !IsUnlocked(gate.Slot, user); }
            return TryGetState(seer, out var state) && !state.Allows(user);
        }
        /// <summary>
        /// Rescans the scene for seers during the first 5 seconds of each stage, or whenever the
        /// list is empty. Locked seers get the neutral material and unlocked seers their
        /// destination's portal material, and the renderer is written only when the material
        /// differs.
        /// </summary>
        private static void RefreshSeers() {
            if (!BazaarSpawnHelper.InBazaar()) { seers.Clear(); seerStage = null; return; }
            if (seerStage != Stage.instance) {
                seerStage = Stage.instance;
                seerRescanUntil = Time.unscaledTime + 5f;
            }
            if (Time.unscaledTime < seerRescanUntil || seers.Count == 0) {
                seers.Clear();
                seers.AddRange(Object.FindObjectsOfType<SeerStationController>());
            }
            seers.RemoveAll(seer => !seer);
            Material hidden = null;
            foreach (var seer in seers) {
                if (!seer.targetRenderer) continue;
                Material material;
                if (SeerLocked(seer)) {
                    if (!hidden) hidden = HiddenSeerMaterial();
                    if (!hidden) continue;
                    material = hidden;
                } else {
                    int sceneIndex = seer.ReturnTargetSceneDefIndex();
                    // The unsigned cast turns a negative index into a large value, so both
                    // negative and out-of-range indexes yield no scene.
                    var scene = (uint)sceneIndex < SceneCatalog.sceneDefCount ? SceneCatalog.GetSceneDef((SceneIndex)sceneIndex) : null;
                    material = scene ? scene.portalMaterial : null;
                }
                if (SeerMaterial(seer) != material) SetSeerMaterial(seer, material);
            }
        }
        /// <summary>
        /// Reads the single material slot that the seer assigns; an out-of-range slot gives null.
        /// </summary>
        private static Material SeerMaterial(SeerStationController seer) {
            seer.targetRenderer.GetSharedMaterials(seerMaterials);
            var material = seer.materialIndexToAssign >= 0 && seer.materialIndexToAssign < seerMaterials.Count ? seerMaterials[seer.materialIndexToAssign] : null;
            seerMaterials.Clear();
            return material;
        }
        private static void SetSeerMaterial(SeerStationController seer, Material material) {
            seer.targetRenderer.GetSharedMaterials(seerMaterials);
            if (seer.materialIndexToAssign >= 0 && seer.materialIndexToAssign < seerMaterials.Count) {
                seerMaterials[seer.materialIndexToAssign] = material;
                seer.targetRenderer.SetSharedMaterials(seerMaterials);
            }
            seerMaterials.Clear();
        }

        /// <summary>
        /// Server-side. Records the object for late joiners and broadcasts its pose and enabled
        /// flag, but only when an ancestor carries a network id.
        /// </summary>
        internal static void PublishSceneObject(GameObject target, bool enabled) {
            movedObjects[target] = enabled;
            var state = SceneState(target, enabled);
            if (!state.Id.IsEmpty()) NetworkServer.SendToAll(StateMessageId, state);
        }
        private static InteractionState SceneState(GameObject target, bool enabled) => new InteractionState {
            Id = FindNetId(target.transform), IsSceneObject = true, Enabled = enabled, Pose = new Pose(target.transform.position, target.transform.rotation)
        };
        /// <summary>
        /// Returns the nearest non-empty network id on the node or its ancestors, or an empty id if
        /// there is none.
        /// </summary>
        private static NetworkInstanceId FindNetId(Transform node) {
            for (; node; node = node.parent) {
                var identity = node.GetComponent<NetworkIdentity>();
                if (identity && !identity.netId.IsEmpty()) return identity.netId;
            }
            return new NetworkInstanceId();
        }
        /// <summary>
        /// Builds the target's state (users who unlocked it, plus the crystal link) when the target
        /// has a network id, and always builds the crystal's state (users who can buy it, plus its
        /// size).
        /// </summary>
        private static IEnumerable<InteractionState> GateStates(Gate gate) {
            var allowTarget = new List<NetworkInstanceId>();
            var allowCrystal = new List<NetworkInstanceId>();
            foreach (var user in NetworkUser.readOnlyInstancesList) {
                if (!user) continue;
                if (IsUnlocked(gate.Slot, user)) allowTarget.Add(user.netId);
                if (CanBuy(gate, user)) allowCrystal.Add(user.netId);
            }
            var targetId = FindNetId(gate.Target.transform);
            if (!targetId.IsEmpty()) yield return new InteractionState { Id = targetId, CrystalId = gate.Crystal.netId, Allowed = allowTarget };
            yield return new InteractionState { Id = gate.Crystal.netId, Allowed = allowCrystal, CrystalSize = gate.CrystalSize };
        }
        private static void PublishGate(Gate gate) {
            foreach (var state in GateStates(gate)) if (!state.Id.IsEmpty()) NetworkServer.SendToAll(StateMessageId, state);
        }
        /// <summary>
        /// Plays the shatter only for users who could buy before the grant and no longer can. The
        /// host's own user plays it locally, and others receive a message on their connection.
        /// </summary>
        private static void PublishCrystalBreak(Gate gate, List<NetworkUser> viewers) {
            var localUser = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            var message = new CrystalBreakMessage { Id = gate.Crystal.netId };
            foreach (var user in viewers) {
                if (!user || CanBuy(gate, user)) continue;
                if (user == localUser) gate.Crystal.GetComponent<CrystalVisual>().PlayBreak();
                else if (!message.Id.IsEmpty()) user.connectionToClient?.Send(CrystalBreakMessageId, message);
            }
        }
        /// <summary>
        /// When a player finishes loading the Bazaar, gate states are re-sent to everyone and the
        /// recorded scene objects are sent only to that player.
        /// </summary>
        private static void SendToLoadedPlayer(NetworkUser user) {
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || !user || user.connectionToClient == null) return;
            foreach (var gate in targets.Values) if (gate.Target && gate.Crystal) PublishGate(gate);
            foreach (var pair in movedObjects) {
                if (!pair.Key) continue;
                var state = SceneState(pair.Key, pair.Value);
                if (!state.Id.IsEmpty()) user.connectionToClient.Send(StateMessageId, state);
            }
        }
        /// <summary>
        /// Runs every frame. A new client gets both handlers registered and the client caches
        /// cleared, and pure clients retry poses whose objects had not spawned yet.
        /// </summary>
        private static void UpdateNetwork() {
            var manager = NetworkManager.singleton;
            var client = manager ? manager.client : null;
            if (client != registeredClient) {
                registeredClient = client;
                client?.RegisterHandler(StateMessageId, ReceiveState);
                client?.RegisterHandler(CrystalBreakMessageId, ReceiveCrystalBreak);
                clientStates.Clear();
                pendingPoses.Clear();
            }
            if (!NetworkClient.active || NetworkServer.active || pendingPoses.Count == 0) return;
            foreach (var pair in pendingPoses) if (TryApplyPose(pair.Value)) appliedPoses.Add(pair.Key);
            // Removal happens after the loop because a dictionary cannot change while it is being
            // enumerated.
            foreach (var id in appliedPoses) pendingPoses.Remove(id);
            appliedPoses.Clear();
        }
        private static void ReceiveCrystalBreak(NetworkMessage message) {
            if (NetworkServer.active || !BazaarSpawnHelper.InBazaar()) return;
            var data = message.ReadMessage<CrystalBreakMessage>();
            var crystal = ClientScene.FindLocalObject(data.Id);
            if (crystal) crystal.GetComponent<CrystalVisual>()?.PlayBreak();
        }
        /// <summary>
        /// The host ignores these, since its server data is authoritative. Gate states replace the
        /// stored copy and refresh seers; scene states are applied now or queued until their object
        /// exists.
        /// </summary>
        private static void ReceiveState(NetworkMessage message) {
            if (NetworkServer.active) return;
            var state = message.ReadMessage<InteractionState>();
            if (state.Id.IsEmpty()) return;
            if (!state.IsSceneObject) { clientStates[state.Id] = state; RefreshSeers(); }
            else if (!TryApplyPose(state)) pendingPoses[state.Id] = state;
            else pendingPoses.Remove(state.Id);
        }
        private static bool TryApplyPose(InteractionState state) {
            var target = ClientScene.FindLocalObject(state.Id);
            if (!target) return false;
            target.transform.SetPositionAndRotation(state.Pose.position, state.Pose.rotation);
            if (target.activeSelf != state.Enabled) target.SetActive(state.Enabled);
            // Pushes the moved transforms to physics at once, so raycasts made in the same frame
            // see the new pose.
            Physics.SyncTransforms();
            return true;
        }
        /// <summary>
        /// Looks up state under the nearest network id above the component.
        /// </summary>
        private static bool TryGetState(Component interaction, out InteractionState state) => clientStates.TryGetValue(FindNetId(interaction.transform), out state);

        // Unlocks are keyed by NetworkUserId; saved unlocks are scoped by profile and, optionally, survivor and game mode.
        private static NetworkUser Host => LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        /// <summary>
        /// Saved stays null for scopes not read from the file, which makes SaveHostUnlocks a no-op.
        /// Slots maps each progress key to the player keys that hold it.
        /// </summary>
        private sealed class HostProgress {
            internal ConfigEntry<string> Saved;
            internal readonly Dictionary<string, HashSet<string>> Slots = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Binds the reset and recipient options plus the scope switches, clears run grants at run
        /// start and end, and handles game over for win resets.
        /// </summary>
        private static void BindProgression() {
            resetWhen = Config.ConfigManager.Bind(ModeSettings, "Reset Unlocks", ResetWhen.EveryRunWin,
                "Reset on each Bazaar visit, each run, each game launch, or a successful run ending. PermanentlyUnlocked keeps unlocks across launches.");
            recipients = Config.ConfigManager.Bind(ModeSettings, "Unlock Recipients", Recipients.Everyone,
                "Grant access to all players currently in the game, only the host, or only the buyer. Shared grants carry over with the host's saved unlocks.");
            const string launchSection = ModeSettings + " - Every Game Launch", permanentSection = ModeSettings + " - Permanently Unlocked";
            launchCharacter = BindCharacterScope(launchSection);
            launchGameMode = BindGameModeScope(launchSection);
            permanentCharacter = BindCharacterScope(permanentSection);
            permanentGameMode = BindGameModeScope(permanentSection);
            Run.onRunStartGlobal += _ => runUnlocks.Clear();
            Run.onRunDestroyGlobal += _ => runUnlocks.Clear();
            Run.onServerGameOver += OnServerGameOver;
        }
        private static ConfigEntry<bool> BindCharacterScope(string section) => Config.ConfigManager.BindBool(section, "Character Specific", false,
            "Keep separate unlocks for each survivor selected by the host.");
        private static ConfigEntry<bool> BindGameModeScope(string section) => Config.ConfigManager.BindBool(section, "Game Mode Specific", true,
            "Keep separate unlocks for modes such as Classic and Eclipse.");
        /// <summary>
        /// Returns null without a local profile that has a file name, which turns off saved
        /// progress. Survivor and game mode are only distinguished for EveryGameLaunch and
        /// PermanentlyUnlocked when enabled, giving four encoded parts joined by dots.
        /// </summary>
        private static string Scope(ResetWhen reset, Run run) {
            var local = LocalUserManager.GetFirstLocalUser(); var profile = local?.userProfile;
            if (profile == null || string.IsNullOrEmpty(profile.fileName)) return null;
            string survivor = "AnySurvivor", gameMode = "AnyGameMode";
            if (reset == ResetWhen.EveryGameLaunch && Config.ConfigManager.Get(launchCharacter)
                    || reset == ResetWhen.PermanentlyUnlocked && Config.ConfigManager.Get(permanentCharacter))
                survivor = Host?.GetSurvivorPreference()?.cachedName ?? "UnknownSurvivor";
            if (reset == ResetWhen.EveryGameLaunch && Config.ConfigManager.Get(launchGameMode)
                    || reset == ResetWhen.PermanentlyUnlocked && Config.ConfigManager.Get(permanentGameMode))
                gameMode = GameModeCatalog.GetGameModeName(run.gameModeIndex) ?? "UnknownGameMode";
            return Encode(reset.ToString()) + "." + Encode(profile.fileName) + "." + Encode(survivor) + "." + Encode(gameMode);
        }
        /// <summary>
        /// URL-safe Base64 without padding, so values cannot contain the dot, semicolon or bar used
        /// as separators. For example, "ab" becomes "YWI".
        /// </summary>
        private static string Encode(string value) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        /// <summary>
        /// In-memory grants are checked first. Saved grants apply only in the launch, win and
        /// permanent modes, and only when the slot record holds both the host marker and this
        /// player's key.
        /// </summary>
        private static bool IsUnlocked(Slot slot, NetworkUser user) {
            if (!user) return false;
            var reset = Config.ConfigManager.Get(resetWhen);
            var grants = reset == ResetWhen.EveryVisit ? visitUnlocks : runUnlocks;
            if (grants.TryGetValue(user.id, out var local) && local.Contains(slot.ProgressKey)) return true;
            if (!Run.instance || reset == ResetWhen.EveryVisit || reset == ResetWhen.EveryRun) return false;
            var saved = GetHostProgress(reset, Run.instance);
            return saved != null && saved.Slots.TryGetValue(slot.ProgressKey, out var hostUsers)
                && hostUsers.Contains(HostRecipient) && hostUsers.Contains(PlayerKey(user));
        }
        /// <summary>
        /// The host is always stored as "host"; any other player is stored as the Base64 form of
        /// their id value, string value and sub id.
        /// </summary>
        private static string PlayerKey(NetworkUser user) => user == Host ? HostRecipient
            : Encode(FormattableString.Invariant($"{user.id.value}:{user.id.strValue}:{user.id.subId}"));
        /// <summary>
        /// Records the unlock in memory for the chosen recipients. It also saves the unlock, except
        /// in the visit and run modes, when the host is a recipient or, in Everyone mode, when the
        /// slot already has a saved host grant.
        /// </summary>
        private static void GrantUnlock(Slot slot, NetworkUser buyer) {
            var allowed = new List<NetworkUser>();
            switch (Config.ConfigManager.Get(recipients)) {
                // Everyone covers the host and each user with a client connection.
                case Recipients.Everyone: foreach (var user in NetworkUser.readOnlyInstancesList) if (user && (user == Host || user.connectionToClient != null)) allowed.Add(user); break;
                case Recipients.Host: if (Host) allowed.Add(Host); break;
                case Recipients.Buyer: allowed.Add(buyer); break;
            }
            var reset = Config.ConfigManager.Get(resetWhen);
            var grants = reset == ResetWhen.EveryVisit ? visitUnlocks : runUnlocks;
            foreach (var user in allowed) AddUnlock(grants, user.id, slot.ProgressKey);
            if (reset == ResetWhen.EveryVisit || reset == ResetWhen.EveryRun) return;
            var saved = GetHostProgress(reset, Run.instance);
            if (saved == null) return;
            bool includesHost = Host && allowed.Contains(Host);
            bool protectsHostGrant = Config.ConfigManager.Get(recipients) == Recipients.Everyone && saved.Slots.TryGetValue(slot.ProgressKey, out var savedRecipients)
                && savedRecipients.Contains(HostRecipient);
            if (!includesHost && !protectsHostGrant) return;
            // Only the host and users with a valid id are written to the saved record.
            foreach (var user in allowed) if (user == Host || user.id.HasValidValue()) AddUnlock(saved.Slots, slot.ProgressKey, PlayerKey(user));
            SaveHostUnlocks(saved);
        }
        /// <summary>
        /// Creates the set for a new key, then adds the slot; duplicate adds leave the set
        /// unchanged.
        /// </summary>
        private static void AddUnlock<TKey>(Dictionary<TKey, HashSet<string>> grants, TKey key, string slot) {
            if (!grants.TryGetValue(key, out var unlocked)) { unlocked = new HashSet<string>(StringComparer.Ordinal); grants.Add(key, unlocked); }
            unlocked.Add(slot);
        }
        /// <summary>
        /// Caches progress per scope. EveryGameLaunch starts empty and is never loaded or written,
        /// so it lasts only as long as the process.
        /// </summary>
        private static HostProgress GetHostProgress(ResetWhen reset, Run run) {
            string scope = Scope(reset, run); if (scope == null) return null;
            if (hostProgress.TryGetValue(scope, out var saved)) return saved;
            saved = new HostProgress();
            if (reset != ResetWhen.EveryGameLaunch) {
                try { LoadHostUnlocks(scope, saved); }
                catch (Exception e) { Log.Warning("Could not load Bazaar unlock progress: " + e.Message); }
            }
            hostProgress.Add(scope, saved); return saved;
        }
        /// <summary>
        /// The progress file sits beside the main config as &lt;name&gt;.BazaarProgress.cfg and is
        /// written only by explicit Save calls. Each scope value holds records separated by ';',
        /// such as "key|host|abc", which yields Slots["key"] = {host, abc}; an empty value adds
        /// nothing.
        /// </summary>
        private static void LoadHostUnlocks(string scope, HostProgress saved) {
            if (progress == null) {
                string mainFile = Config.ConfigManager.File.ConfigFilePath;
                string file = Path.Combine(Path.GetDirectoryName(mainFile), Path.GetFileNameWithoutExtension(mainFile) + ".BazaarProgress.cfg");
                progress = new ConfigFile(file, false) { SaveOnConfigSet = false };
            }
            saved.Saved = progress.Bind("Host Unlocks", scope, "", "Saved Bazaar unlocks for this host profile and scope.");
            foreach (var record in saved.Saved.Value.Split(';')) {
                var parts = record.Split('|');
                for (int i = 1; i < parts.Length; i++) AddUnlock(saved.Slots, parts[0], parts[i]);
            }
        }
        /// <summary>
        /// Writes every slot record back into the scope's entry and saves the file, logging a
        /// warning if saving fails.
        /// </summary>
        private static void SaveHostUnlocks(HostProgress saved) {
            if (saved.Saved == null) return;
            var records = new List<string>();
            foreach (var slot in saved.Slots) records.Add(slot.Key + "|" + string.Join("|", slot.Value));
            saved.Saved.Value = string.Join(";", records);
            try { progress.Save(); }
            catch (Exception e) { Log.Warning("Could not save Bazaar unlock progress: " + e.Message); }
        }

        /// <summary>
        /// On a win, or a result with the unknown token, clears the saved EveryRunWin record for
        /// the current profile whatever the current mode is. In-memory run grants are cleared only
        /// when EveryRunWin is selected.
        /// </summary>
        private static void OnServerGameOver(Run run, GameEndingDef ending) {
            if (!NetworkServer.active || !ending || (!ending.isWin && ending.endingTextToken != "GAME_RESULT_UNKNOWN")) return;
            var saved = GetHostProgress(ResetWhen.EveryRunWin, run);
            if (saved != null && saved.Slots.Count > 0) { saved.Slots.Clear(); SaveHostUnlocks(saved); }
            if (Config.ConfigManager.Get(resetWhen) == ResetWhen.EveryRunWin) runUnlocks.Clear();
        }
    }
}
