// Stand-in for the game's RoR2.GenericPickupController: plain values, no game rules.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class GenericPickupController : NetworkBehaviour, IInteractable
    {
        [Flags]
        public enum PickupArtifactFlag
        {
            NONE = 0, COMMAND = 1, DELUSION = 2
        }

        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public UniquePickup pickup;
            public PickupPickerController.Option[] pickerOptions;
            public int maxOptionCount;
            public GameObject prefabOverride;
            public PickupArtifactFlag artifactFlag;
            public ChestBehavior chest;
            public bool duplicated;
        }

        public static event Action<CharacterBody, UniquePickup> onPickupConsumed;

        public PickupDisplay pickupDisplay;
        public bool Duplicated;
        public bool consumed;
        public PickupArtifactFlag artifactFlag;
        private UniquePickup _pickupState;

        public UniquePickup Network_pickupState
        {
            get => _pickupState;
            set
            {
                _pickupState = value;
                ForcePickupDisplayUpdate();
            }
        }

        public UniquePickup pickup
        {
            get => _pickupState;
            set => Network_pickupState = value;
        }

        public PickupIndex pickupIndex => _pickupState.pickupIndex;

        public PickupIndex GetPickupIndex() => _pickupState.pickupIndex;

        public void ForcePickupDisplayUpdate()
        {
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
        }

        /// <summary>
        /// This stub builds a bare GameObject with only this component and does not spawn it on the
        /// network, unlike the game, which instantiates a networked pickup prefab.
        /// </summary>
        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            GameObject gameObject = new GameObject("GenericPickup");
            gameObject.transform.position = createPickupInfo.position;
            gameObject.transform.rotation = createPickupInfo.rotation;
            GenericPickupController controller = gameObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            controller.artifactFlag = createPickupInfo.artifactFlag;
            return controller;
        }

        public static bool BodyHasPickupPermission(CharacterBody body, UniquePickup pickupState) => body;

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickupState)
        {
        }

        /// <summary>
        /// In this stub a grant only marks the pickup consumed and raises the two events; no item
        /// is added to the body's inventory, as it is in the game.
        /// </summary>
        public void AttemptGrant(CharacterBody body)
        {
            if (consumed || !BodyHasPickupPermission(body, pickup)) return;
            consumed = true;
            GlobalEventManager.onCharacterPickupItem?.Invoke(body, pickupIndex, 1);
            onPickupConsumed?.Invoke(body, pickup);
        }

        public string GetContextString(Interactor activator) => null;

        public Interactability GetInteractability(Interactor activator) => consumed ? Interactability.Disabled : Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
            AttemptGrant(activator ? activator.GetComponent<CharacterBody>() : null);
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;

        public bool ShouldProximityHighlight() => true;

        public bool ShouldShowOnScanner() => true;
    }
}
