/*
 * Adds configured interactables to vanilla stages on the server once the scene director has
 * populated a map. Callers build a Settings object from config entries and pass it to Register
 * with a spawn callback; the first registration hooks the post-populate and scene-unload events.
 * When a matching scene finishes populating, AfterPopulate rolls each enabled feature for that map
 * once, and all of them share one generator seeded from the stage RNG. SpawnPrinter and
 * SpawnCompulsionShrine both go through Spawn, which computes a ground-snapped pose, instantiates
 * the prefab and network-spawns it. Addressable lookups load synchronously and are cached in
 * static dictionaries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Config;
using RoR2;
using RoR2.ExpansionManagement;
using Tweaks.DebugStuff;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Tweaks.Stages
{
    /// <summary>
    /// Small, scene-scoped utilities for adding server-authoritative content to
    /// vanilla maps. Features are configured with explicit world coordinates so
    /// authors can place them where appropriate.
    /// </summary>
    internal static class StageFeatureSpawnHelper
    {
        /// <summary>
        /// Holds the config entries for one feature. Bind and BindPrinter fill every entry;
        /// BindRandom sets only Enabled and Chance; RegisterScene sets none. GetPlacement and Spawn
        /// read the position, facing and ground entries, so they need Settings made by Bind or
        /// BindPrinter.
        /// </summary>
        internal sealed class Settings
        {
            internal string SceneName;
            internal string Name;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<bool> SnapToGround;
            internal ConfigEntry<bool> AlignToGround;
            internal ConfigEntry<bool> SpawnWithCommand;
            internal ConfigEntry<float> Chance;
            internal ConfigEntry<float> X;
            internal ConfigEntry<float> Y;
            internal ConfigEntry<float> Z;
            internal ConfigEntry<float> ForwardX;
            internal ConfigEntry<float> ForwardZ;
            internal ConfigEntry<float> HeightOffset;
            internal ConfigEntry<float> GroundSearchDistance;

            /// <summary>
            /// Reads the three entries each time it is accessed, so config edits take effect on the
            /// next visit.
            /// </summary>
            internal Vector3 Position => new Vector3(
                Config.ConfigManager.Get(X),
                Config.ConfigManager.Get(Y),
                Config.ConfigManager.Get(Z));
        }

        /// <summary>
        /// Pairs a feature's settings with the callback that AfterPopulate invokes for it.
        /// </summary>
        private sealed class Feature
        {
            internal Settings Settings;
            internal Action<Settings, Xoroshiro128Plus> Spawn;
        }

        /// <summary>
        /// Every registered feature, in registration order. AfterPopulate walks this list in order,
        /// so that order fixes which feature draws from the shared generator first.
        /// </summary>
        private static readonly List<Feature> Features = new List<Feature>();
        /// <summary>
        /// Makes sure the event handlers are attached only once, however many features register.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Handles of scenes already processed. Removing a handle on unload lets a later visit to
        /// the same map get a fresh pass.
        /// </summary>
        private static readonly HashSet<int> CompletedScenes = new HashSet<int>();

        /// <summary>
        /// Binds only the Enabled and Spawn Chance keys. The caller's callback must choose its own
        /// placement, because the position entries stay null.
        /// </summary>
        internal static Settings BindRandom(string section, string sceneName, string name)
        {
            return new Settings
            {
                SceneName = sceneName,
                Name = name,
                Enabled = Config.ConfigManager.BindBool(section, "Enabled", true, "Enable " + name + " changes."),
                Chance = Percent(section, "Spawn Chance (%)", 100f, "Chance to guarantee at least one " + name + ".")
            };
        }

        /// <summary>
        /// Every key goes in the given section under fixed key names, so each feature needs a
        /// section of its own. The ground search distance is not a parameter: it defaults to 12 and
        /// is limited to 0.1–100.
        /// </summary>
        internal static Settings Bind(string section, string sceneName, string name,
            float x, float y, float z, float forwardX = 0f, float forwardZ = 1f,
            float heightOffset = 0f, bool snapToGround = true, bool alignToGround = true)
        {
            return new Settings
            {
                SceneName = sceneName,
                Name = name,
                Enabled = Config.ConfigManager.BindBool(section, "Enabled", true,
                    "Enable this fixed stage feature on every visit to this map."),
                Chance = Percent(section, "Spawn Chance (%)", 100f, "Chance per visit: 0 never spawns; 100 always spawns."),
                X = Config.ConfigManager.Bind(section, "Position X", x, "World-space X position."),
                Y = Config.ConfigManager.Bind(section, "Position Y", y, "World-space Y position, also used to choose the nearest ground surface."),
                Z = Config.ConfigManager.Bind(section, "Position Z", z, "World-space Z position."),
                ForwardX = Config.ConfigManager.Bind(section, "Forward X", forwardX, "Horizontal facing vector X. Terrain alignment supplies the slope rotation."),
                ForwardZ = Config.ConfigManager.Bind(section, "Forward Z", forwardZ, "Horizontal facing vector Z. Both zero uses world forward."),
                SnapToGround = Config.ConfigManager.BindBool(section, "Snap To Ground", snapToGround,
                    "Move the feature to the ground nearest the configured height."),
                AlignToGround = Config.ConfigManager.BindBool(section, "Align To Ground", alignToGround,
                    "Tilt the feature to match the ground. Disable to keep it upright."),
                HeightOffset = Config.ConfigManager.Bind(section, "Height Offset", heightOffset,
                    "World-space vertical offset added after ground snapping (or to Position Y when snapping is disabled)."),
                GroundSearchDistance = Config.ConfigManager.Bind(section, "Ground Search Distance", 12f,
                    new BepInEx.Configuration.ConfigDescription(
                        "Search this far above and below Position Y for ground. The surface closest to Position Y is used to avoid snapping to overhead floors.",
                        new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 100f))),
            };
        }

        internal static Settings BindPrinter(string section, string sceneName, string name,
            float x, float y, float z, float forwardX = 0f, float forwardZ = 1f, float heightOffset = 0f)
        {
            // Adds one extra key on top of the plain binding. It defaults to false, which keeps
            // the printer away whenever Command is active.
            Settings settings = Bind(section, sceneName, name, x, y, z, forwardX, forwardZ, heightOffset);
            settings.SpawnWithCommand = Config.ConfigManager.BindBool(section, "Spawn With Command", false,
                "Allow this fixed printer to spawn while the Artifact of Command is enabled.");
            return settings;
        }

        /// <summary>
        /// Binds a float that the config system limits to 0–100, the range that Roll expects.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> Percent(string section, string key, float value, string description)
        {
            return Config.ConfigManager.Bind(section, key, value, new BepInEx.Configuration.ConfigDescription(
                description, new BepInEx.Configuration.AcceptableValueRange<float>(0f, 100f)));
        }

        internal static bool Roll(float chance, Xoroshiro128Plus rng)
        {
            // Clamping does not remove NaN. NaN fails the chance > 0 test, so a NaN chance never
            // passes.
            chance = Mathf.Clamp(chance, 0f, 100f);
            // At 0 or 100 the result is decided without drawing from rng. For 25 it passes when
            // the next float is below 0.25. Only rolls in between advance the shared sequence.
            return chance > 0f && !float.IsNaN(chance) && (chance >= 100f || rng.nextNormalizedFloat < chance / 100f);
        }

        internal static void RegisterScene(string sceneName, string name, Action<Xoroshiro128Plus> spawn)
        {
            // With Enabled and Chance left null, AfterPopulate skips both checks, so this feature
            // runs on every qualifying visit.
            Register(new Settings { SceneName = sceneName, Name = name },
                delegate (Settings _, Xoroshiro128Plus rng) { spawn(rng); });
        }

        internal static void Register(Settings settings, Action<Settings, Xoroshiro128Plus> spawn)
        {
            Features.Add(new Feature { Settings = settings, Spawn = spawn });
            // Attaching the handlers is deferred to the first registration. There is no matching
            // removal, so features stay registered for the process lifetime.
            if (registered) return;
            registered = true;
            SceneDirector.onPostPopulateSceneServer += AfterPopulate;
            SceneManager.sceneUnloaded += delegate (Scene scene) { CompletedScenes.Remove(scene.handle); };
        }

        private static void AfterPopulate(SceneDirector director)
        {
            // Runs only on the server during an active run. Clients never spawn these features
            // themselves; they receive them through NetworkServer.Spawn.
            if (!NetworkServer.active || !Run.instance || !director) return;
            Scene scene = director.gameObject.scene;
            // This guard stops a second populate event for the same loaded scene from spawning
            // everything again.
            if (!scene.IsValid() || !scene.isLoaded || CompletedScenes.Contains(scene.handle)) return;
            // Maps with no registered feature leave stageRng untouched and are not marked as
            // completed.
            if (!Features.Exists(delegate (Feature feature) { return feature.Settings.SceneName == scene.name; })) return;

            if (!SpawnRequirements.SceneAllowed(SceneCatalog.FindSceneDef(scene.name))) return;

            // The scene is marked before any spawn runs, so a feature that throws is not retried
            // on this visit.
            CompletedScenes.Add(scene.handle);
            // Takes one value from the stage RNG to seed a private generator. Feature rolls
            // therefore do not consume the run's own stage sequence beyond that single draw.
            Xoroshiro128Plus random = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
            // Brings physics in line with objects the director just placed, so placement raycasts
            // see them.
            Physics.SyncTransforms();
            foreach (Feature feature in Features)
            {
                Settings settings = feature.Settings;
                // Skips features for other maps, features whose Enabled entry is off, and features
                // that lose their chance roll. Null entries count as passing.
                if (settings.SceneName != scene.name
                    || (settings.Enabled != null && !Config.ConfigManager.Get(settings.Enabled))
                    || (settings.Chance != null && !Roll(Config.ConfigManager.Get(settings.Chance), random))) continue;
                // Each spawn is isolated: a throw is logged as a warning and the remaining
                // features still run.
                try { feature.Spawn(settings, random); }
                catch (Exception ex)
                {
                    RaldaLio.Log.Warning("Stage feature failed: " + settings.Name
                        + " on " + scene.name + ": " + ex);
                }
            }
        }

        internal static bool IsStageOneMap(Scene scene)
        {
            // Looks up the scene definition from the scene itself first and falls back to a name
            // lookup. The result must be a stage with stageOrder 1 that SpawnRequirements also
            // allows.
            SceneDef def = SceneCatalog.GetSceneDefFromScene(scene);
            if (!def) def = SceneCatalog.FindSceneDef(scene.name);
            return def && def.sceneType == SceneType.Stage
                && def.stageOrder == 1 && SpawnRequirements.SceneAllowed(def);
        }

        internal static bool ExpansionEnabled(ExpansionDef expansion)
        {
            // Returns false with no active run or a null expansion.
            return Run.instance && expansion && Run.instance.IsExpansionEnabled(expansion);
        }

        /// <summary>
        /// Caches expansion definitions by address. A load that throws leaves no entry behind, so
        /// the next call tries again.
        /// </summary>
        private static readonly Dictionary<string, ExpansionDef> Expansions =
            new Dictionary<string, ExpansionDef>();

        internal static bool ExpansionEnabled(string address)
        {
            if (!Run.instance) return false;
            ExpansionDef expansion;
            if (!Expansions.TryGetValue(address, out expansion))
            {
                try
                {
                    // Blocks until the asset has loaded. A null result is cached, and for null
                    // ExpansionEnabled returns false.
                    expansion = Addressables.LoadAssetAsync<ExpansionDef>(address).WaitForCompletion();
                    Expansions[address] = expansion;
                }
                catch (Exception ex)
                {
                    RaldaLio.Log.Warning("Stage feature could not load expansion " + address + ": " + ex.Message);
                    return false;
                }
            }
            return ExpansionEnabled(expansion);
        }

        internal static bool PrefabAllowed(GameObject prefab, string address = null)
        {
            // Checks the server, run and prefab first. Then the address passes through
            // SpawnRequirements, and after that every expansion requirement on the prefab or its
            // children, inactive ones included, must be enabled.
            if (!NetworkServer.active || !Run.instance || !prefab) return false;
            if (address != null && !SpawnRequirements.AddressAllowed(address)) return false;
            foreach (ExpansionRequirementComponent requirement
                     in prefab.GetComponentsInChildren<ExpansionRequirementComponent>(true))
                if (requirement.requiredExpansion && !ExpansionEnabled(requirement.requiredExpansion)) return false;
            return true;
        }

        internal static GameObject LoadPrefab(string address)
        {
            GameObject cached;
            // The Unity truth test also throws out cached entries whose asset has been destroyed,
            // so they are loaded again.
            if (Prefabs.TryGetValue(address, out cached) && cached) return cached;
            GameObject prefab = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            // A missing prefab throws rather than returning null. Inside AfterPopulate that ends
            // up as a logged warning for the feature.
            if (!prefab) throw new InvalidOperationException("Prefab not found: " + address);
            Prefabs[address] = prefab;
            return prefab;
        }

        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, SpawnCard> SpawnCards = new Dictionary<string, SpawnCard>();

        internal static SpawnCard LoadSpawnCard(string assetName)
        {
            SpawnCard cached;
            // Results are cached under the requested name, not under the catalogue key that
            // matched.
            if (SpawnCards.TryGetValue(assetName, out cached) && cached) return cached;
            // Accepts the bare name, the name with .asset, or any path ending in /name.asset, all
            // case-insensitively. For example, iscShrineCompulsion matches a key ending
            // /iscShrineCompulsion.asset.
            string suffix = "/" + assetName + ".asset";
            foreach (UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locator
                     in Addressables.ResourceLocators)
            {
                foreach (object rawKey in locator.Keys)
                {
                    string key = rawKey as string;
                    if (key == null || (!key.Equals(assetName, StringComparison.OrdinalIgnoreCase)
                        && !key.Equals(assetName + ".asset", StringComparison.OrdinalIgnoreCase)
                        && !key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))) continue;
                    // Every matching key is loaded synchronously until one yields a card with a
                    // prefab. That first usable card wins.
                    SpawnCard card = Addressables.LoadAssetAsync<SpawnCard>(rawKey).WaitForCompletion();
                    if (!card || !card.prefab) continue;
                    SpawnCards[assetName] = card;
                    return card;
                }
            }
            // Reached only after every locator key has been scanned without a usable match.
            throw new InvalidOperationException("Could not resolve " + assetName + ".asset in the address catalogue.");
        }
        /// <summary>Compute the world pose for a stage-feature placement.</summary>
        internal static void GetPlacement(Settings settings, out Vector3 position, out Quaternion rotation)
        {
            // The facing vector's Y is fixed at zero, and ForwardX and ForwardZ supply only the
            // horizontal heading.
            GetPlacement(settings.Name, settings.Position,
                new Vector3(Config.ConfigManager.Get(settings.ForwardX), 0f, Config.ConfigManager.Get(settings.ForwardZ)),
                Config.ConfigManager.Get(settings.SnapToGround),
                Config.ConfigManager.Get(settings.AlignToGround),
                Config.ConfigManager.Get(settings.HeightOffset),
                Config.ConfigManager.Get(settings.GroundSearchDistance),
                out position, out rotation);
        }

        /// <summary>
        /// Compute a ground-aligned world pose from explicit placement values.
        /// </summary>
        internal static void GetPlacement(string name, Vector3 configuredPosition,
            Vector3 facing, bool snapToGround, bool alignToGround, float heightOffset,
            float groundSearchDistance, out Vector3 position, out Quaternion rotation)
        {
            // Syncing here keeps raycasts correct even when this overload is called outside
            // AfterPopulate.
            Physics.SyncTransforms();
            position = configuredPosition;
            Vector3 normal = Vector3.up;
            if (snapToGround || alignToGround)
            {
                // Clamping the radius again covers callers that bypass the config range. A single
                // ray spans configured Y ± radius: with Y = 50 and radius 12, it runs from 62 down
                // to 38.
                float radius = Mathf.Clamp(groundSearchDistance, 0.1f, 100f);
                RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * radius,
                    Vector3.down, radius * 2f, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore);
                int best = -1;
                float bestDistance = float.PositiveInfinity;
                for (int i = 0; i < hits.Length; i++)
                {
                    // Hits whose normal has a Y component below 0.2 are ignored; these are walls,
                    // very steep slopes and undersides.
                    if (hits[i].normal.y < 0.2f) continue;
                    // Prefer the surface the feature is intended to stand on,
                    // not a higher floor or platform encountered on the ray.
                    float distance = Mathf.Abs(hits[i].point.y - position.y);
                    // Among hits at 58 and 47 with Y = 50, the hit at 47 wins, because it is 3
                    // away instead of 8.
                    if (distance < bestDistance) { best = i; bestDistance = distance; }
                }
                // Snap and align are applied independently. Alignment alone keeps the configured
                // point and only tilts the object.
                if (best >= 0)
                {
                    if (snapToGround) position = hits[best].point;
                    if (alignToGround) normal = hits[best].normal.normalized;
                }
                else RaldaLio.Log.Warning("Interactable " + name + ": no ground near "
                    + position + "; using the configured position and upright rotation.");
            }
            // The offset is added whether or not snapping succeeded, so it is relative to the
            // ground or to Position Y.
            position += Vector3.up * heightOffset;
            Vector3 forward = new Vector3(facing.x, 0f, facing.z);
            // A facing of (0, 0) falls back to world forward.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            // Projecting onto the ground plane makes the heading follow the slope, so LookRotation
            // receives a forward perpendicular to the up vector.
            forward = Vector3.ProjectOnPlane(forward, normal);
            // Guards against the projection collapsing to zero, which would leave LookRotation
            // without a usable forward.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.ProjectOnPlane(Vector3.right, normal);
            rotation = Quaternion.LookRotation(forward.normalized, normal);
        }

        internal static GameObject Spawn(Settings settings, GameObject prefab,
            Action<GameObject> configure = null)
        {
            // Returns null without any placement work when the prefab fails its expansion or
            // server checks.
            if (!PrefabAllowed(prefab)) return null;
            Vector3 position; Quaternion rotation;
            GetPlacement(settings, out position, out rotation);
            GameObject instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                instance.name = "melreVex_StageFeature_" + settings.Name;
                // The callback runs before NetworkServer.Spawn, so its changes are part of the
                // state clients first receive.
                if (configure != null) configure(instance);
                // Uses the X entry's config section as the editor key, so this needs Settings with
                // a bound X.
                InteractablePlacementEditor.Register(instance, settings.Name,
                    settings.X.Definition.Section, false);
                NetworkServer.Spawn(instance);
                RaldaLio.Log.Info("Stage feature spawned " + settings.Name
                    + " on " + settings.SceneName + " at " + position);
                return instance;
            }
            catch { if (instance) UnityEngine.Object.Destroy(instance); throw; }
        }

        /// <summary>Spawn an exact printer tier at a configured fixed point.</summary>
        internal static void SpawnPrinter(Settings settings, string address, ItemTier tier)
        {
            // While Command is active, the printer spawns only if SpawnWithCommand exists and is
            // on. Settings from plain Bind have it null and are skipped.
            if (SpawnRequirements.CommandActive && (settings.SpawnWithCommand == null
                || !Config.ConfigManager.Get(settings.SpawnWithCommand))) return;
            if (!SpawnRequirements.AddressAllowed(address)
                || !SpawnRequirements.PrinterTierAvailable(tier)) return;
            // The callback throws when the prefab is not a printer, and Spawn then destroys the
            // instance.
            Spawn(settings, LoadPrefab(address), delegate(GameObject instance)
            {
                ShopTerminalBehavior shop = instance.GetComponent<ShopTerminalBehavior>();
                PurchaseInteraction purchase = instance.GetComponent<PurchaseInteraction>();
                if (!shop || !purchase)
                    throw new InvalidOperationException("Printer lacks its shop or purchase component.");
                // The drop table is cleared and the tier set directly, so the terminal's item
                // comes from the requested tier.
                shop.dropTable = null; shop.itemTier = tier;
                // Every printer costs one item. The item tier decides the cost type: Tier2 takes a
                // green item, Tier3 a red, Boss a boss item, and every other tier a white.
                purchase.cost = 1;
                purchase.costType = tier == ItemTier.Tier2 ? CostTypeIndex.GreenItem
                    : tier == ItemTier.Tier3 ? CostTypeIndex.RedItem
                    : tier == ItemTier.Boss ? CostTypeIndex.BossItem
                    : CostTypeIndex.WhiteItem;
            });
        }

        /// <summary>Spawn the Compulsion shrine at a fixed point.</summary>
        internal static void SpawnCompulsionShrine(Settings settings)
        {
            // Both types are found by name through reflection in the game assembly. A build that
            // lacks them throws, and AfterPopulate logs that as a warning.
            Type dlcContent = typeof(Run).Assembly.GetType("RoR2.DLC4Content");
            Type behaviourType = typeof(Run).Assembly.GetType("RoR2.ShrineCompulsionBehaviour");
            if (dlcContent == null || behaviourType == null)
                throw new InvalidOperationException("This game build does not contain the Compulsion shrine.");
            ExpansionDef dlc4 = RaldaLio.ReflectionTools
                .Field(dlcContent, "DLC4")?.GetValue(null) as ExpansionDef;
            // A missing DLC4 field or a null value counts as not enabled, so the method returns
            // without spawning.
            if (!ExpansionEnabled(dlc4)) return;
            GameObject prefab = LoadSpawnCard("iscShrineCompulsion").prefab;
            // Checks that the card found by name really carries the shrine behaviour before
            // spawning it.
            if (!prefab.GetComponent(behaviourType))
                throw new InvalidOperationException("Compulsion shrine spawn card has an unexpected prefab.");
            Spawn(settings, prefab, delegate(GameObject instance)
            {
                PurchaseInteraction purchase = instance.GetComponent<PurchaseInteraction>();
                // Only money costs are scaled. They are scaled by the run's difficulty and set
                // through Networkcost so clients receive the new value.
                if (purchase && purchase.costType == CostTypeIndex.Money)
                    purchase.Networkcost = Run.instance.GetDifficultyScaledCost(purchase.cost);
            });
        }
    }
}
