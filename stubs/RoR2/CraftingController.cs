// Stand-in for the game's RoR2.CraftingController: holds its slots and options, no crafting rules.
using System;
using UnityEngine.Events;

namespace RoR2
{
    public class CraftingController : PickupPickerController
    {
        public int ingredientCount = 2;
        public PickupIndex[] ingredients = new PickupIndex[0];
        public CraftableCatalog.RecipeEntry bestFitRecipe;
        public UnityEvent onPickupSelected = new UnityEvent();
        public UnityEvent onUniquePickupSelected = new UnityEvent();
        private CraftableCatalog.RecipeEntry[] _possibleRecipes = Array.Empty<CraftableCatalog.RecipeEntry>();

        public bool AllSlotsFilled()
        {
            return Array.TrueForAll(ingredients, p => p != PickupIndex.none);
        }

        public void SetOptionsFromInteractor(Interactor activator)
        {
            options = GetGeneratedOptionsFromInteractor(activator).ToArray();
        }

        private void UpdateSlot(PickupIndex pickupIndex, int slot)
        {
            if (slot >= 0 && slot < ingredients.Length) ingredients[slot] = pickupIndex;
            AttemptFindPossibleRecipes();
        }

        public void ClearSlot(int index)
        {
            UpdateSlot(PickupIndex.none, index);
        }

        public void ClearAllSlots()
        {
            ingredients = new PickupIndex[ingredientCount];
            for (int i = 0; i < ingredients.Length; i++) ingredients[i] = PickupIndex.none;
            bestFitRecipe = null;
        }

        private void AttemptFindPossibleRecipes()
        {
            CraftableCatalog.RecipeEntry[] all = CraftableCatalog.GetAllRecipes();
            CraftableCatalog.FilterByEntitlement(ref all);
            _possibleRecipes = Array.FindAll(all, r => CraftableCatalog.ValidateRecipe(r, ingredients));
            bestFitRecipe = _possibleRecipes.Length > 0 ? _possibleRecipes[0] : null;
        }

        public void OnConfirmServer()
        {
        }
    }
}
