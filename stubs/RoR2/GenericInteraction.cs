// Stand-in for the game's RoR2.GenericInteraction: plain values, no game rules.
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class GenericInteraction : NetworkBehaviour, IInteractable
    {
        public Interactability interactability = Interactability.Available;
        public bool shouldIgnoreSpherecastForInteractibility;
        public string contextToken;
        public InteractorUnityEvent onActivation = new InteractorUnityEvent();
        public bool shouldShowOnScanner = true;

        [System.Serializable]
        public class InteractorUnityEvent : UnityEvent<Interactor>
        {
        }

        string IInteractable.GetContextString(Interactor activator) => Language.GetString(contextToken);

        Interactability IInteractable.GetInteractability(Interactor activator) => interactability;

        void IInteractable.OnInteractionBegin(Interactor activator)
        {
            onActivation.Invoke(activator);
        }

        bool IInteractable.ShouldIgnoreSpherecastForInteractibility(Interactor activator) => shouldIgnoreSpherecastForInteractibility;

        bool IInteractable.ShouldShowOnScanner() => shouldShowOnScanner;
    }
}
