// Stand-in for the game's RoR2.TrialGongInteraction: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class TrialGongInteraction : NetworkBehaviour, IInteractable
    {
        public string GetContextString(Interactor activator) => null;

        public Interactability GetInteractability(Interactor activator) => Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
        }
    }
}
