/*
 * Adds a Bazaar interactable, the Hallowed Pool, that displays a random item and, when paid with
 * Hex-tier items, bans that item for the rest of the run. The pool is a networked clone of a lunar
 * cauldron, marked with PoolOffer. The server picks offers in SetOffer, takes the cost in
 * BeforePurchase, then runs AnimateBanish while clients animate the display in
 * PoolOffer.LateUpdate from the synced purchased flag. Bans are kept per Run; Ban strips the item
 * from the run's drop lists and rerolls shops, distributors and pickers already in the world. The
 * Harmony prefixes and postfixes then swap banned results for same-tier alternatives wherever loot
 * is made or granted, except pickups from authored spawners, which thread-static depth counters
 * mark as fixed.
 */
using BepInEx.Configuration;
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using RaldaLio;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;

namespace Tweaks.Bazaar
{
    internal static class HallowedPool
    {
        const string Section = "Bazaar - 05 Extra Interactables - Hallowed Pool";
        const string CauldronPath = "RoR2/Base/LunarCauldrons/LunarCauldron, RedToWhite Variant.prefab";
        const string PoolPath = "RoR2/Base/ShrineCleanse/ShrineCleanse.prefab";
        const string NameToken = "MELREVEX_HALLOWED_POOL_NAME";
        const string ContextToken = "MELREVEX_HALLOWED_POOL_CONTEXT";
        /// <summary>
        /// Shop terminals play this sound from UpdatePickupDisplayAndAnimations;
        /// ReplaceShutterSound matches this exact literal to silence it for pools.
        /// </summary>
        const string TerminalShutterSound = "Play_UI_tripleChestShutter";
        const string HallowingAcceptSound = "Play_DLC4_Inter_CurseShrine_Accept";
        /// <summary>
        /// The server coroutine waits this long before clearing the displayed item, and clients use
        /// it as the length of the sink animation, so both sides stay in step.
        /// </summary>
        const float SinkDuration = 0.55f;
        const float EmptyDuration = 0.4f;
        const float RiseDuration = 0.6f;
        /// <summary>
        /// Local-space distance the item display drops when fully sunk; at that point its scale is
        /// also reduced to 15%.
        /// </summary>
        const float DisplayTravel = 0.85f;
        /// <summary>
        /// Ban data for one run. Depleted holds the drop lists that bans emptied, so they get a
        /// scrap fallback. List does not override Equals, so membership here is by list reference.
        /// </summary>
        class BanState
        {
            internal readonly HashSet<ItemIndex> Items = new();
            internal readonly HashSet<List<PickupIndex>> Depleted = new();
        }
        /// <summary>
        /// One weighted source for pool offers. Pool returns the run's live list, so bans removed
        /// from that list also stop it from being offered.
        /// </summary>
        class PoolWeight
        {
            internal Func<Run, List<PickupIndex>> Pool;
            internal ConfigEntry<float> Weight;
        }
        /// <summary>
        /// Marker component added to the pool prefab. The patches check for it to tell pools from
        /// ordinary terminals. On clients it tints the cauldron and animates the item display.
        /// </summary>
        sealed class PoolOffer : MonoBehaviour
        {
            ShopTerminalBehavior terminal;
            PickupDisplay display;
            Vector3 restPosition, restScale;
            PickupIndex previousPickup;
            /// <summary>
            /// Starts above every duration, so SmoothStep clamps to 1 and the display stays at rest
            /// until a transition resets the timer.
            /// </summary>
            float animationTime = 1f;
            /// <summary>
            /// Holds the previous frame's purchased flag, so LateUpdate can spot the frames where
            /// the flag rises or falls.
            /// </summary>
            bool swapping;
            void Start()
            {
                terminal = GetComponent<ShopTerminalBehavior>();
                display = terminal.pickupDisplay;
                // The display may be missing. Every use of it below is guarded, so renderers,
                // lights and particles are all recoloured when it is.
                if (display)
                {
                    restPosition = display.transform.localPosition;
                    restScale = display.transform.localScale;
                }
                // Recording the starting pickup means an offer that exists when the object spawns
                // does not trigger the rise animation.
                previousPickup = terminal.CurrentPickup().pickupIndex;
                var lead = new Color(.16f, .4f, .24f, 1);
                var emission = new Color(.004f, .025f, .01f, 1);
                // The property block is read from each renderer before the colours are set, so
                // existing overrides are kept. Four colour names are set, so whichever of them a
                // material's shader reads picks up the green.
                var tint = new MaterialPropertyBlock();
                foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers under the item display are skipped so the offered item keeps its
                    // own colours.
                    if (display && renderer.transform.IsChildOf(display.transform)) continue;
                    renderer.GetPropertyBlock(tint);
                    tint.SetColor("_Color", lead);
                    tint.SetColor("_TintColor", lead);
                    tint.SetColor("_EmColor", emission);
                    tint.SetColor("_EmissionColor", emission);
                    renderer.SetPropertyBlock(tint);
                }
                foreach (var light in GetComponentsInChildren<Light>(true))
                    if (!display || !light.transform.IsChildOf(display.transform)) light.intensity *= .2f;
                foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (display && system.transform.IsChildOf(display.transform)) continue;
                    var main = system.main;
                    main.startColor = new Color(.1f, .28f, .15f, .5f);
                }
            }
            void LateUpdate()
            {
                // Runs wherever a client is active, the host included. The dedicated server does
                // not animate.
                if (!NetworkClient.active) return;
                // The server sets this through SetHasBeenPurchased in AnimateBanish, and it
                // reaches clients as the synced flag.
                var hallowing = terminal.NetworkhasBeenPurchased;
                var pickup = terminal.CurrentPickup().pickupIndex;
                // Rising edge of the purchased flag: restart the timer for the sink and play the
                // accept sound once.
                if (hallowing && !swapping)
                {
                    animationTime = 0;
                    Util.PlaySound(HallowingAcceptSound, gameObject);
                }
                // The rise restarts when an item appears after an empty display, or when the flag
                // drops in the same frame the pickup changes. While the pool is hallowing the rise
                // is never started.
                if (!hallowing && pickup != PickupIndex.none && (previousPickup == PickupIndex.none || (swapping && pickup != previousPickup))) animationTime = 0;
                swapping = hallowing;
                previousPickup = pickup;
                // With no pickup shown, the transform is left wherever the sink ended.
                if (!display || pickup == PickupIndex.none) return;
                var duration = hallowing ? SinkDuration : RiseDuration;
                var progress = Mathf.SmoothStep(0, 1, animationTime / duration);
                // blend 0 is rest and 1 is fully sunk. Example while hallowing at animationTime
                // 0.275: 0.275/0.55 = 0.5, SmoothStep gives 0.5, so the display sits 0.425 lower
                // at 0.575 scale. While rising, the same blend comes at 0.3 of 0.6 seconds.
                var blend = hallowing ? progress : 1 - progress;
                display.transform.localPosition = restPosition - Vector3.up * (DisplayTravel * blend);
                display.transform.localScale = restScale * Mathf.Lerp(1, .15f, blend);
                // The timer advances after the pose is applied, so the first frame after a reset
                // shows the start pose.
                animationTime += Time.deltaTime;
            }
        }
        /// <summary>
        /// Marks droplets and pickups from authored spawners so filtering and grant replacement
        /// leave them alone.
        /// </summary>
        class FixedPickup : MonoBehaviour { }
        /// <summary>
        /// Keyed weakly by Run: a new run starts with no bans, and a finished run's state is not
        /// kept alive by this table.
        /// </summary>
        static readonly ConditionalWeakTable<Run, BanState> bans = new();
        static readonly List<PoolWeight> weights = new();
        /// <summary>
        /// Resolved by name and may be null. FilterPicker checks for that before using it.
        /// </summary>
        static readonly Type eggController = typeof(Run).Assembly.GetType("RoR2.LemurianEggController");
        static ConfigEntry<int> hexCost;
        static BazaarSpawnHelper.Settings first, second, third;
        static FieldInfo availablePickupsChanged, basicSelector;
        static GameObject prefab, useEffect;
        /// <summary>
        /// AfterStageStart can fire more than once for one stage; this stops pools being spawned
        /// twice.
        /// </summary>
        static Stage lastStage;
        /// <summary>
        /// Makes sure the missing-event warning in Ban is logged only once.
        /// </summary>
        static bool logged;
        /// <summary>
        /// Each thread has its own counters. fixedSpawnDepth is above zero while an authored
        /// spawner or a fixed droplet is working, fixedGrantDepth while a fixed pickup grants its
        /// item, and rolling while FilterSingleDrop rerolls a table.
        /// </summary>
        [ThreadStatic] static int fixedSpawnDepth, fixedGrantDepth, rolling;
        internal static void Init()
        {
            // The cost is clamped to 1–999. Spawn reads it onto each pool, so pools already in the
            // world keep the cost they spawned with.
            hexCost = Config.ConfigManager.Bind(Section, "Hexes Required To Banish", 1, new ConfigDescription("Number of Hexes a Hallowed Pool consumes to banish its displayed item.", new AcceptableValueRange<int>(1, 999)), false);
            first = BazaarSpawnHelper.Bind(Section + " - First", "Hallowed Pool 1", null, 100, -134.04f, -25.68f, -28.17f, .57f, 0, .82f, false, false, 0, "-146.643326, -24.5425, -22.1489, 0, 33.44354, 0");
            second = BazaarSpawnHelper.Bind(Section + " - Second", "Hallowed Pool 2", null, 50, -142.77f, -24.82f, -22.68f, .47f, 0, .88f, false, false, 0, "-143.291489, -25.4653568, -14.9951906, 0, 108.443542, 0");
            Config.ConfigManager.ReadRetiredValue(Section + " - First", "Align To Wall", true);
            Config.ConfigManager.ReadRetiredValue(Section + " - Second", "Align To Wall", true);
            third = BazaarSpawnHelper.BindFormerUnlockOnly("Hallowed Pool 3", null, -144.67f, -24.26f, -24.72f, .95f, 0, -.31f, "-146.1788, -25.0921783, -18.019186, 0, 73.07233, 0");
            // Defaults give Common 50, Uncommon 35 and Legendary 15. Every other pool starts at 0,
            // and SetOffer skips any pool whose weight is 0 or less.
            Weight("Common", 50, run => run.availableTier1DropList);
            Weight("Uncommon", 35, run => run.availableTier2DropList);
            Weight("Legendary", 15, run => run.availableTier3DropList);
            Weight("Boss", 0, run => run.availableBossDropList);
            Weight("Lunar", 0, run => run.availableLunarItemDropList);
            Weight("Void Common", 0, run => run.availableVoidTier1DropList);
            Weight("Void Uncommon", 0, run => run.availableVoidTier2DropList);
            Weight("Void Legendary", 0, run => run.availableVoidTier3DropList);
            Weight("Void Boss", 0, run => run.availableVoidBossDropList);
            Weight("Meal", 0, run => run.availableFoodTierDropList);
            Weight("Hallowed", 0, run => run.availableCursedTierDropList);
            Weight("Hex", 0, run => run.availableHexTierDropList);
            Weight("Page", 0, run => run.availablePageTierDropList);
            Weight("Power Shape", 0, run => run.availablePowerShapeItemsDropList);
            LanguageAPI.Add(NameToken, "Hallowed Pool");
            LanguageAPI.Add(ContextToken, "Banish the displayed item");
            // Two field names are tried. If neither resolves, Ban cannot raise the event and logs
            // a single warning instead.
            availablePickupsChanged = ReflectionTools.Field(typeof(Run), "onAvailablePickupsModified") ?? ReflectionTools.Field(typeof(Run), "m_onAvailablePickupsModified");
            basicSelector = ReflectionTools.Field(typeof(BasicPickupDropTable), "selector");
            // The prefab is built from game assets, so it waits until the application has finished
            // loading.
            RoR2Application.onLoad += PreparePrefab;
            BazaarSpawnHelper.Register(typeof(HallowedPool), nameof(HallowedPool), nameof(AfterStageStart));
            var harmony = new Harmony("quameTia.sybeVia.Bazaar.HallowedPool");
            // Both cost-string builders are patched so singular Hex text appears in plain and
            // styled cost labels alike.
            Patch(harmony, typeof(CostTypeDef), nameof(CostTypeDef.BuildCostString), "BeforeHexCostText", "AfterHexCostText", null, new[] { typeof(int), typeof(StringBuilder) });
            Patch(harmony, typeof(CostTypeDef), nameof(CostTypeDef.BuildCostStringStyled), "BeforeHexCostText", "AfterHexCostText", null, new[] { typeof(int), typeof(StringBuilder), typeof(bool), typeof(bool) });
            // Pools replace the purchase logic entirely. Other interactables pass through to the
            // original method.
            Patch(harmony, typeof(PurchaseInteraction), nameof(PurchaseInteraction.OnInteractionBegin), nameof(BeforePurchase));
            harmony.Patch(ReflectionTools.Method(typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.UpdatePickupDisplayAndAnimations)),
                transpiler: new(typeof(HallowedPool), nameof(ReplaceShutterSound)));
            // A rebuilt drop table would bring banned items back, so the ban filter runs again
            // afterwards.
            Patch(harmony, typeof(Run), nameof(Run.BuildDropTable), null, nameof(AfterBuildDropTable));
            Patch(harmony, typeof(Run), nameof(Run.EnableItemDrop), nameof(BeforeEnableDrop));
            Patch(harmony, typeof(CraftableCatalog), nameof(CraftableCatalog.FilterByEntitlement), null, nameof(FilterCraftingRecipes));
            Patch(harmony, typeof(CraftingController), nameof(CraftingController.OnConfirmServer), nameof(BeforeCraftingConfirm));
            var meal = typeof(Run).Assembly.GetType("RoR2.MealPrepController");
            // Runs first so a banned meal reward is refused before other patches act on the order.
            if (meal != null) harmony.Patch(ReflectionTools.Method(meal, "BeginCookingServer"), new(typeof(HallowedPool), nameof(BeforeMealOrder)) { priority = Priority.First });
            Patch(harmony, typeof(PickupDropTable), nameof(PickupDropTable.GeneratePickup), null, nameof(FilterSingleDrop));
            // The prefix records the list length so the postfix only touches entries this call
            // appended.
            Patch(harmony, typeof(PickupDropTable), nameof(PickupDropTable.GenerateDistinctPickups), nameof(BeforeDistinct), nameof(FilterDistinct));
            Patch(harmony, typeof(PickupDropTable), nameof(PickupDropTable.GenerateDrop), null, nameof(FilterLegacyDrop));
            Patch(harmony, typeof(PickupDropTable), nameof(PickupDropTable.GenerateUniqueDrops), null, nameof(FilterLegacyDrops));
            Patch(harmony, typeof(BasicPickupDropTable), nameof(BasicPickupDropTable.Add), nameof(BeforeBasicAdd), nameof(AfterBasicAdd));
            Patch(harmony, typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.SetPickup), nameof(FilterTerminal));
            // Pools never drop the item they display; they only banish it.
            Patch(harmony, typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.DropPickup), nameof(BeforeTerminalDrop), args: new[] { typeof(bool) });
            Patch(harmony, typeof(PickupDistributorBehavior), nameof(PickupDistributorBehavior.SetPickup), nameof(FilterTerminal));
            Patch(harmony, typeof(PickupPickerController), nameof(PickupPickerController.SetOptionsServer), nameof(FilterPicker));
            // This overload is looked up and patched only when it exists. Priority First lets the
            // replacement happen before other prefixes see the pickup.
            var earlyDroplet = new HarmonyMethod(typeof(HallowedPool), nameof(FilterEarlyDroplet)) { priority = Priority.First };
            var uniquePickupDroplet = ReflectionTools.Method(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet), new[] { typeof(UniquePickup), typeof(Vector3), typeof(Vector3) });
            if (uniquePickupDroplet != null) harmony.Patch(uniquePickupDroplet, earlyDroplet);
            Patch(harmony, typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet), nameof(FilterDroplet), args: new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) });
            Patch(harmony, typeof(PickupDropletController), nameof(PickupDropletController.OnEnable), null, nameof(MarkFixedDroplet));
            // The finalizer lowers the fixed-spawn depth even if InitializePickup throws, so the
            // counter cannot stay raised.
            Patch(harmony, typeof(PickupDropletController), nameof(PickupDropletController.InitializePickup), nameof(BeforeFixedDroplet), null, nameof(EndFixedSpawner));
            // CreatePickup takes its info by reference, so the signature lookup needs the by-ref
            // type.
            Patch(harmony, typeof(GenericPickupController), nameof(GenericPickupController.CreatePickup), nameof(FilterCreatedPickup), nameof(MarkCreatedPickup), null, new[] { typeof(GenericPickupController.CreatePickupInfo).MakeByRefType() });
            Patch(harmony, typeof(GenericPickupController), nameof(GenericPickupController.AttemptGrant), nameof(BeforeGrant), null, nameof(FinishGrant));
            Patch(harmony, typeof(Inventory), nameof(Inventory.GiveItemPermanent), nameof(FilterGrant), null, null, new[] { typeof(ItemIndex), typeof(int) });
            Patch(harmony, typeof(Inventory), nameof(Inventory.GiveItemRented), nameof(FilterGrant), null, null, new[] { typeof(ItemIndex), typeof(int) });
            Patch(harmony, typeof(Inventory), nameof(Inventory.GiveItemTemp), nameof(FilterTempGrant), null, null, new[] { typeof(ItemIndex), typeof(float) });
            Patch(harmony, typeof(Inventory.ItemTransformation), nameof(Inventory.ItemTransformation.TryTransform), nameof(FilterTransformation));
            // An iterator method's body runs in MoveNext of the type named by its
            // IteratorStateMachineAttribute. Patching that MoveNext brackets each resumed step of
            // the spawn coroutine with the fixed-spawn counter.
            var spawnerType = typeof(Run).Assembly.GetType("RoR2.PickupSpawner");
            var coroutine = spawnerType == null ? null : ReflectionTools.Method(spawnerType, "SpawnPickupsCoroutine");
            var stateType = coroutine?.GetCustomAttribute<IteratorStateMachineAttribute>()?.StateMachineType;
            if (stateType != null) Patch(harmony, stateType, "MoveNext", nameof(BeforeFixedSpawner), null, nameof(EndFixedSpawner));
            else Log.Warning("Hallowed Pool could not hook the authored pickup spawner.");
        }
        /// <summary>
        /// Every hook name refers to a static method on this class. A target that cannot be found
        /// is logged and skipped, so the remaining hooks still apply.
        /// </summary>
        static void Patch(Harmony harmony, Type type, string name, string prefix = null, string postfix = null, string finalizer = null, Type[] args = null)
        {
            var method = args == null ? ReflectionTools.Method(type, name) : ReflectionTools.Method(type, name, args);
            if (method == null)
            {
                Log.Warning("Hallowed Pool could not hook " + type.Name + "." + name + ".");
                return;
            }
            harmony.Patch(method,
                prefix: prefix == null ? null : new(typeof(HallowedPool), prefix),
                postfix: postfix == null ? null : new(typeof(HallowedPool), postfix),
                finalizer: finalizer == null ? null : new(typeof(HallowedPool), finalizer));
        }
        static void Weight(string name, float value, Func<Run, List<PickupIndex>> pool)
        {
            weights.Add(new()
            {
                Pool = pool,
                Weight = StageFeatureSpawnHelper.Percent(Section, name + " Pool Weight (%)", value, "Relative chance to select this item pool when it contains a ban target.")
            });
        }
        /// <summary>
        /// Harmony passes the cost as __0 and the builder as __1. The builder's length is recorded
        /// only for a Lepton cost of exactly 1; otherwise the state is null and nothing is changed.
        /// </summary>
        static void BeforeHexCostText(CostTypeDef __instance, int __0, StringBuilder __1, out int? __state) => __state = __0 == 1 && __instance.costTypeIndex == CostTypeIndex.Lepton ? __1?.Length : null;
        static void AfterHexCostText(StringBuilder __1, int? __state)
        {
            // Only text appended by this call, from the recorded length onward, is searched.
            // Earlier contents of the builder are never altered.
            if (__state.HasValue && __1.Length > __state.Value) __1.Replace("Hexes", "Hex", __state.Value, __1.Length - __state.Value);
        }
        /// <summary>
        /// After each load of the shutter sound literal, this pushes the terminal and calls
        /// SelectTerminalSound. That call takes the string and the terminal and leaves its result
        /// as the argument the original code goes on to use.
        /// </summary>
        static IEnumerable<CodeInstruction> ReplaceShutterSound(IEnumerable<CodeInstruction> instructions)
        {
            var selectSound = ReflectionTools.Method(typeof(HallowedPool), nameof(SelectTerminalSound));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, TerminalShutterSound))
                {
                    yield return new(OpCodes.Ldarg_0);
                    yield return new(OpCodes.Call, selectSound);
                }
            }
        }
        static string SelectTerminalSound(string original, ShopTerminalBehavior terminal) => terminal.GetComponent<PoolOffer>() ? null : original;
        /// <summary>
        /// The cleanse shrine is used only for its activation effect, which AnimateBanish plays.
        /// Any failure here leaves prefab null, and AfterStageStart then spawns nothing.
        /// </summary>
        static void PreparePrefab()
        {
            try
            {
                var shrine = StageFeatureSpawnHelper.LoadPrefab(PoolPath);
                useEffect = shrine.GetComponentInChildren<ShrineCleanseBehavior>(true)?.activationEffectPrefab;
                var cauldron = StageFeatureSpawnHelper.LoadPrefab(CauldronPath);
                // The true argument asks R2API to register the clone for networking, so clients
                // can receive spawned pools.
                prefab = PrefabAPI.InstantiateClone(cauldron, "melreVex_HallowedPool", true);
                prefab.AddComponent<PoolOffer>();
                var projector = prefab.GetComponent<RoR2.Hologram.HologramProjector>();
                if (projector) projector.disableHologramRotation = false;
            }
            catch (Exception e)
            {
                Log.Warning("Hallowed Pool prefab could not be prepared: " + e.Message);
            }
        }
        /// <summary>
        /// Server only, Bazaar only, and once per Stage instance. Spawning waits a frame and needs
        /// the DLC4 expansion.
        /// </summary>
        static void AfterStageStart(Stage __instance)
        {
            if (!NetworkServer.active || !BazaarSpawnHelper.InBazaar() || lastStage == __instance) return;
            lastStage = __instance;
            __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
            {
                if (!prefab || !SpawnRequirements.ExpansionEnabled("DLC4")) return;
                Spawn(first);
                Spawn(second);
                Spawn(third);
            }));
        }
        static void Spawn(BazaarSpawnHelper.Settings settings)
        {
            // Each pool rolls its own chance, so a stage may get any number of them from zero to
            // three.
            if (!BazaarSpawnHelper.Roll(settings)) return;
            BazaarSpawnHelper.Spawn(settings, prefab, settings.Name, settings.Position, settings.Forward, instance =>
            {
                var purchase = instance.GetComponent<PurchaseInteraction>();
                var terminal = instance.GetComponent<ShopTerminalBehavior>();
                if (!purchase || !terminal) throw new InvalidOperationException("The pool has no purchase or display component.");
                // The cost is a flat Hex count that ignores difficulty scaling and sale stars.
                purchase.automaticallyScaleCostWithDifficulty = false;
                purchase.NetworkcostType = CostTypeIndex.Lepton;
                purchase.Networkcost = Config.ConfigManager.Get(hexCost);
                purchase.saleStarCompatible = false;
                purchase.NetworkdisplayNameToken = NameToken;
                purchase.NetworkcontextToken = ContextToken;
                // Fresh events replace any availability listeners copied from the cauldron.
                purchase.onSetAvailable = new();
                purchase.onSetUnavailable = new();
                // With self-generation off and no drop table, the terminal shows only what
                // SetOffer gives it.
                terminal.selfGeneratePickup = false;
                terminal.dropTable = null;
                SetOffer(purchase, terminal);
            });
        }
        /// <summary>
        /// Each pool with positive weight that has at least one available, unbanned, non-scrap item
        /// enters a weighted draw, and then an item is picked uniformly from the winning pool.
        /// Example: if only Common 50 and Uncommon 35 have candidates, they win about 58.8% and
        /// 41.2% of the time. Returns false, leaving the pool empty and unavailable, when no pool
        /// qualifies.
        /// </summary>
        static bool SetOffer(PurchaseInteraction purchase, ShopTerminalBehavior terminal, bool enablePurchase = true)
        {
            var run = Run.instance;
            var selection = new WeightedSelection<List<PickupIndex>>();
            foreach (var entry in weights)
            {
                var weight = Config.ConfigManager.Get(entry.Weight);
                if (weight <= 0) continue;
                var candidates = entry.Pool(run).FindAll(index =>
                {
                    // Pickups with no ItemDef, such as equipment, are dropped here.
                    var item = Item(index);
                    return item && run.IsItemAvailable(item.itemIndex) && !IsBanned(item.itemIndex) && !IsScrap(item);
                });
                if (candidates.Count > 0) selection.AddChoice(candidates, weight);
            }
            if (selection.Count == 0)
            {
                terminal.SetPickup(UniquePickup.none);
                purchase.SetAvailable(false);
                return false;
            }
            var pool = selection.Evaluate(run.treasureRng.nextNormalizedFloat);
            terminal.SetPickup(new(pool[run.treasureRng.RangeInt(0, pool.Count)]));
            // AnimateBanish passes false so the new offer cannot be bought until the rise
            // animation ends.
            purchase.SetAvailable(enablePurchase);
            return true;
        }
        /// <summary>
        /// Returning false skips the original interaction. Clients and non-pool interactables
        /// return true and run it as usual.
        /// </summary>
        static bool BeforePurchase(PurchaseInteraction __instance, Interactor activator)
        {
            if (!NetworkServer.active || !__instance.GetComponent<PoolOffer>()) return true;
            if (!activator || __instance.GetInteractability(activator) != Interactability.Available) return false;
            var terminal = __instance.GetComponent<ShopTerminalBehavior>();
            var item = Item(terminal.CurrentPickup().pickupIndex);
            // If the shown item was banned elsewhere in the meantime, the pool rerolls and nothing
            // is charged.
            if (!item || IsBanned(item.itemIndex))
            {
                SetOffer(__instance, terminal);
                return false;
            }
            var body = activator.GetComponent<CharacterBody>();
            var inventory = body ? body.inventory : null;
            if (!inventory) return false;
            var cost = __instance.cost;
            var eligible = new List<ItemIndex>();
            // The price is paid in items of the tier that the Lepton cost type names.
            var tier = CostTypeCatalog.GetCostTypeDef(CostTypeIndex.Lepton).itemTier;
            foreach (var index in inventory.itemAcquisitionOrder)
            {
                var definition = ItemCatalog.GetItemDef(index);
                if (!definition || definition.tier != tier || !definition.canRemove || definition.ContainsTag(ItemTag.WorldUnique)) continue;
                // Only copies that are both permanent and effective count. Each stack adds at most
                // cost entries, which is enough for any draw. Example with cost 2: five of A and
                // one of B give the list [A, A, B].
                var amount = Math.Min(inventory.GetItemCountPermanent(index), inventory.GetItemCountEffective(index));
                for (var count = 0; count < Math.Min(amount, cost); count++) eligible.Add(index);
            }
            // Both the Hex count and the extra fee must pass before anything is taken.
            if (eligible.Count < cost || !BazaarUseCosts.TryPayPurchaseFee(__instance, activator)) return false;
            // Made unavailable before Ban runs, so Ban's refresh of pool terminals skips this one
            // and leaves it to its own animation.
            __instance.SetAvailable(false);
            var rng = Run.instance.treasureRng;
            for (var index = 0; index < cost; index++)
            {
                // Drawing without replacement spreads the cost at random over the eligible copies.
                var position = rng.RangeInt(0, eligible.Count);
                var taken = eligible[position];
                eligible.RemoveAt(position);
                inventory.RemoveItemPermanent(taken);
                PurchaseInteraction.CreateItemTakenOrb(body.corePosition, __instance.gameObject, taken);
            }
            Ban(Run.instance, item);
            __instance.StartCoroutine(AnimateBanish(__instance, terminal));
            return false;
        }
        /// <summary>
        /// Timeline: clients sink the item for 0.55 s, the item is cleared and the effect plays,
        /// the flag drops after 0.2 s, and a new offer appears 0.2 s later. Purchase reopens after
        /// the 0.6 s rise. Each wait is followed by a check, because Unity objects can be destroyed
        /// meanwhile.
        /// </summary>
        static IEnumerator AnimateBanish(PurchaseInteraction purchase, ShopTerminalBehavior terminal)
        {
            terminal.SetHasBeenPurchased(true);
            yield return new WaitForSeconds(SinkDuration);
            if (!purchase || !terminal) yield break;
            terminal.SetPickup(UniquePickup.none);
            if (useEffect) EffectManager.SimpleEffect(useEffect, terminal.transform.position, terminal.transform.rotation, true);
            yield return new WaitForSeconds(EmptyDuration / 2);
            if (!purchase || !terminal) yield break;
            terminal.SetHasBeenPurchased(false);
            yield return new WaitForSeconds(EmptyDuration / 2);
            // When no offer can be made, the pool stays empty and unavailable for good.
            if (!purchase || !terminal || !Run.instance || !SetOffer(purchase, terminal, false)) yield break;
            yield return new WaitForSeconds(RiseDuration);
            if (purchase && terminal) purchase.SetAvailable(true);
        }
        internal static bool HasBans => Run.instance && bans.TryGetValue(Run.instance, out var state) && state.Items.Count > 0;
        internal static bool IsBanned(ItemIndex index) => Run.instance && bans.TryGetValue(Run.instance, out var state) && state.Items.Contains(index);
        /// <summary>
        /// HasBans runs first, so the catalog lookup is skipped while nothing is banned.
        /// </summary>
        internal static bool IsBanned(PickupIndex index) => HasBans && IsBanned(Item(index)?.itemIndex ?? ItemIndex.None);
        static void FilterCraftingRecipes(ref CraftableCatalog.RecipeEntry[] source)
        {
            // Banned results are removed from the recipe array handed to the caller.
            if (HasBans) source = Array.FindAll(source, recipe => !IsBanned(recipe.result));
        }
        static bool BeforeCraftingConfirm(CraftingController __instance)
        {
            if (!HasBans) return true;
            var recipe = __instance.bestFitRecipe;
            // Returning false cancels the craft. While bans exist, a missing recipe or unfilled
            // slots also stop this path.
            return recipe != null && __instance.AllSlotsFilled() && !IsBanned(recipe.result);
        }
        static bool BeforeMealOrder(PickupIndex reward) => !IsBanned(reward);
        /// <summary>
        /// Returns null for pickups that have no ItemDef.
        /// </summary>
        static ItemDef Item(PickupIndex pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None);
        static bool IsScrap(ItemDef item) => item.ContainsTag(ItemTag.Scrap) || item.ContainsTag(ItemTag.PriorityScrap);
        static PickupIndex Scrap(ItemTier tier)
        {
            // Tiers other than white, green, red and boss fall back to white scrap, so Lunar
            // becomes ScrapWhite.
            var item = (tier == ItemTier.Tier1 ? RoR2Content.Items.ScrapWhite
                : tier == ItemTier.Tier2 ? RoR2Content.Items.ScrapGreen
                : tier == ItemTier.Tier3 ? RoR2Content.Items.ScrapRed
                : tier == ItemTier.Boss ? RoR2Content.Items.ScrapYellow : null) ?? RoR2Content.Items.ScrapWhite;
            return PickupCatalog.FindPickupIndex(item.itemIndex);
        }

        static void Ban(Run run, ItemDef item)
        {
            // Creates the run's ban state on the first ban.
            var state = bans.GetOrCreateValue(run);
            state.Items.Add(item.itemIndex);
            FilterRunPools(run, state);
            // The event is a static field, read with a null target and invoked so listeners
            // rebuild their cached drop tables.
            if (availablePickupsChanged != null) (availablePickupsChanged.GetValue(null) as Action<Run>)?.Invoke(run);
            else if (!logged)
            {
                logged = true;
                Log.Warning("Hallowed Pool could not refresh cached drop tables. Runtime filtering is still active.");
            }
            // Objects already in the world are corrected. Only pools that are open for purchase
            // reroll; other terminals swap in a replacement and keep their hidden-pickup flag.
            foreach (var terminal in UnityEngine.Object.FindObjectsOfType<ShopTerminalBehavior>())
            {
                var pickup = terminal.CurrentPickup();
                if (!IsBanned(pickup.pickupIndex)) continue;
                var purchase = terminal.GetComponent<PurchaseInteraction>();
                if (purchase && purchase.GetComponent<PoolOffer>()) { if (purchase.available) SetOffer(purchase, terminal); }
                else terminal.SetPickup(Replace(pickup, run.treasureRng), terminal.pickupIndexIsHidden);
            }
            foreach (var distributor in UnityEngine.Object.FindObjectsOfType<PickupDistributorBehavior>())
            {
                var pickup = distributor.GetPickup();
                if (IsBanned(pickup.pickupIndex)) distributor.SetPickup(Replace(pickup, run.treasureRng), distributor.pickupIndexIsHidden);
            }
            foreach (var picker in UnityEngine.Object.FindObjectsOfType<PickupPickerController>())
            {
                // Setting the same options again sends them back through FilterPicker, which
                // replaces the banned entries.
                if (picker.options != null && Array.Exists(picker.options, option => IsBanned(option.pickup.pickupIndex))) picker.SetOptionsServer(picker.options);
            }
        }

        /// <summary>
        /// Removes banned items from every weighted pool and tier list. A list that a ban empties
        /// is marked depleted and then holds only its tier's scrap, so tables drawing from it still
        /// produce something. Example: banning the last legendary empties the Tier 3 list, which
        /// then holds ScrapRed.
        /// </summary>
        static void FilterRunPools(Run run, BanState state)
        {
            foreach (var entry in weights)
            {
                var pool = entry.Pool(run);
                var removed = pool.RemoveAll(IsBanned);
                if (removed > 0 && pool.Count == 0) state.Depleted.Add(pool);
                if (pool.Count == 0 && state.Depleted.Contains(pool)) pool.Add(Scrap(TierForPool(run, pool)));
            }
            foreach (var tier in run.allAvailableTierDroplists)
            {
                var removed = tier.Value.RemoveAll(IsBanned);
                if (removed > 0 && tier.Value.Count == 0) state.Depleted.Add(tier.Value);
                if (tier.Value.Count == 0 && state.Depleted.Contains(tier.Value)) tier.Value.Add(Scrap(tier.Key));
            }
            foreach (var banned in state.Items)
            {
                var item = ItemCatalog.GetItemDef(banned);
                // A banned item whose tier has no droplist gets a scrap-only list, marked depleted
                // like the others.
                if (!item || run.allAvailableTierDroplists.ContainsKey(item.tier)) continue;
                var fallback = new List<PickupIndex> { Scrap(item.tier) };
                run.allAvailableTierDroplists.Add(item.tier, fallback);
                state.Depleted.Add(fallback);
            }
            run.availableLunarCombinedDropList.RemoveAll(IsBanned);
            // Every entry left in the lunar item list is put back into the combined list,
            // including a scrap fallback added above.
            foreach (var index in run.availableLunarItemDropList) if (!run.availableLunarCombinedDropList.Contains(index)) run.availableLunarCombinedDropList.Add(index);
        }
        /// <summary>
        /// Lists other than Tier 2, Tier 3 and Boss map to Tier 1, so emptied void, lunar or other
        /// lists fall back to white scrap.
        /// </summary>
        static ItemTier TierForPool(Run run, List<PickupIndex> pool) => pool == run.availableTier2DropList ? ItemTier.Tier2 : pool == run.availableTier3DropList ? ItemTier.Tier3 : pool == run.availableBossDropList ? ItemTier.Boss : ItemTier.Tier1;
        static void AfterBuildDropTable(Run __instance)
        {
            if (!NetworkServer.active || !bans.TryGetValue(__instance, out var state)) return;
            FilterRunPools(__instance, state);
        }
        /// <summary>
        /// Returning false stops a banned item from being re-enabled for drops.
        /// </summary>
        static bool BeforeEnableDrop(ItemIndex itemIndex) => !IsBanned(itemIndex);

        /// <summary>
        /// Pickups that are not items, or not banned, come back unchanged. A banned one becomes a
        /// random unbanned entry of its tier's run list, or that tier's scrap when none is left.
        /// </summary>
        static PickupIndex Replacement(PickupIndex pickup, Xoroshiro128Plus rng)
        {
            var item = Item(pickup);
            if (!item || !IsBanned(item.itemIndex)) return pickup;
            if (Run.instance.allAvailableTierDroplists.TryGetValue(item.tier, out var replacements))
            {
                var candidates = replacements.FindAll(candidate => !IsBanned(candidate));
                if (candidates.Count > 0) return candidates[rng.RangeInt(0, candidates.Count)];
            }
            return Scrap(item.tier);
        }
        /// <summary>
        /// True when the pickup is the tier's scrap only because bans left that tier with nothing
        /// else: the list is missing, empty, or holds just that scrap.
        /// </summary>
        internal static bool IsFallback(PickupIndex pickup, ItemTier tier)
        {
            return HasBans && pickup == Scrap(tier) && (!Run.instance.allAvailableTierDroplists.TryGetValue(tier, out var drops) || drops.Count == 0 || (drops.Count == 1 && drops[0] == pickup));
        }

        /// <summary>
        /// WithPickupIndex swaps only the pickup index and keeps the rest of the UniquePickup.
        /// </summary>
        static UniquePickup Replace(UniquePickup pickup, Xoroshiro128Plus rng) => IsBanned(pickup.pickupIndex) ? pickup.WithPickupIndex(Replacement(pickup.pickupIndex, rng)) : pickup;
        /// <summary>
        /// Loot filtering runs only on the server, only once something is banned, and never inside
        /// an authored spawner.
        /// </summary>
        static bool FilterLoot => NetworkServer.active && HasBans && fixedSpawnDepth == 0;
        static void BeforeBasicAdd(BasicPickupDropTable __instance, out int __state)
        {
            // -1 in the state tells the postfix that filtering was off.
            var choices = FilterLoot ? basicSelector?.GetValue(__instance) as WeightedSelection<UniquePickup> : null;
            __state = choices?.Count ?? -1;
        }
        static void AfterBasicAdd(BasicPickupDropTable __instance, List<PickupIndex> sourceDropList, float chance, int __state)
        {
            // Handles one-entry lists that bans emptied, whose only entry is the scrap fallback.
            // If the original Add left the selector count unchanged, the scrap is added by hand
            // with the same chance, so that source still contributes.
            if (__state < 0 || chance <= 0 || sourceDropList.Count != 1 || !bans.GetOrCreateValue(Run.instance).Depleted.Contains(sourceDropList)) return;
            if (basicSelector.GetValue(__instance) is WeightedSelection<UniquePickup> choices && choices.Count == __state)
                choices.AddChoice(new UniquePickup(sourceDropList[0]), chance);
        }

        static void FilterSingleDrop(PickupDropTable __instance, Xoroshiro128Plus rng, ref UniquePickup __result)
        {
            // The table's own GeneratePickup calls below pass through this postfix too; rolling
            // makes those nested calls return their raw result.
            if (!FilterLoot || rolling != 0 || !IsBanned(__result.pickupIndex)) return;
            var tier = Item(__result.pickupIndex).tier;
            rolling++;
            try
            {
                // Tables with more than one pickup get up to eight fresh draws, keeping the first
                // unbanned item of the same tier. Otherwise the banned result goes through
                // Replace.
                if (__instance.GetPickupCount() > 1) for (var attempt = 0; attempt < 8; attempt++)
                    {
                        var candidate = __instance.GeneratePickup(rng);
                        var item = Item(candidate.pickupIndex);
                        if (!item || item.tier != tier || IsBanned(item.itemIndex)) continue;
                        __result = candidate;
                        return;
                    }
                __result = Replace(__result, rng);
            }
            finally
            {
                rolling--;
            }
        }
        static void FilterLegacyDrop(Xoroshiro128Plus rng, ref PickupIndex __result) { if (FilterLoot) __result = Replacement(__result, rng); }
        static void FilterLegacyDrops(Xoroshiro128Plus rng, PickupIndex[] __result) { if (!FilterLoot || __result == null) return; for (var index = 0; index < __result.Length; index++) __result[index] = Replacement(__result[index], rng); }
        static void BeforeDistinct(List<UniquePickup> dest, out int __state) => __state = dest.Count;
        /// <summary>
        /// Entries that dest held before the call are left untouched.
        /// </summary>
        static void FilterDistinct(List<UniquePickup> dest, Xoroshiro128Plus rng, int __state)
        {
            if (FilterLoot) for (var index = __state; index < dest.Count; index++) dest[index] = Replace(dest[index], rng);
        }
        /// <summary>
        /// Shared by shop terminals and distributors. Pools are skipped because SetOffer never
        /// offers a banned item.
        /// </summary>
        static void FilterTerminal(Component __instance, ref UniquePickup newPickup)
        {
            if (FilterLoot && !__instance.GetComponent<PoolOffer>()) newPickup = Replace(newPickup, Run.instance.treasureRng);
        }
        /// <summary>
        /// Returning false skips DropPickup on pools only.
        /// </summary>
        static bool BeforeTerminalDrop(ShopTerminalBehavior __instance) => !__instance.GetComponent<PoolOffer>();
        static void FilterPicker(PickupPickerController __instance, ref PickupPickerController.Option[] newOptions)
        {
            // Pickers for crafting, scrappers and the egg controller are left alone, as are
            // rebirth choices below.
            if (!FilterLoot || newOptions == null || __instance is CraftingController || __instance.GetComponent<ScrapperController>() || (eggController != null && __instance.GetComponent(eggController))) return;
            if (__instance.isRebirthChoice) return;
            PickupPickerController.Option[] filtered = null;
            for (var index = 0; index < newOptions.Length; index++)
            {
                if (!IsBanned(newOptions[index].pickup.pickupIndex)) continue;
                // The array is cloned only when the first banned option turns up, and changes go
                // into the clone.
                if (filtered == null) filtered = (PickupPickerController.Option[])newOptions.Clone();
                filtered[index].pickup = Replace(newOptions[index].pickup, Run.instance.treasureRng);
            }
            if (filtered != null) newOptions = filtered;
        }
        static void FilterDroplet(ref GenericPickupController.CreatePickupInfo pickupInfo)
        {
            if (FilterLoot) pickupInfo.pickup = Replace(pickupInfo.pickup, Run.instance.treasureRng);
        }
        static void FilterEarlyDroplet(ref UniquePickup pickup)
        {
            if (FilterLoot) pickup = Replace(pickup, Run.instance.treasureRng);
        }
        static void MarkFixedDroplet(PickupDropletController __instance)
        {
            // Droplets created during a fixed spawner step are marked so their later pickup is
            // exempt as well.
            if (fixedSpawnDepth > 0) __instance.gameObject.AddComponent<FixedPickup>();
        }
        /// <summary>
        /// A marked droplet raises the fixed depth while it initializes, which is usually after the
        /// spawner step has ended. EndFixedSpawner lowers it again.
        /// </summary>
        static void BeforeFixedDroplet(PickupDropletController __instance, out bool __state)
        {
            __state = __instance.GetComponent<FixedPickup>();
            if (__state) fixedSpawnDepth++;
        }
        static void FilterCreatedPickup(ref GenericPickupController.CreatePickupInfo createPickupInfo, out bool __state)
        {
            var original = createPickupInfo.pickup;
            // Records whether creation happened in fixed context, so the postfix can mark the new
            // pickup.
            __state = fixedSpawnDepth > 0;
            if (FilterLoot && !__state) createPickupInfo.pickup = Replace(original, Run.instance.treasureRng);
        }
        static void MarkCreatedPickup(GenericPickupController __result, bool __state)
        {
            if (__state && __result) __result.gameObject.AddComponent<FixedPickup>();
        }
        static void BeforeGrant(GenericPickupController __instance, out bool __state)
        {
            // Pickups that are marked fixed or placed in the scene (non-empty sceneId) grant their
            // item unchanged. Raising the grant depth makes the inventory filters skip that grant.
            // Other banned pickups are swapped before the grant.
            __state = NetworkServer.active && (__instance.GetComponent<FixedPickup>() || __instance.GetComponent<NetworkIdentity>()?.sceneId.IsEmpty() == false);
            if (__state) fixedGrantDepth++;
            else if (FilterLoot && IsBanned(__instance.pickup.pickupIndex)) __instance.pickup = Replace(__instance.pickup, Run.instance.treasureRng);
        }
        static void FinishGrant(bool __state) { if (__state) fixedGrantDepth--; }
        static void FilterGrant(ref ItemIndex itemIndex, int countToAdd)
        {
            // Only additions are redirected. A banned item becomes its replacement's item, or
            // ItemIndex.None when the replacement is not an item.
            if (countToAdd > 0 && fixedGrantDepth == 0 && FilterLoot && IsBanned(itemIndex)) itemIndex = Item(Replacement(PickupCatalog.FindPickupIndex(itemIndex), Run.instance.treasureRng))?.itemIndex ?? ItemIndex.None;
        }
        static void FilterTempGrant(ref ItemIndex itemIndex, float countToAdd)
        {
            // The float amount only gates the call; 1 is passed so FilterGrant's positive-count
            // check passes.
            if (countToAdd > 0) FilterGrant(ref itemIndex, 1);
        }
        static void FilterTransformation(ref Inventory.ItemTransformation __instance)
        {
            // Item transformations that would produce a banned item produce its replacement
            // instead, unless a fixed grant is in progress.
            if (!FilterLoot || fixedGrantDepth > 0 || !IsBanned(__instance.newItemIndex)) return;
            var replacement = Replacement(PickupCatalog.FindPickupIndex(__instance.newItemIndex), Run.instance.treasureRng);
            __instance.newItemIndex = Item(replacement)?.itemIndex ?? ItemIndex.None;
        }
        static void BeforeFixedSpawner(object __instance, out bool __state)
        {
            var type = __instance.GetType();
            // The coroutine's state object holds its owning PickupSpawner in this field.
            var spawner = ReflectionTools.Field(type, "<>4__this")?.GetValue(__instance) as PickupSpawner;
            // Only spawners with an explicit drop table that ignore artifact replacements count as
            // fixed; any other spawner leaves the depth alone.
            __state = spawner && spawner.pickupDropTable is ExplicitPickupDropTable && spawner.ignoreArtifactPickupReplacements;
            if (__state) fixedSpawnDepth++;
        }
        /// <summary>
        /// Shared finalizer for spawner steps and fixed droplets. It lowers the depth only if the
        /// matching prefix raised it.
        /// </summary>
        static void EndFixedSpawner(bool __state) { if (__state) fixedSpawnDepth--; }
    }
}
