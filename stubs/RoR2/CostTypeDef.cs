// Stand-in for the game's RoR2.CostTypeDef: plain values, no game rules.
using System.Text;
using UnityEngine;

namespace RoR2
{
    public class CostTypeDef
    {
        public delegate bool IsAffordableDelegate(CostTypeDef costTypeDef, IsAffordableContext context);

        public delegate void PayCostDelegate(CostTypeDef costTypeDef, PayCostContext context);

        public struct IsAffordableContext
        {
            public int cost;
            public Interactor activator;
        }

        public class PayCostContext
        {
            public int cost;
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public GameObject purchasedObject;
            public PurchaseInteraction purchaseInteraction;
            public PayCostResults results;
            public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
            public CostTypeDef costTypeDef;
        }

        public class PayCostResults
        {
        }

        public string name;
        public CostTypeIndex costTypeIndex = CostTypeIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public ColorCatalog.ColorIndex colorIndex;
        public string costStringFormatToken;
        public IsAffordableDelegate isAffordable;
        public PayCostDelegate payCost;

        public bool IsAffordable(int cost, Interactor activator)
        {
            return isAffordable == null || isAffordable(this, new IsAffordableContext { cost = cost, activator = activator });
        }

        public PayCostResults PayCost(int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex)
        {
            PayCostContext context = new PayCostContext { cost = cost, activator = activator, purchasedObject = purchasedObject, rng = rng, avoidedItemIndex = avoidedItemIndex, costTypeDef = this, results = new PayCostResults() };
            context.activatorBody = activator ? activator.GetComponent<CharacterBody>() : null;
            payCost?.Invoke(this, context);
            return context.results;
        }

        public void BuildCostString(int cost, StringBuilder stringBuilder)
        {
            stringBuilder.Append(string.Format(Language.GetString(costStringFormatToken ?? ""), cost));
        }

        /// <summary>
        /// forWorldDisplay and includeColor are ignored, so this gives plain BuildCostString text
        /// without the colour styling the game adds.
        /// </summary>
        public void BuildCostStringStyled(int cost, StringBuilder stringBuilder, bool forWorldDisplay, bool includeColor = true)
        {
            BuildCostString(cost, stringBuilder);
        }
    }
}
