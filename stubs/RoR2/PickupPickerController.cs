// Stand-in for the game's RoR2.PickupPickerController: plain values, no game rules.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace RoR2
{
    public class PickupPickerController : NetworkBehaviour, IInteractable
    {
        [Serializable]
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;

            public PickupIndex pickupIndex => pickup.pickupIndex;
        }

        public string contextString;
        public bool available = true;
        public bool isRebirthChoice;
        public bool canUseTemporaryItems;
        public bool canUseRentalItems;
        public bool allowRemoteOpInteraction;
        public Option[] options = Array.Empty<Option>();
        private int maxOptionCount = 1;

        public string GetContextString(Interactor activator) => Language.GetString(contextString);

        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;

        public bool ShouldShowOnScanner() => true;

        public bool ShouldProximityHighlight() => true;

        /// <summary>
        /// Interacting does nothing in this stub, while in the game it opens the option panel for
        /// the activator.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        public void SetOptionsServer(Option[] newOptions) => options = newOptions;

        public void SetMaxOptionCount(int newMaxOptionCount) => maxOptionCount = newMaxOptionCount;

        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator) => new List<Option>(options);

        public void HandlePickupSelected(int choiceIndex)
        {
            if (choiceIndex >= 0 && choiceIndex < options.Length && options[choiceIndex].available) AddPickupSelected(choiceIndex);
        }

        public bool AddPickupSelected(int choiceIndex)
        {
            if (--maxOptionCount <= 0) KillPanel();
            return true;
        }

        public void KillPanel()
        {
        }

        public void OnDisplayBegin(NetworkUIPromptController networkUIPromptController, LocalUser localUser, CameraRigController cameraRigController)
        {
        }

        public void RerollCurrentOptions()
        {
        }

        public static Option[] GetOptionsFromPickupState(UniquePickup pickupState) => new[] { new Option { pickup = pickupState, available = true } };

        public static Option[] GenerateOptionsFromDropTable(int numOptions, PickupDropTable dropTable, Xoroshiro128Plus rng)
        {
            List<UniquePickup> pickups = new List<UniquePickup>();
            dropTable.GenerateDistinctPickups(pickups, numOptions, rng);
            return pickups.ConvertAll(pickup => new Option { pickup = pickup, available = true }).ToArray();
        }

        public static Option[] GenerateOptionsFromDropTablePlusForcedStorm(int numOptions, PickupDropTable dropTable, PickupDropTable stormDropTable, Xoroshiro128Plus rng) => GenerateOptionsFromDropTable(numOptions, dropTable, rng);
    }
}
