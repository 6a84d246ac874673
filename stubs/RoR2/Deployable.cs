// Stand-in for the game's RoR2.Deployable: plain values, no game rules.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
        public UnityEvent onUndeploy = new UnityEvent();
    }
}
