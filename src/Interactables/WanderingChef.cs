/*
 * Lets several players cook at one Wandering Chef at once and can put cooked items straight into
 * the cooking player's inventory. It does this with Harmony patches on the game's meal-prep
 * controller, its cooking states and the pickup picker. Each player who uses a chef gets a hidden,
 * network-spawned clone of the chef, called a menu proxy. Picking a recipe there is turned into a
 * Meal on that chef's ChefQueue. The queue feeds one meal at a time into the real chef's state
 * machine whenever it reaches Idle. While an item drops, a thread-static marker lets the droplet
 * patch send that meal to the cook instead.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using MonoMod.Utils;
using R2API;
using RoR2;
using RoR2.CharacterSpeech;
using RaldaLio;
using Config;
using Tweaks.Stages;
using UnityEngine;
using UnityEngine.Networking;
using static global::Config.ConfigManager;

namespace Tweaks.Interactables
{
    internal static class WanderingChef
    {
        /// <summary>
        /// Both settings read as false until Init binds them, so the MultiplePlayers and
        /// MealsToInventory properties are safe to use before then.
        /// </summary>
        private static ConfigEntry<bool> multiplePlayers, mealsToInventory;
        /// <summary>
        /// Resolved by name from the game assembly in InstallHooks; if any one is missing, no patch
        /// is applied.
        /// </summary>
        private static Type mealType, waitType, idleType;
        private static System.Reflection.MethodInfo isAffordable;
        private static bool hooksInstalled;
        /// <summary>
        /// The meal whose item is dropping right now. BeforeDrop sets it and AfterDrop restores the
        /// previous one, so nested drops on the same thread unwind correctly.
        /// </summary>
        [ThreadStatic] private static Meal activeDrop;
        internal static GameObject MenuPrefab { get; private set; }
        internal static GameObject ChefPrefab { get; private set; }
        /// <summary>
        /// Binds the two settings before installing hooks. The patches read them on every call.
        /// </summary>
        internal static void Init()
        {
            multiplePlayers = BindBool("Interactables - Wandering Chef", "Multiple Players Can Cook", true, "Allow multiple players to use the Chef's menu at the same time. Vanilla: False.");
            mealsToInventory = BindBool("Interactables - Wandering Chef", "Meals Go To Inventory", true, "Send cooked meals to the cooking player's inventory. Equipment still drops normally. Vanilla: False.");
            InstallHooks();
        }
        internal static void InstallHooks()
        {
            // The flag is set before the type lookups, so a failed lookup is not retried on a
            // later call.
            if (hooksInstalled) return;
            hooksInstalled = true;
            mealType = typeof(Run).Assembly.GetType("RoR2.MealPrepController");
            waitType = typeof(Run).Assembly.GetType("EntityStates.MealPrep.WaitToBeginCooking");
            var cookingType = typeof(Run).Assembly.GetType("EntityStates.MealPrep.CookingToIdle");
            idleType = typeof(Run).Assembly.GetType("EntityStates.MealPrep.Idle");
            if (mealType == null || waitType == null || cookingType == null || idleType == null)
            {
                Log.Warning("Wandering Chef changes: the cooking controller is unavailable.");
                return;
            }
            isAffordable = ReflectionTools.Method(mealType, "IsAffordable");
            var harmony = new Harmony("quameTia.sybeVia.Interactables.WanderingChef");
            harmony.Patch(ReflectionTools.Method(typeof(PickupPickerController), "GetInteractability"),
                prefix: new HarmonyMethod(typeof(WanderingChef), "BeforeInteractability"));
            harmony.Patch(ReflectionTools.Method(typeof(PickupPickerController), "OnInteractionBegin"),
                prefix: new HarmonyMethod(typeof(WanderingChef), "BeforeInteraction"));
            harmony.Patch(ReflectionTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.ShouldShowOnScanner)), postfix: new HarmonyMethod(typeof(WanderingChef), nameof(HideMenuProxy)));
            harmony.Patch(ReflectionTools.Method(typeof(PickupPickerController), nameof(PickupPickerController.ShouldProximityHighlight)), postfix: new HarmonyMethod(typeof(WanderingChef), nameof(HideMenuProxy)));
            harmony.Patch(ReflectionTools.Method(typeof(PickupPickerController), "ShouldIgnoreSpherecastForInteractibility"), postfix: new HarmonyMethod(typeof(WanderingChef), nameof(IgnoreMenuProxy)));
            // The finalizer runs even when the original method throws. That lets it undo the state
            // BeforeCooking reserved when cooking never commits.
            harmony.Patch(ReflectionTools.Method(mealType, "BeginCookingServer"),
                prefix: new HarmonyMethod(typeof(WanderingChef), "BeforeCooking"),
                postfix: new HarmonyMethod(typeof(WanderingChef), "AfterCooking"),
                finalizer: new HarmonyMethod(typeof(WanderingChef), "FinishCookingCall"));
            harmony.Patch(ReflectionTools.Method(cookingType, "DropItem"),
                prefix: new HarmonyMethod(typeof(WanderingChef), "BeforeDrop"),
                finalizer: new HarmonyMethod(typeof(WanderingChef), "AfterDrop"));
            harmony.Patch(ReflectionTools.Method(idleType, "OnEnter"),
                postfix: new HarmonyMethod(typeof(WanderingChef), "AfterIdle"));
            // Only the overload taking a PickupIndex, a position and a velocity is intercepted.
            // This is the path DeliverMeal diverts into the inventory.
            harmony.Patch(ReflectionTools.Method(typeof(PickupDropletController), "CreatePickupDroplet", new[] { typeof(PickupIndex), typeof(Vector3), typeof(Vector3) }),
                prefix: new HarmonyMethod(typeof(WanderingChef), "DeliverMeal"));
            // Menu prefabs are built only after the game has loaded, because they are cloned from
            // the chef's interactable asset.
            RoR2Application.onLoad += PrepareMenus;
        }
        /// <summary>
        /// Every patch falls back to vanilla behaviour outside a run or when the DLC3 expansion is
        /// disabled.
        /// </summary>
        private static bool Active => Run.instance && SpawnRequirements.ExpansionEnabled("DLC3");
        private static bool MultiplePlayers => multiplePlayers != null && Get(multiplePlayers);
        private static bool MealsToInventory => mealsToInventory != null && Get(mealsToInventory);
        /// <summary>
        /// Clones the chef into an invisible prefab that cannot be touched or animated. Its
        /// visuals, colliders, animators and speech behaviours are turned off, and only its
        /// controller, picker and prompt are used as a private menu.
        /// </summary>
        private static void PrepareMenus()
        {
            if (MenuPrefab) return;
            try
            {
                GameObject chef;
                // Looks up the asset under "MealPrep" first and retries under "Chef" only when the
                // first lookup throws InvalidOperationException.
                try { chef = StageInteractableAssets.Interactable("MealPrep", mealType.FullName); }
                catch (InvalidOperationException) { chef = StageInteractableAssets.Interactable("Chef", mealType.FullName); }
                ChefPrefab = chef;
                MenuPrefab = PrefabAPI.InstantiateClone(chef, "melreVex_WanderingChefMenu");
                MenuPrefab.AddComponent<MenuProxy>();
                foreach (var renderer in MenuPrefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                foreach (var collider in MenuPrefab.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (var animator in MenuPrefab.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
                var speechType = typeof(Run).Assembly.GetType("RoR2.CharacterSpeech.MealPrepSpeechDriver");
                if (speechType != null)
                {
                    foreach (var component in MenuPrefab.GetComponentsInChildren(speechType, true))
                        if (component is Behaviour behaviour) behaviour.enabled = false;
                }
            }
            catch (Exception error) { Log.Warning("Wandering Chef menus could not be prepared: " + error); }
        }
        internal static Component Controller(Component component) => component ? component.GetComponent(mealType) : null;
        /// <summary>
        /// Gets the chef's ChefQueue, adding one on first use, and refreshes its Controller link on
        /// every call.
        /// </summary>
        internal static ChefQueue QueueFor(Component controller)
        {
            var queue = controller.GetComponent<ChefQueue>();
            if (!queue) queue = controller.gameObject.AddComponent<ChefQueue>();
            queue.Controller = controller;
            return queue;
        }
        private static CharacterMaster CookFor(Interactor activator) => activator && activator.GetComponent<CharacterBody>() ? activator.GetComponent<CharacterBody>().master : null;
        /// <summary>
        /// Runs before the picker reports interactability. Returning false replaces the vanilla
        /// answer with __result, and returning true keeps vanilla.
        /// </summary>
        private static bool BeforeInteractability(PickupPickerController __instance, Interactor activator, ref Interactability __result)
        {
            // Proxy pickers are reached only through BeforeInteraction, never directly, so they
            // always report Disabled.
            if (__instance.GetComponentInParent<MenuProxy>())
            {
                __result = Interactability.Disabled;
                return false;
            }
            if (!Active || !MenuPrefab || !Controller(__instance)) return true;
            var queue = __instance.GetComponent<ChefQueue>();
            // With multi-player cooking off, the patch acts only on a chef whose queue has its own
            // MenuPrefab; every other chef stays vanilla.
            if (!MultiplePlayers && (!queue || !queue.MenuPrefab)) return true;
            var cook = CookFor(activator);
            if (!cook || activator.isRemoteOp && !__instance.allowRemoteOpInteraction) return true;
            // A player is blocked only by their own menu, while it waits for its meal or its
            // prompt is open. Other players' menus never block them.
            __result = queue && queue.Menus.TryGetValue(cook, out var existing) && existing && (existing.Pending || existing.GetComponentInChildren<NetworkUIPromptController>(true).inUse) ? Interactability.ConditionsNotMet : Interactability.Available;
            return false;
        }
        /// <summary>
        /// On the server, swaps the shared chef interaction for the activating player's own proxy
        /// menu. It creates and spawns that menu on first use, reuses it after that, and returns
        /// false so the real chef's picker never opens.
        /// </summary>
        private static bool BeforeInteraction(PickupPickerController __instance, Interactor activator)
        {
            // Returning true here lets the nested OnInteractionBegin call on the proxy's own
            // picker run normally.
            if (__instance.GetComponentInParent<MenuProxy>()) return true;
            var controller = Controller(__instance);
            if (!NetworkServer.active || !Active || !MenuPrefab || !controller) return true;
            var queue = controller.GetComponent<ChefQueue>();
            if (!MultiplePlayers && (!queue || !queue.MenuPrefab)) return true;
            var cook = CookFor(activator);
            // A player without a master or inventory is simply refused; vanilla is not run for
            // them either.
            if (!cook || !cook.inventory) return false;
            var chef = QueueFor(controller);
            if (!chef.Menus.TryGetValue(cook, out var proxy) || !proxy)
            {
                // A per-chef MenuPrefab wins over the shared one. The menu is placed at the chef
                // so range checks match the chef's position.
                var menu = UnityEngine.Object.Instantiate(chef.MenuPrefab ? chef.MenuPrefab : MenuPrefab, controller.transform.position, controller.transform.rotation);
                proxy = menu.GetComponent<MenuProxy>();
                proxy.Owner = cook;
                proxy.Chef = chef;
                chef.PrepareMenu?.Invoke(proxy);
                menu.SetActive(true);
                // Registering before Spawn means the next interaction from this player finds and
                // reuses this menu.
                chef.Menus[cook] = proxy;
                NetworkServer.Spawn(menu);
            }
            else
            {
                var prompt = proxy.GetComponentInChildren<NetworkUIPromptController>(true);
                if (proxy.Pending || prompt.inUse) return false;
                chef.PrepareMenu?.Invoke(proxy);
            }
            // Re-enables the picker, which AfterCooking disabled, and then opens it for the
            // player.
            var picker = proxy.GetComponentInChildren<PickupPickerController>(true);
            picker.SetAvailable(true);
            picker.OnInteractionBegin(activator);
            return false;
        }
        /// <summary>
        /// Keeps proxies off the scanner and out of proximity highlighting, since several can sit
        /// on the same chef.
        /// </summary>
        private static void HideMenuProxy(PickupPickerController __instance, ref bool __result)
        {
            if (__instance.GetComponentInParent<MenuProxy>()) __result = false;
        }
        private static void IgnoreMenuProxy(PickupPickerController __instance, ref bool __result)
        {
            if (__instance.GetComponentInParent<MenuProxy>()) __result = true;
        }
        /// <summary>
        /// Checks a cooking request on either a proxy or the real chef, and reserves it in __state.
        /// Returning false rejects the request without cooking.
        /// </summary>
        private static bool BeforeCooking(Component __instance, Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count, out CookingCall __state)
        {
            __state = null;
            if (!NetworkServer.active || !Active) return true;
            var menu = __instance.GetComponentInParent<MenuProxy>();
            // Without a proxy and with both settings off, the vanilla cooking path runs unchanged.
            if (!menu && !MultiplePlayers && !MealsToInventory) return true;
            var cook = CookFor(activator);
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            if (!cook || !cook.inventory || !body || count <= 0 || itemsToTake == null || PickupCatalog.GetPickupDef(reward) == null) return false;
            // A menu may cook only for its owner, only once at a time, and only while its queue
            // still allows proxies: either it has its own prefab or multi-player cooking is on.
            if (menu && ((menu.Owner != cook || menu.Pending || !menu.Chef) || (!menu.Chef.MenuPrefab && !MultiplePlayers))) return false;
            var chef = menu ? menu.Chef : QueueFor(__instance);
            // Direct use of the real chef is refused while another meal is cooking.
            if (!menu && chef.Current != null) return false;
            // Affordability is checked against the activator's body before anything is reserved.
            if (!(bool)isAffordable.Invoke(__instance, new object[] { itemsToTake, body })) return false;
            var meal = new Meal { Cook = cook, Reward = reward, Count = count, Ingredients = new List<PickupIndex>(itemsToTake), Menu = menu };
            __state = new CookingCall { Chef = chef, Menu = menu, Meal = meal };
            // For a proxy, the state-machine field is cleared during the original call, so the
            // proxy does not run its own cooking states. AfterCooking then queues the meal for the
            // real chef.
            if (menu)
            {
                menu.Pending = true;
                __state.Machine = Read(__instance, "esm");
                Write(__instance, "esm", null);
            }
            else chef.Current = meal;
            return true;
        }
        /// <summary>
        /// Runs only when the original finished without throwing. It marks the reservation
        /// committed so FinishCookingCall leaves it in place.
        /// </summary>
        private static void AfterCooking(Component __instance, CookingCall __state)
        {
            if (__state == null) return;
            __state.Committed = true;
            if (!__state.Menu) return;
            Write(__instance, "esm", __state.Machine);
            // The proxy does not cook. Its meal waits in the real chef's queue until
            // ChefQueue.FixedUpdate starts it.
            __state.Chef.Waiting.Enqueue(__state.Meal);
            var picker = __instance.GetComponent<PickupPickerController>();
            picker.SetAvailable(false);
            try { __instance.GetComponent<NetworkUIPromptController>().SetParticipantMaster(null); }
            catch (Exception error) { Log.Warning("Could not close the Chef menu: " + error.Message); }
        }
        /// <summary>
        /// Always restores the proxy's state machine. If cooking never committed, it frees the
        /// menu's Pending flag or the chef's Current slot so the player can try again.
        /// </summary>
        private static void FinishCookingCall(Component __instance, CookingCall __state)
        {
            if (__state == null) return;
            if (__state.Menu) Write(__instance, "esm", __state.Machine);
            if (__state.Committed) return;
            if (__state.Menu) __state.Menu.Pending = false;
            else if (__state.Chef.Current == __state.Meal) __state.Chef.Current = null;
        }
        /// <summary>
        /// Marks the chef's current meal as the active drop while DropItem runs, and records the
        /// state's itemsDropped count so AfterDrop can tell whether it went up.
        /// </summary>
        private static void BeforeDrop(EntityState __instance, out DropScope __state)
        {
            __state = null;
            if (!NetworkServer.active || !__instance.outer) return;
            var chef = __instance.outer.GetComponent<ChefQueue>();
            if (!chef || chef.Current == null) return;
            __state = new DropScope { Previous = activeDrop, Meal = chef.Current, NativeDrops = (int)Read(__instance, "itemsDropped") };
            activeDrop = chef.Current;
        }
        private static void AfterDrop(EntityState __instance, DropScope __state)
        {
            if (__state == null) return;
            // Each DropItem call that raised itemsDropped counts one unit as sent, so
            // CompleteRemaining skips it later.
            if ((int)Read(__instance, "itemsDropped") > __state.NativeDrops) __state.Meal.Sent++;
            activeDrop = __state.Previous;
        }
        /// <summary>
        /// Prefix on droplet creation. If the item matches the active meal's reward and the setting
        /// is on, it is granted to the cook, and the droplet is skipped only when the grant
        /// succeeds.
        /// </summary>
        private static bool DeliverMeal(PickupIndex pickupIndex)
        {
            if (activeDrop == null || activeDrop.Reward != pickupIndex || !MealsToInventory) return true;
            var meal = activeDrop;
            // Clearing activeDrop during the grant stops any droplet created inside it from being
            // diverted again. The finally block restores it for later units of the same meal.
            activeDrop = null;
            try { return !GrantMeal(meal.Cook, pickupIndex); }
            finally { activeDrop = meal; }
        }
        /// <summary>
        /// Gives one permanent copy of an item pickup to the cook and shows the pickup
        /// notification. It returns false for equipment, for pickups with no item, for an invalid
        /// cook and off the server, and callers then drop the item as a droplet.
        /// </summary>
        internal static bool GrantMeal(CharacterMaster cook, PickupIndex pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup);
            if (!NetworkServer.active || !cook || !cook.inventory || def == null || def.itemIndex == ItemIndex.None || def.equipmentIndex != EquipmentIndex.None) return false;
            cook.inventory.GiveItemPermanent(def.itemIndex);
            try { GenericPickupController.SendPickupMessage(cook, new UniquePickup(pickup)); }
            catch (Exception error) { Log.Warning("Could not show a cooked meal pickup notification: " + error.Message); }
            return true;
        }
        /// <summary>
        /// When the real chef re-enters exactly the Idle type, its current meal is finished. Its
        /// menu is unlocked and reopened, and the Current slot is freed for the next queued meal.
        /// </summary>
        private static void AfterIdle(EntityState __instance)
        {
            if (!NetworkServer.active || __instance.GetType() != idleType || !__instance.outer) return;
            var chef = __instance.outer.GetComponent<ChefQueue>();
            if (!chef || chef.Current == null) return;
            if (chef.Current.Menu)
            {
                chef.Current.Menu.Pending = false;
                chef.Current.Menu.GetComponentInChildren<PickupPickerController>(true).SetAvailable(true);
            }
            chef.Current = null;
        }
        internal sealed class MenuProxy : MonoBehaviour { internal CharacterMaster Owner; internal ChefQueue Chef; internal bool Pending; }
        /// <summary>
        /// Sent counts units already delivered, out of Count.
        /// </summary>
        internal sealed class Meal { internal CharacterMaster Cook; internal PickupIndex Reward; internal int Count, Sent; internal List<PickupIndex> Ingredients; internal MenuProxy Menu; }
        /// <summary>
        /// Per-chef server state. Waiting holds meals ordered from proxies, and Current holds the
        /// meal being cooked, at most one.
        /// </summary>
        internal sealed class ChefQueue : MonoBehaviour
        {
            internal Component Controller;
            internal GameObject MenuPrefab;
            /// <summary>
            /// Optional hook called on a proxy every time it is opened, before it is shown.
            /// </summary>
            internal Action<MenuProxy> PrepareMenu;
            internal readonly Queue<Meal> Waiting = new Queue<Meal>();
            internal readonly Dictionary<CharacterMaster, MenuProxy> Menus = new Dictionary<CharacterMaster, MenuProxy>();
            internal Meal Current;
            /// <summary>
            /// Starts the next queued meal only when nothing is cooking and the chef's machine is
            /// in Idle. It loads a new WaitToBeginCooking state with the meal's ingredients, reward
            /// and count.
            /// </summary>
            private void FixedUpdate()
            {
                if (!NetworkServer.active || Current != null || Waiting.Count == 0 || !Controller) return;
                var machine = Read(Controller, "esm") as EntityStateMachine;
                if (!machine || machine.state == null || machine.state.GetType().FullName != "EntityStates.MealPrep.Idle") return;
                Current = Waiting.Dequeue();
                var state = (EntityState)Activator.CreateInstance(waitType);
                Write(state, "pickupsToTake", Current.Ingredients);
                Write(state, "pickupToDrop", Current.Reward);
                Write(state, "amountToDrop", Current.Count);
                machine.SetNextState(state);
            }
            /// <summary>
            /// If the chef goes away, every meal still owed is paid out, starting with the one
            /// cooking and then the queue, and all of its proxy menus are destroyed.
            /// </summary>
            private void OnDestroy()
            {
                if (!NetworkServer.active) return;
                if (Current != null) CompleteRemaining(Current, transform.position);
                while (Waiting.Count > 0) CompleteRemaining(Waiting.Dequeue(), transform.position);
                foreach (var menu in Menus.Values) if (menu) NetworkServer.Destroy(menu.gameObject);
            }
        }
        internal sealed class CookingCall { internal ChefQueue Chef; internal MenuProxy Menu; internal object Machine; internal Meal Meal; internal bool Committed; }
        internal sealed class DropScope { internal Meal Previous, Meal; internal int NativeDrops; }
        /// <summary>
        /// Pays out each unit from Sent up to Count, as an inventory grant or a droplet. For
        /// example, Count 3 and Sent 1 give units 1 and 2, launched 2 units above the chef at 137.5
        /// and 275 degrees, 3 outward and 12 upward.
        /// </summary>
        private static void CompleteRemaining(Meal meal, Vector3 position)
        {
            for (var i = meal.Sent; i < meal.Count; i++)
                if (!MealsToInventory || !GrantMeal(meal.Cook, meal.Reward))
                {
                    var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(meal.Reward), position = position + Vector3.up * 2f, rotation = Quaternion.identity };
                    PickupDropletController.CreatePickupDroplet(info, info.position, Quaternion.AngleAxis(i * 137.5f, Vector3.up) * new Vector3(3f, 12f, 0f));
                }
        }
        /// <summary>
        /// Reads and writes fields by name on the object's runtime type. This reaches the game's
        /// non-public fields such as "esm" and "itemsDropped".
        /// </summary>
        private static object Read(object target, string field) => ReflectionTools.Field(target.GetType(), field).GetValue(target);
        private static void Write(object target, string field, object value) => ReflectionTools.Field(target.GetType(), field).SetValue(target, value);
    }
}
