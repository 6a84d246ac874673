// Stand-in for the game's RoR2.Projectile.ProjectileFuse: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileFuse : MonoBehaviour
    {
        public float fuse;
    }
}
