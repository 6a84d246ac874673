// Stand-in for the game's RoR2.Items.WardOnLevelManager: no wards without game rules.
namespace RoR2.Items
{
    public static class WardOnLevelManager
    {
        private static void OnCharacterLevelUp(CharacterBody characterBody)
        {
        }
    }
}
