// Stand-in for the game's RoR2.Projectile.FireProjectileInfo: plain values, no game rules.
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public bool useSpeedOverride;
        private float _speedOverride;
        public bool useFuseOverride;
        private float _fuseOverride;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DamageTypeCombo? damageTypeOverride;
        public int comboNumber;
        public float? childFuseOverride;

        public float speedOverride
        {
            get => _speedOverride;
            set
            {
                useSpeedOverride = true;
                _speedOverride = value;
            }
        }

        public float fuseOverride
        {
            get => _fuseOverride;
            set
            {
                useFuseOverride = true;
                _fuseOverride = value;
            }
        }
    }
}
