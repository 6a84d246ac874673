// Stand-in for the game's EntityStates.Commando states: tuning fields and empty state bodies.
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        public float duration = 0.4f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class SlideState : BaseState
    {
        public static float slideDuration = 0.4f;
        public static float jumpDuration = 0.6f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseSkillState
    {
        public static float damageCoefficient = 1f;
        public static float baseDuration = 0.2f;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// The muzzle name is ignored and no bullet is fired in this stub.
        /// </summary>
        public void FireBullet(string targetMuzzle) { }
    }

    public class FireFMJ : GenericProjectileBaseState
    {
    }

    public class Sabotage : BaseState
    {
    }

    public class FireShotgunBlast : GenericBulletBaseState
    {
        public float delayBetweenShotgunBlasts = 0.2f;
        public int primaryReloadStockCount;
    }

    public class FireBarrage : BaseState
    {
        public static float damageCoefficient = 1f;
        public static float procCoefficient = 1f;
        public static int baseBulletCount = 6;
        public static float baseDurationBetweenShots = 0.12f;
        public static float totalDuration = 2f;
        public static float force;
        public static float minSpread;
        public static float maxSpread;
        public static float bulletRadius;
        public static string fireBarrageSoundString;
        public static GameObject effectPrefab;
        public static GameObject tracerEffectPrefab;
        public static GameObject hitEffectPrefab;
        public int bulletCount;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// Empty, so no barrage bullet is fired. The game fires one bullet per call.
        /// </summary>
        public void FireBullet() { }
    }

    public class ThrowGrenade : GenericProjectileBaseState
    {
        public override void PlayAnimation(float duration) { base.PlayAnimation(duration); }
        public override void ModifyProjectileInfo(ref FireProjectileInfo fireProjectileInfo) { base.ModifyProjectileInfo(ref fireProjectileInfo); }
    }
}

namespace EntityStates.Commando.StickyGrenade
{
    public class StickyGrenadeExplodeState : BaseState
    {
        public float blastRadius = 8.25f;

        public void Fire() { }
    }

    public class StickyGrenadeStuckState : BaseState
    {
        public float timeBeforeDespawn = 8f;

        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
