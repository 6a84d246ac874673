// Stand-in for the game's RoR2.WokController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class WokController : NetworkBehaviour, IInteractable
    {
        private class WokData
        {
            public bool unlockedChef;
        }

        private static Dictionary<NetworkInstanceId, WokData> wokDataDictionary = new Dictionary<NetworkInstanceId, WokData>();
        public Animator WokAnimator;

        public string GetContextString(Interactor activator) => null;

        public Interactability GetInteractability(Interactor activator) => Interactability.Available;

        public void OnInteractionBegin(Interactor activator)
        {
        }

        private void EvaluateChefVisibility()
        {
        }

        private void RpcHideChef()
        {
        }
    }
}
