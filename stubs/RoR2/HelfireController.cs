// Stand-in for the game's RoR2.HelfireController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class HelfireController : NetworkBehaviour
    {
        public float baseRadius = 15f;
        public float dotDuration = 12f;
        public float interval = 0.25f;
        public float healthFractionPerSecond = 0.05f;
        public float allyDamageScalar = 0.5f;
    }
}
