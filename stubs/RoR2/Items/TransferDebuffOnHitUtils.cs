// Stand-in for the game's RoR2.Items.TransferDebuffOnHitUtils: no transfer without game rules.
namespace RoR2.Items
{
    /// <summary>
    /// All three methods here have empty bodies and change nothing.
    /// </summary>
    public static class TransferDebuffOnHitUtils
    {
        public static void FireProjectile(CharacterBody attackerBody, CharacterBody victimBody, ItemIndex itemIndex)
        {
        }

        public static void TransferItem(CharacterBody fromBody, CharacterBody toBody, ItemIndex itemIndex)
        {
        }

        public static void TransferItemToNearest(CharacterBody fromBody, ItemIndex itemIndex)
        {
        }
    }
}
