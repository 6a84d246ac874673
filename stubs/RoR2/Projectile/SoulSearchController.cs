// Stand-in for the game's RoR2.Projectile.SoulSearchController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class SoulSearchController : MonoBehaviour
    {
        public float maxSeekDistance = 20f;
    }
}
