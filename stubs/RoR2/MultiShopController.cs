// Stand-in for the game's RoR2.MultiShopController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class MultiShopController : NetworkBehaviour
    {
        public GameObject[] terminalGameObjects = new GameObject[0];
        public bool isTripleDroneVendor;
        public bool available = true;

        public bool Networkavailable
        {
            get => available;
            set => available = value;
        }

        private void Start()
        {
        }

        public void SetCloseOnTerminalPurchase(PurchaseInteraction terminalPurchaseInteraction, bool doCloseMultiShop)
        {
        }

        private void OnPurchase(CostTypeDef.PayCostContext payCostContext, CostTypeDef.PayCostResults payCostResult)
        {
            if (available) Networkavailable = false;
        }
    }
}
