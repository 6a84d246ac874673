// Stand-in for the game's RoR2.Interactor: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Interactor : NetworkBehaviour
    {
        public float maxInteractionDistance = 1f;
        public bool isRemoteOp;

        /// <summary>
        /// Always null in this stub, unlike the game, which searches along the ray and around the
        /// overlap position for an interactable.
        /// </summary>
        public GameObject FindBestInteractableObject(Ray raycastRay, float maxRaycastDistance, Vector3 overlapPosition, float overlapRadius) => null;

        public void AttemptInteraction(GameObject interactableObject)
        {
            PerformInteraction(interactableObject);
        }

        public void PerformInteraction(GameObject interactableObject)
        {
            if (!interactableObject) return;
            IInteractable interactable = interactableObject.GetComponent<IInteractable>();
            if (interactable == null || interactable.GetInteractability(this) != Interactability.Available) return;
            interactable.OnInteractionBegin(this);
            GlobalEventManager.instance?.OnInteractionBegin(this, interactable, interactableObject);
        }
    }
}
