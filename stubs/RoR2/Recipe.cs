// Stand-in for the game's RoR2.Recipe: plain values, no game rules.
using System;

namespace RoR2
{
    [Serializable]
    public class Recipe
    {
        public CraftableDef craftableDef;
        public int indexInCraftableDef;
        public int amountToDrop = 1;
        public int priority;
        public RecipeIngredient[] ingredients = Array.Empty<RecipeIngredient>();
    }
}
