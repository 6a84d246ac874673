// Stand-in for the game's RoR2.CraftableCatalog: holds the recipes it is given, no game rules.
using System.Collections.Generic;
using System.Linq;

namespace RoR2
{
    public static class CraftableCatalog
    {
        public class IngredientSlotEntry
        {
            public int slotIndex;
            public IngredientTypeIndex type;
            public PickupIndex[] pickups;

            public IngredientSlotEntry(int slotIndex)
            {
                this.slotIndex = slotIndex;
            }
        }

        public class RecipeEntry
        {
            public Recipe recipe;
            public PickupIndex result;
            public int amountToDrop = 1;
            public IngredientSlotEntry[] possibleIngredients = new IngredientSlotEntry[0];

            public bool ValidateSelection(Inventory inventory)
            {
                return true;
            }
        }

        public static ResourceAvailability availability;
        public static Dictionary<PickupIndex, List<RecipeEntry>> resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
        public static Dictionary<PickupIndex, List<RecipeEntry>> pickupToIngredientSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
        private static List<RecipeEntry> allRecipes = new List<RecipeEntry>();

        public static RecipeEntry[] GetAllRecipes()
        {
            return allRecipes.ToArray();
        }

        /// <summary>
        /// This removes nothing, so recipes stay in whether or not their expansion is owned, unlike
        /// the game, which filters them by entitlement.
        /// </summary>
        public static void FilterByEntitlement(ref RecipeEntry[] source)
        {
        }

        public static bool ValidateRecipe(RecipeEntry recipe, PickupIndex[] ingredients)
        {
            if (recipe.possibleIngredients.Length != ingredients.Length) return false;
            for (int i = 0; i < ingredients.Length; i++)
            {
                PickupIndex[] allowed = recipe.possibleIngredients[i].pickups;
                if (allowed != null && !allowed.Contains(ingredients[i])) return false;
            }
            return true;
        }
    }
}
