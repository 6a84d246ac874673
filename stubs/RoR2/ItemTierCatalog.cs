// Stand-in for the game's RoR2.ItemTierCatalog: no tier defs are registered, so look-ups find nothing.
namespace RoR2
{
    public static class ItemTierCatalog
    {
        public static ItemTierDef GetItemTierDef(ItemTier itemTier) => null;
    }
}
