/*
 * Adds a Wandering Chef to the Bazaar whose meal menu is narrowed to one recipe per cook, with an
 * optional lunar-coin fee per meal. Init binds the config, asks for the counter table from the
 * Computational Exchange scene, and clones the menu and chef prefabs once the game has loaded. It
 * also installs Harmony patches on the crafting and picker controllers. On the server the chef
 * spawns at stage start, and each menu copy carries a RestrictedMenu whose synced Recipe every
 * patch checks when it filters ingredients, candidate recipes and confirmation. A prefix on
 * BeginCookingServer validates the order and hands the fee through Harmony state to a postfix that
 * charges it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Configuration;
using EntityStates.MealPrep;
using HarmonyLib;
using R2API;
using RoR2;
using Tweaks.Interactables;
using Log = RaldaLio.Log;
using ReflectionTools = RaldaLio.ReflectionTools;

namespace Tweaks.Bazaar;

internal static class BazaarWanderingChef
{
    /// <summary>
    /// Per-spawned-chef record shared by all of that chef's menus. Recipes caches each cook's
    /// assigned output, so reopening a menu returns the same recipe and later cooks can avoid
    /// outputs already taken.
    /// </summary>
    private sealed class RecipeOffer
    {
        internal int IngredientCount;
        internal readonly Dictionary<CharacterMaster, PickupIndex> Recipes = new();
    }

    /// <summary>
    /// Marker and sync carrier for the assigned recipe. Every patch looks for it with
    /// GetComponentInParent and leaves vanilla behaviour alone when it is absent.
    /// </summary>
    private sealed class RestrictedMenu : NetworkBehaviour
    {
        private PickupIndex recipe = PickupIndex.none;

        internal PickupIndex Recipe
        {
            get => recipe;
            set
            {
                // Assigning the current value again leaves the dirty bit untouched.
                if (recipe == value) return;
                recipe = value;
                // Only the server marks the bit, because the server is the side that serializes
                // updates to clients.
                if (NetworkServer.active) SetDirtyBit(1u);
            }
        }
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Delta updates write the dirty mask first so the reader knows whether a recipe
            // follows; the initial state always writes the recipe with no mask.
            if (!initialState) writer.WritePackedUInt32(syncVarDirtyBits);
            if (!initialState && syncVarDirtyBits == 0u) return false;
            writer.Write(recipe);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // Mirrors OnSerialize: the initial state always reads the recipe, and a delta reads it
            // only when the mask is nonzero.
            if (initialState || reader.ReadPackedUInt32() != 0u) recipe = reader.ReadPickupIndex();
        }
    }

    /// <summary>
    /// Added only to the cloned chef prefab. The counter template can be prepared after a chef
    /// spawns, so Start either attaches at once or waits for TablePrepared.
    /// </summary>
    private sealed class ChefTable : MonoBehaviour
    {
        private void Start()
        {
            if (tablePrefab) Attach(); else TablePrepared += Attach;
        }

        private void OnDestroy()
        {
            // Unsubscribes so a destroyed chef is not called if the table arrives later.
            TablePrepared -= Attach;
        }

        private void Attach()
        {
            // Attach removes itself first, so each chef attaches the counter at most once.
            TablePrepared -= Attach;
            MealPrepController controller = GetComponentInChildren<MealPrepController>(true);
            if (controller && controller.craftingController)
            {
                // With worldPositionStays false, the local pose that PrepareTable stored relative
                // to the cooking anchor places the counter relative to this chef.
                GameObject table = Instantiate(tablePrefab, controller.craftingController.transform, false);
                // The copy is activated explicitly, whatever the template's own active state is.
                table.SetActive(true);
                Log.Info("Bazaar Wandering CHEF: attached the Computational Exchange counter.");
            }
        }
    }

    private const string ExchangeScene = "computationalexchange";
    private const string MealPrepGroup = "GROUP: Meal Prep";
    private const string CounterMesh = "Bazaar_LunarTable (1)";

    private static BazaarSpawnHelper.Settings settings;
    private static ConfigEntry<int> mealFee;
    /// <summary>
    /// Lets AfterStageStart run only once for each Stage instance.
    /// </summary>
    private static Stage lastStage;
    /// <summary>
    /// Stores the menu and chef clones and the counter template; each stays null until it is
    /// successfully prepared.
    /// </summary>
    private static GameObject menuPrefab, chefPrefab, tablePrefab;
    /// <summary>
    /// Raised once, when the counter template is ready, for chefs that spawned before it.
    /// </summary>
    private static event Action TablePrepared;

    internal static void Init()
    {
        Vector3 position = new(-117.09f, -26.24f, -17.86f);
        // Spawn facing is world forward turned about Y by the given yaw in degrees.
        Vector3 forward = Quaternion.Euler(0f, 30.33f, 0f) * Vector3.forward;
        settings = BazaarSpawnHelper.Bind(
            "Bazaar - 05 Extra Interactables - Wandering Chef", "Wandering Chef", null, 40f,
            position.x, position.y, position.z, forward.x, forward.y, forward.z,
            true, true, 0.65f, "-128.0188, -24.4426785, -34.0821953, -0.000103950515, 300.33, -2.28881836E-05",
            null, null, "Enabled", null);
        // With the default of 0, no coin check or charge happens: AfterContext adds no text, and
        // ValidateOrder records no fee.
        mealFee = BazaarUseCosts.BindCoinPrice("Bazaar - 05 Extra Interactables - Wandering Chef", 0,
            "Lunar coins per meal in addition to the recipe ingredients. Vanilla: no coin fee.");

        WanderingChef.InstallHooks();
        RequestTable();
        // Prefab cloning waits for onLoad, because it needs WanderingChef's vanilla prefabs to
        // exist.
        RoR2Application.onLoad += PrepareMenuPrefab;
        Harmony harmony = new("quameTia.sybeVia.Bazaar.WanderingChef");
        // Narrows the ingredient options to those of the assigned recipe.
        harmony.Patch(
            ReflectionTools.Method(typeof(CraftingController), "GetGeneratedOptionsFromInteractor"),
            postfix: new(typeof(BazaarWanderingChef), nameof(RestrictIngredients)));
		// Filters the recipe array before the controller stores it.
		harmony.Patch(
            ReflectionTools.Method(typeof(CraftingController), "AttemptFindPossibleRecipes"),
            transpiler: new(typeof(BazaarWanderingChef), nameof(FilterRecipesIL)));
		// Can veto confirmation when the slots do not make the assigned recipe.
		harmony.Patch(
            ReflectionTools.Method(typeof(CraftingController), "OnConfirmServer"),
            prefix: new(typeof(BazaarWanderingChef), nameof(BeforeConfirm)));
        // Rebuilds restricted menus each time one is opened.
        harmony.Patch(
            ReflectionTools.Method(typeof(PickupPickerController), "OnInteractionBegin"),
            postfix: new(typeof(BazaarWanderingChef), nameof(RefreshMenu)));
        // Blocks interaction when the activator cannot afford the fee.
        harmony.Patch(
            ReflectionTools.Method(typeof(PickupPickerController), "GetInteractability"),
            postfix: new(typeof(BazaarWanderingChef), nameof(AfterInteractability)));
        // Appends the fee to the prompt text.
        harmony.Patch(
            ReflectionTools.Method(typeof(PickupPickerController), "GetContextString"),
            postfix: new(typeof(BazaarWanderingChef), nameof(AfterContext)) { priority = Priority.First });
        harmony.Patch(
            ReflectionTools.Method(typeof(MealPrepBaseState), nameof(MealPrepBaseState.OnEnter)),
            postfix: new(typeof(BazaarWanderingChef), nameof(CaptureTableDuringVisit)));
        // The type is looked up by name, so these patches are applied only when the game assembly
        // contains it.
        if (typeof(Run).Assembly.GetType("RoR2.MealPrepController") is Type controllerType)
        {
            // Validation runs first among prefixes. The postfix runs after the named patch, so
            // Pending reflects that patch's handling of the order.
            harmony.Patch(
                ReflectionTools.Method(controllerType, "BeginCookingServer"),
                prefix: new(typeof(BazaarWanderingChef), nameof(ValidateOrder)) { priority = Priority.First },
                postfix: new(typeof(BazaarWanderingChef), nameof(ChargeMealFee))
                    { after = ["quameTia.sybeVia.Interactables.WanderingChef"] });
        }

        BazaarSpawnHelper.Register(typeof(BazaarWanderingChef), "Chef", "AfterStageStart");
    }

    private static void AfterStageStart(Stage __instance)
    {
        // Only the server spawns, only in the Bazaar, and only once per Stage instance.
        if (!(NetworkServer.active && BazaarSpawnHelper.InBazaar()) || lastStage == __instance) return;
        lastStage = __instance;
        __instance.StartCoroutine(BazaarSpawnHelper.SpawnNextFrame(__instance, () =>
        {
            // Each spawn needs both a successful chance roll and the DLC3 expansion.
            if (!BazaarSpawnHelper.Roll(settings) || !SpawnRequirements.ExpansionEnabled("DLC3")) return;
            // The cloned chef carries ChefTable and therefore the counter; the vanilla chef is the
            // fallback and has no counter.
            GameObject prefab = chefPrefab ? chefPrefab : WanderingChef.ChefPrefab;
            // Without the menu clone there would be no RestrictedMenu to restrict the menus, so
            // nothing spawns.
            if (menuPrefab && prefab) BazaarSpawnHelper.Spawn(settings, prefab, settings.Name, settings.Position, settings.Forward, ConfigureChef);
        }));
    }

    private static void PrepareMenuPrefab()
    {
        // Runs once, and only after the vanilla menu prefab exists.
        if (menuPrefab || !WanderingChef.MenuPrefab) return;
        try
        {
            // Keep vanilla's prefab untouched for the base game's chefs.
            GameObject clone = PrefabAPI.InstantiateClone(WanderingChef.MenuPrefab, "melreVex_BazaarChefMenu");
            // Menus created from this clone are the only ones the patches treat as restricted.
            clone.AddComponent<RestrictedMenu>();
            menuPrefab = clone;
            if (WanderingChef.ChefPrefab)
            {
                (chefPrefab = PrefabAPI.InstantiateClone(WanderingChef.ChefPrefab, "melreVex_BazaarWanderingChef")).AddComponent<ChefTable>();
            }
        }
        catch (Exception ex) { Log.Warning("The Bazaar Chef menu could not be prepared: " + ex); }
    }

    private static void RequestTable()
    {
        // The SceneAsset API is found by reflection, so this class still works without that
        // assembly; the table can then come only from CaptureTableDuringVisit.
        Type assetApi = Type.GetType("R2API.SceneAssetAPI, R2API.SceneAsset");
        System.Reflection.MethodInfo request = assetApi?.GetMethod(
            "AddAssetRequest", [typeof(string), typeof(Action<GameObject[]>)]);
        if (request == null)
        {
            Log.Warning("Bazaar Wandering CHEF's table requires R2API.SceneAsset.");
            return;
        }

        // PrepareTable receives the Exchange scene's root objects.
        try { request.Invoke(null, [ExchangeScene, (Action<GameObject[]>)PrepareTable]); }
        catch (Exception ex) { Log.Warning("Could not request Wandering CHEF's table: " + ex); }
    }

    /// <summary>
    /// Fallback for a real visit to the Exchange: when a meal-prep state starts there, the template
    /// is built from the live scene if it is still missing.
    /// </summary>
    private static void CaptureTableDuringVisit(MealPrepBaseState __instance)
    {
        if (tablePrefab) return;
        UnityEngine.SceneManagement.Scene scene = __instance.gameObject.scene;
        if (scene.name == ExchangeScene) PrepareTable(scene.GetRootGameObjects());
    }

    private static void PrepareTable(GameObject[] sceneRoots)
    {
        if (tablePrefab) return;
        // Inactive objects are searched too. The match is a Transform named Table whose parent is
        // the meal-prep group.
        Transform table = sceneRoots.SelectMany(root => root.GetComponentsInChildren<Transform>(true)).FirstOrDefault(
            transform => transform.name == "Table" &&
                transform.parent && transform.parent.name == MealPrepGroup);
        if (!table) { Log.Warning("Bazaar Wandering CHEF: Computational Exchange did not contain GROUP: Meal Prep/Table."); return; }

        // Picks the meal-prep controller whose crafting controller is nearest the table, compared
        // by squared distance.
        MealPrepController controller = sceneRoots.SelectMany(root => root.GetComponentsInChildren<MealPrepController>(true))
            .Where(controller => controller.craftingController)
            .OrderBy(controller => (controller.craftingController.transform.position - table.position).sqrMagnitude).FirstOrDefault();
        Matrix4x4 anchorMatrix;
        Quaternion anchorRotation;
        Vector3 anchorScale;
        if (controller)
        {
            Transform anchor = controller.craftingController.transform;
            anchorMatrix = anchor.localToWorldMatrix; anchorRotation = anchor.rotation; anchorScale = anchor.lossyScale;
        }
        else if (!TryGetAuthoredChefAnchor(sceneRoots, table.position, out anchorMatrix, out anchorRotation, out anchorScale))
        {
            Log.Warning("Bazaar Wandering CHEF: found the counter, but couldn't resolve the cooking anchor during preload. Will retry when the Exchange chef spawns.");
            // Leaves tablePrefab null, so a later CaptureTableDuringVisit can try again.
            return;
        }
        // Scene roots disappear on load; keep a private template.
        GameObject asset = PrefabAPI.InstantiateClone(table.gameObject, "melreVex_WanderingChefTable", false);
        Transform cybernetic = asset.transform.Find("Cyberification");
        if (cybernetic) UnityEngine.Object.DestroyImmediate(cybernetic.gameObject);
        Transform mesh = asset.transform.Find(CounterMesh);
        Component[] components = asset.GetComponentsInChildren<Component>(true);
        // Walking backwards destroys later components first, so a component is not removed while
        // another one that requires it remains. Only visuals survive, plus the mesh collider on
        // the counter mesh itself.
        for (int index = components.Length - 1; index >= 0; index--)
        {
            Component component = components[index];
            // A null entry, such as a missing script, is skipped.
            if (!component || component is Transform or Renderer or MeshFilter or ParticleSystem or Light ||
                (component is MeshCollider && component.transform == mesh)) continue;
            UnityEngine.Object.DestroyImmediate(component);
        }

        // The table's world pose is re-expressed relative to the anchor. For example, a table
        // scale of (2,2,2) under an anchor scale of (1,1,1) gives a local scale of (2,2,2), so
        // parenting under a chef anchor of the same scale restores the original size.
        Vector3 scale = table.lossyScale;
        asset.transform.SetLocalPositionAndRotation(anchorMatrix.inverse.MultiplyPoint3x4(table.position), Quaternion.Inverse(anchorRotation) * table.rotation);
        asset.transform.localScale = new(scale.x / anchorScale.x, scale.y / anchorScale.y, scale.z / anchorScale.z);
        tablePrefab = asset;
        Log.Info("Bazaar Wandering CHEF: prepared the Computational Exchange counter.");
        // Wakes any chefs that spawned before the template was ready.
        TablePrepared?.Invoke();
    }

    /// <summary>
    /// Finds the nearest spawn point or instantiate-prefab point whose prefab contains a meal-prep
    /// controller with a crafting controller. It returns where that crafting controller would sit
    /// in the world.
    /// </summary>
    private static bool TryGetAuthoredChefAnchor(
        GameObject[] roots, Vector3 tablePosition,
        out Matrix4x4 anchorMatrix, out Quaternion anchorRotation, out Vector3 anchorScale)
    {
        IEnumerable<(GameObject prefab, Vector3 position, Quaternion rotation)> points = roots
            .SelectMany(root => root.GetComponentsInChildren<InstantiatePrefabBehavior>(true))
            .Where(point => point.targetTransform).Select(point =>
                (point.prefab, point.targetTransform.position,
                 point.copyTargetRotation ? point.targetTransform.rotation : Quaternion.identity))
            .Concat(roots.SelectMany(root => root.GetComponentsInChildren<RoR2.Networking.GenericSceneSpawnPoint>(true))
                .Select(point => (point.networkedObjectPrefab, point.transform.position, point.transform.rotation)));
        foreach ((GameObject prefab, Vector3 position, Quaternion rotation) in points.OrderBy(point => (point.position - tablePosition).sqrMagnitude))
        {
            if (!prefab) continue;
            MealPrepController controller = prefab.GetComponentInChildren<MealPrepController>(true);
            if (!controller || !controller.craftingController) continue;
            Transform authored = prefab.transform, chef = controller.craftingController.transform;
            // Places the prefab root at the spawn pose, then applies the crafting controller's
            // pose relative to that root, which is the root's world-to-local followed by the
            // controller's local-to-world.
            anchorMatrix = Matrix4x4.TRS(position, rotation, authored.localScale)
                * authored.worldToLocalMatrix * chef.localToWorldMatrix;
            anchorRotation = rotation * Quaternion.Inverse(authored.rotation) * chef.rotation;
            anchorScale = anchorMatrix.lossyScale;
            return true;
        }
        // The out values are defaulted when no prefab qualifies.
        anchorMatrix = default; anchorRotation = default; anchorScale = default;
        return false;
    }

    private static void ConfigureChef(GameObject instance)
    {
        CraftingController controller = instance.GetComponentInChildren<CraftingController>(true);
        Component chef = WanderingChef.Controller(controller);
        if (!chef) throw new InvalidOperationException("The Bazaar Chef has no cooking controller.");

        // This offer is captured by the closure below and shared by every menu of this chef.
        RecipeOffer offer = new() { IngredientCount = controller.ingredientCount };
        WanderingChef.ChefQueue queue = WanderingChef.QueueFor(chef);
        queue.MenuPrefab = menuPrefab;
        // GetComponent finds RestrictedMenu because the queue builds menus from the menu clone.
        // Each owner's recipe comes from ChooseRecipe.
        queue.PrepareMenu = menu => menu.GetComponent<RestrictedMenu>().Recipe = ChooseRecipe(offer, menu.Owner);
    }

    private static void RefreshMenu(PickupPickerController __instance, Interactor activator)
    {
        // Server only, and only for restricted menus.
        if (!NetworkServer.active || __instance is not CraftingController controller ||
            !controller.GetComponentInParent<RestrictedMenu>()) return;

        // The options are regenerated from the activator's current inventory, which also reruns
        // RestrictIngredients; the slots are cleared and bit 1 is marked so clients receive the
        // new state.
        controller.SetOptionsFromInteractor(activator);
        controller.ClearAllSlots();
        controller.SetDirtyBit(1u);
    }

    private static void AfterInteractability(PickupPickerController __instance, Interactor activator, ref Interactability __result)
    {
        // Applies only to pickers under a ChefTable, that is, the chef spawned from the cloned
        // prefab.
        if (__result == Interactability.Available && __instance.GetComponentInParent<ChefTable>() &&
            !BazaarUseCosts.CanPay(Config.ConfigManager.Get<int>(mealFee), activator)) __result = Interactability.ConditionsNotMet;
    }

    private static void AfterContext(PickupPickerController __instance, ref string __result)
    {
        int fee = Config.ConfigManager.Get<int>(mealFee);
        if (fee > 0 && __instance.GetComponentInParent<ChefTable>()) __result += BazaarUseCosts.FormatFee(fee);
    }

    /// <summary>
    /// Returning false skips BeginCookingServer. Unrestricted menus pass with a state of 0. A
    /// restricted order passes only if the reward is the assigned recipe, is not banned, and some
    /// catalog recipe for it matches the count, the number of ingredients and the items taken.
    /// </summary>
    private static bool ValidateOrder(Component __instance, Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count, out int __state)
    {
        __state = 0;
        RestrictedMenu menu = __instance.GetComponentInParent<RestrictedMenu>();
        if (!menu) return true;
        int fee = Config.ConfigManager.Get<int>(mealFee);
        if (!BazaarUseCosts.CanPay(fee, activator)) return false;
        if (itemsToTake == null || reward != menu.Recipe || HallowedPool.IsBanned(reward) ||
            !CraftableCatalog.resultToRecipeSearchTable.TryGetValue(reward, out List<CraftableCatalog.RecipeEntry> outputs) ||
            !outputs.Any(recipe =>
                recipe.amountToDrop == count &&
                recipe.possibleIngredients.Length == itemsToTake.Length &&
                CraftableCatalog.ValidateRecipe(recipe, itemsToTake))) return false;
        WanderingChef.MenuProxy proxy = menu.GetComponent<WanderingChef.MenuProxy>();
        // The fee is recorded only when the proxy is not yet pending. For example, with a fee of
        // 3, the first order that makes it pending is charged 3, and a repeat call while it is
        // still pending records and charges nothing.
        if (proxy && !proxy.Pending) __state = fee;
        return true;
    }

    private static void ChargeMealFee(Component __instance, Interactor activator, int __state, bool __runOriginal)
    {
        // __runOriginal is false when a prefix skipped the original, so a rejected order is never
        // charged.
        if (!__runOriginal || __state == 0 || !NetworkServer.active) return;
        WanderingChef.MenuProxy proxy = __instance.GetComponentInParent<WanderingChef.MenuProxy>();
        if (proxy && proxy.Pending) BazaarUseCosts.Pay(__state, activator);
    }

    private static PickupIndex ChooseRecipe(RecipeOffer offer, CharacterMaster cook)
    {
        // A cook keeps one recipe per chef. PickupIndex.none is never cached, so a cook who had no
        // options is retried next time.
        if (offer.Recipes.TryGetValue(cook, out PickupIndex recipe)) return recipe;
        CraftableCatalog.RecipeEntry[] all = CraftableCatalog.GetAllRecipes();
        CraftableCatalog.FilterByEntitlement(ref all);
        // Candidates are entitled, unbanned recipes with this chef's slot count that the cook's
        // inventory can fill, reduced to distinct outputs.
        List<PickupIndex> outputs = [.. all.Where(recipe =>
            !HallowedPool.IsBanned(recipe.result) &&
            recipe.possibleIngredients.Length == offer.IngredientCount &&
            CanMake(recipe, cook.inventory, 0, new())).Select(recipe => recipe.result).Distinct()];
        if (outputs.Count == 0) return PickupIndex.none;
        // Prefers outputs no other cook holds. For example, from {A,B,C} with A already taken the
        // pick is from {B,C}; if all are taken, any of the three can be picked.
        List<PickupIndex> uncontested = outputs.FindAll(output => !offer.Recipes.ContainsValue(output));
        if (uncontested.Count > 0) outputs = uncontested;
        PickupIndex chosen = outputs[Run.instance.stageRng.RangeInt(0, outputs.Count)];
        offer.Recipes.Add(cook, chosen);
        return chosen;
    }

    /// <summary>
    /// Backtracking search: each slot takes an option the inventory still holds an unspent unit of,
    /// and used counts units per pickup across slots. For example, a recipe needing X twice with
    /// one X held fails, because the second slot finds spent 1 &gt;= held 1.
    /// </summary>
    private static bool CanMake(CraftableCatalog.RecipeEntry recipe, Inventory inventory, int slot, Dictionary<PickupIndex, int> used)
    {
        if (slot == recipe.possibleIngredients.Length) return true;
        foreach (PickupIndex option in recipe.possibleIngredients[slot].pickups ?? [])
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(option);
            if (pickup == null) continue;
            int held = 0;
            if (pickup.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(pickup.itemIndex);
                // Items count only if they are removable and not hidden, or if they are priority
                // scrap; equipment counts as one only when it is the current equipment.
                if (item && ((item.canRemove && !item.hidden) || item.ContainsTag(ItemTag.PriorityScrap)))
                    held = inventory.GetItemCountPermanent(pickup.itemIndex);
            }
            else if (pickup.equipmentIndex != EquipmentIndex.None && inventory.GetEquipmentIndex() == pickup.equipmentIndex) held = 1;
            used.TryGetValue(option, out int spent);
            if (spent >= held) continue;
            used[option] = spent + 1;
            if (CanMake(recipe, inventory, slot + 1, used)) return true;
            // Undoes this slot's use before trying the next option.
            used[option] = spent;
        }
        return false;
    }

    private static void RestrictIngredients(CraftingController __instance, List<PickupPickerController.Option> __result)
    {
        RestrictedMenu menu = __instance.GetComponentInParent<RestrictedMenu>();
        if (!menu || __result is null) return;

        // When the recipe is none, banned or not in the catalog, the set stays empty and every
        // option is removed.
        HashSet<PickupIndex> allowed = [];
        PickupIndex recipe = menu.Recipe;
        if (!HallowedPool.IsBanned(recipe) && CraftableCatalog.resultToRecipeSearchTable.TryGetValue(recipe, out List<CraftableCatalog.RecipeEntry> recipes))
            foreach (CraftableCatalog.RecipeEntry entry in recipes)
                if (entry.possibleIngredients.Length == __instance.ingredientCount)
                    foreach (CraftableCatalog.IngredientSlotEntry slot in entry.possibleIngredients)
                        if (slot.pickups is not null) allowed.UnionWith(slot.pickups);

        __result.RemoveAll(option => !allowed.Contains(option.pickup.pickupIndex));
    }

    /// <summary>
    /// Before each store into _possibleRecipes, the stack holds the controller and the array.
    /// Pushing the controller and calling FilterRecipes replaces the array with the filtered one
    /// before the store.
    /// </summary>
    private static IEnumerable<CodeInstruction> FilterRecipesIL(IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.FieldInfo field = ReflectionTools.Field(typeof(CraftingController), "_possibleRecipes");
        System.Reflection.MethodInfo filter = ReflectionTools.Method(typeof(BazaarWanderingChef), nameof(FilterRecipes));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Stfld && Equals(instruction.operand, field))
            {
                CodeInstruction load = new(System.Reflection.Emit.OpCodes.Ldarg_0);
                // The labels move to the inserted load, so jumps that targeted the store still
                // pass through the filter.
                load.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return load;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, filter);
            }
            yield return instruction;
        }
    }

    private static CraftableCatalog.RecipeEntry[] FilterRecipes(CraftableCatalog.RecipeEntry[] recipes, CraftingController controller)
    {
        RestrictedMenu menu = controller.GetComponentInParent<RestrictedMenu>();
        // Unrestricted controllers keep the full array; restricted ones keep only unbanned recipes
        // for the assigned output that have this controller's slot count.
        if (!menu) return recipes;
        PickupIndex output = menu.Recipe;
        return Array.FindAll(recipes, recipe =>
            recipe.result == output && recipe.possibleIngredients.Length == controller.ingredientCount && !HallowedPool.IsBanned(recipe.result));
    }

    private static bool BeforeConfirm(CraftingController __instance)
    {
        RestrictedMenu menu = __instance.GetComponentInParent<RestrictedMenu>();
        if (!menu) return true;
        CraftableCatalog.RecipeEntry recipe = __instance.bestFitRecipe;
        // Confirmation proceeds only with every slot filled and a best-fit recipe that yields the
        // assigned, unbanned output.
        return recipe is not null && __instance.AllSlotsFilled() && recipe.result == menu.Recipe && !HallowedPool.IsBanned(recipe.result);
    }
}
