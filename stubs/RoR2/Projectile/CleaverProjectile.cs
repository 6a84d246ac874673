// Stand-in for the game's RoR2.Projectile.CleaverProjectile: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    public class CleaverProjectile : NetworkBehaviour
    {
        public float maxTravelDistance = 27.5f;
        public bool charged;
        public OverlapAttack IdleOverlapAttack;

        private void Start()
        {
        }

        public void ChargeCleaver()
        {
        }
    }
}
