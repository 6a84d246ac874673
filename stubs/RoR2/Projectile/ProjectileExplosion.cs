// Stand-in for the game's RoR2.Projectile.ProjectileExplosion: plain values, no blast.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileExplosion : MonoBehaviour
    {
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public float blastRadius;
        public float blastDamageCoefficient;
        public float blastProcCoefficient = 1f;
        public AttackerFiltering blastAttackerFiltering;
        public Vector3 bonusBlastForce;
        public GameObject childrenProjectilePrefab;
        public int childrenCount;
        public float childrenDamageCoefficient;
        public bool preserveExplosionScale;

        public void SetExplosionRadius(float newRadius) => blastRadius = newRadius;

        protected virtual void InitializeChild(GameObject childProjectileInstance)
        {
        }
    }
}
