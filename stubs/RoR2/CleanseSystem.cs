// Stand-in for the game's RoR2.CleanseSystem: no cleansing rules.
namespace RoR2
{
    public static class CleanseSystem
    {
        public static void CleanseBodyServer(CharacterBody characterBody, bool removeDebuffs, bool removeBuffs, bool removeCooldownBuffs, bool removeDots, bool removeStun, bool removeNearbyProjectiles)
        {
        }
    }
}
