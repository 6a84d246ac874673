// Stand-in for the game's RoR2.DeathProjectile: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DeathProjectile : MonoBehaviour
    {
        public float baseDuration = 8f;
        public float radius = 500f;
    }
}
