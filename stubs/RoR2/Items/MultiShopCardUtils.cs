// Stand-in for the game's RoR2.Items.MultiShopCardUtils: no cash-back without game rules.
namespace RoR2.Items
{
    public static class MultiShopCardUtils
    {
        private static void OnPurchase(CostTypeDef.PayCostContext context, int moneyCost)
        {
        }
    }
}
