// Stand-in for the game's RoR2.DetailedPurchaseEvent: a Unity event with the purchase's cost context and results.
using System;
using UnityEngine.Events;

namespace RoR2
{
    [Serializable]
    public class DetailedPurchaseEvent : UnityEvent<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults>
    {
    }
}
