// Stand-in for the game's EntityStates.GenericBulletBaseState: bullet tuning fields, fires nothing.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class GenericBulletBaseState : BaseState
    {
        public float baseDuration = 0.1f;
        public int bulletCount = 1;
        public float maxDistance = 50f;
        public float bulletRadius;
        public float damageCoefficient = 0.1f;
        public float procCoefficient = 1f;
        public float force = 100f;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public string muzzleName;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// FireBullet is empty in this stub, so no bullet is ever fired and the tuning fields are
        /// never read; the game's version builds and fires a bullet attack from them along aimRay.
        /// </summary>
        public virtual void FireBullet(Ray aimRay) { }
    }
}
