// Stand-in for the game's RoR2.Projectile.ProjectileLocator: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileLocator : MonoBehaviour
    {
        private void OnEnable() => InstanceTracker.Add(this);

        private void OnDisable() => InstanceTracker.Remove(this);
    }
}
