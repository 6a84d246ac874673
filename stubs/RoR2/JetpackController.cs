// Stand-in for the game's RoR2.JetpackController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class JetpackController : NetworkBehaviour
    {
        public float duration = 15f;
        public float acceleration = 20f;
        public float boostSpeedMultiplier = 3f;
        public float boostCooldown = 0.5f;

        private void Start()
        {
        }
    }
}
