// Stand-in for the game's RoR2.CostTypeCatalog: one plain CostTypeDef per index.
using System;

namespace RoR2
{
    public static class CostTypeCatalog
    {
        private static class LunarItemOrEquipmentCostTypeHelper
        {
            private static ItemIndex[] lunarItemIndices = Array.Empty<ItemIndex>();
            private static EquipmentIndex[] lunarEquipmentIndices = Array.Empty<EquipmentIndex>();

            public static bool IsAffordable(CostTypeDef costTypeDef, CostTypeDef.IsAffordableContext context)
            {
                // Both arrays always stay empty here, so lunar costs are never affordable, unlike
                // the game, which checks the activator's inventory.
                return lunarItemIndices.Length + lunarEquipmentIndices.Length > 0;
            }

            public static void PayCost(CostTypeDef costTypeDef, CostTypeDef.PayCostContext context)
            {
            }
        }

        private static readonly CostTypeDef[] costTypeDefs = Create();

        private static CostTypeDef[] Create()
        {
            CostTypeDef[] defs = new CostTypeDef[(int)CostTypeIndex.Count];
            for (int i = 0; i < defs.Length; i++) defs[i] = new CostTypeDef { costTypeIndex = (CostTypeIndex)i, name = ((CostTypeIndex)i).ToString() };
            defs[(int)CostTypeIndex.WhiteItem].itemTier = ItemTier.Tier1;
            defs[(int)CostTypeIndex.GreenItem].itemTier = ItemTier.Tier2;
            defs[(int)CostTypeIndex.RedItem].itemTier = ItemTier.Tier3;
            defs[(int)CostTypeIndex.BossItem].itemTier = ItemTier.Boss;
            // Only this cost type gets delegates, so every other type, money included, is always
            // affordable and costs nothing to pay, unlike the game.
            defs[(int)CostTypeIndex.LunarItemOrEquipment].isAffordable = LunarItemOrEquipmentCostTypeHelper.IsAffordable;
            defs[(int)CostTypeIndex.LunarItemOrEquipment].payCost = LunarItemOrEquipmentCostTypeHelper.PayCost;
            return defs;
        }

        public static CostTypeDef GetCostTypeDef(CostTypeIndex costTypeIndex)
        {
            return costTypeIndex >= 0 && (int)costTypeIndex < costTypeDefs.Length ? costTypeDefs[(int)costTypeIndex] : null;
        }
    }
}
