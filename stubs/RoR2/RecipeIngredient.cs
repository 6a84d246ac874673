// Stand-in for the game's RoR2.RecipeIngredient: plain values, no game rules.
using System;

namespace RoR2
{
    [Serializable]
    public class RecipeIngredient
    {
        public IngredientTypeIndex type;
        public UnityEngine.Object pickup;
        public PickupIndex pickupIndex = PickupIndex.none;
        public ItemTag[] requiredTags = Array.Empty<ItemTag>();
        public ItemTag[] forbiddenTags = Array.Empty<ItemTag>();
    }
}
