// Stand-in for the game's RoR2.BulletAttack: holds its settings; Fire hits nothing.
using UnityEngine;

namespace RoR2
{
    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot, RiotShotgun, Slug }

        public struct BulletHit
        {
            public Vector3 direction;
            public Vector3 point;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
            public bool isSniperHit;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public delegate void ModifyOutgoingDamageCallback(BulletAttack bulletAttack, ref BulletHit hitInfo, DamageInfo damageInfo);

        public static readonly HitCallback defaultHitCallback = DefaultHitCallbackImplementation;

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public float spreadPitchScale = 1f;
        public float spreadYawScale = 1f;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float force;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public bool isCrit;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public float radius;
        public bool smartCollision;
        public LayerMask stopperMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public float maxDistance = 200f;
        public bool sniper;
        public HitCallback hitCallback = defaultHitCallback;
        public ModifyOutgoingDamageCallback modifyOutgoingDamageCallback;

        /// <summary>
        /// This only reports whether a hurt box was hit. The game's default callback also applies
        /// damage and force to what it hit.
        /// </summary>
        private static bool DefaultHitCallbackImplementation(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            return hitInfo.hitHurtBox;
        }

        public void Fire()
        {
        }
    }
}
