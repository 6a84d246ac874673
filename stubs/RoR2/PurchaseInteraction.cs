// Stand-in for the game's RoR2.PurchaseInteraction: plain values; a purchase pays through the cost type and raises onPurchase.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public bool available = true;
        public int cost;
        public bool automaticallyScaleCostWithDifficulty;
        public bool setUnavailableOnTeleporterActivated;
        public bool isShrine;
        public bool disableSpawnOnInteraction;
        public bool saleStarCompatible;
        public bool shouldProximityHighlight = true;
        public GameObject lockGameObject;
        public string[] purchaseStatNames = Array.Empty<string>();
        public PurchaseEvent onPurchase = new PurchaseEvent();
        public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();
        public PurchaseAvailabilityEvent onSetAvailable = new PurchaseAvailabilityEvent();
        public PurchaseAvailabilityEvent onSetUnavailable = new PurchaseAvailabilityEvent();
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0);

        public string NetworkdisplayNameToken
        {
            get => displayNameToken;
            set => displayNameToken = value;
        }

        public string NetworkcontextToken
        {
            get => contextToken;
            set => contextToken = value;
        }

        public CostTypeIndex NetworkcostType
        {
            get => costType;
            set => costType = value;
        }

        public bool Networkavailable
        {
            get => available;
            set => available = value;
        }

        public int Networkcost
        {
            get => cost;
            set => cost = value;
        }

        private void Start()
        {
            if (automaticallyScaleCostWithDifficulty && Run.instance) Networkcost = Run.instance.GetDifficultyScaledCost(cost);
        }

        public void ScaleCost(float scalar) => Networkcost = (int)(cost * scalar);

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);

        public bool CanBeAffordedByInteractor(Interactor activator) => CostTypeCatalog.GetCostTypeDef(costType)?.IsAffordable(cost, activator) ?? true;

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available || lockGameObject) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        /// <summary>
        /// This stub only pays and raises onPurchase, while the game's version also raises
        /// onDetailedPurchaseServer and records the purchase stats.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!CanBeAffordedByInteractor(activator)) return;
            CostTypeCatalog.GetCostTypeDef(costType)?.PayCost(cost, activator, gameObject, rng, ItemIndex.None);
            onPurchase?.Invoke(activator);
        }

        public void SetAvailable(bool newAvailable)
        {
            Networkavailable = newAvailable;
            if (newAvailable) onSetAvailable?.Invoke();
            else onSetUnavailable?.Invoke();
        }

        private void UpdateHologramContent(GameObject hologramContentObject)
        {
        }

        private void OnDestroy()
        {
        }

        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }
    }
}
