// Stand-in for the game's RoR2.TimedChestController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class TimedChestController : NetworkBehaviour, IInteractable
    {
        public float lockTime = 600f;
        public bool purchased;

        private int remainingTime => (int)(lockTime - (Run.instance ? Run.instance.GetRunStopwatch() : 0f));

        public Interactability GetInteractability(Interactor activator) => purchased ? Interactability.Disabled : remainingTime > 0 ? Interactability.Available : Interactability.ConditionsNotMet;

        public void OnInteractionBegin(Interactor activator) => purchased = true;
    }
}
