// Stand-in for the game's RoR2.CharacterDirection: plain values, no turning.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterDirection : NetworkBehaviour
    {
        public Transform targetTransform;

        public Vector3 forward
        {
            get => transform.forward;
            set => transform.forward = value;
        }
    }
}
