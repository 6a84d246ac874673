// Stand-in for the game's EntityStates.Mage states (Artificer): tuning fields and empty state bodies.
using RoR2.Projectile;
using UnityEngine;

namespace EntityStates.Mage
{
    public class MageCharacterMain : GenericCharacterMain
    {
    }

    public class FlyUpState : MageCharacterMain
    {
        public static float duration = 0.4f;
        public static float blastAttackRadius = 8f;
        public static float blastAttackDamageCoefficient = 8f;
        public static float blastAttackProcCoefficient = 1f;
        public static AnimationCurve speedCoefficientCurve;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void HandleMovements() { base.HandleMovements(); }
    }
}

namespace EntityStates.Mage.Weapon
{
    public class FireFireBolt : BaseSkillState
    {
        public GameObject projectilePrefab;
        public float damageCoefficient = 2.2f;
        public string attackSoundString;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireLightningBolt : FireFireBolt
    {
    }

    public class BaseChargeBombState : BaseSkillState
    {
        public float baseDuration = 1.5f;
        public float minChargeDuration = 0.2f;
        public GameObject chargeEffectPrefab;
        public string chargeSoundString;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class BaseThrowBombState : BaseState
    {
        public GameObject projectilePrefab;
        public GameObject muzzleflashEffectPrefab;
        public float baseDuration = 0.4f;
        public float minDamageCoefficient;
        public float maxDamageCoefficient;
        public float charge;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public virtual void ModifyProjectile(ref FireProjectileInfo projectileInfo) { }
    }

    public class ChargeNovabomb : BaseChargeBombState
    {
    }

    public class ThrowNovabomb : BaseThrowBombState
    {
    }

    public class ChargeIcebomb : BaseChargeBombState
    {
    }

    public class ThrowIcebomb : BaseThrowBombState
    {
    }

    public class PrepWall : BaseState
    {
        public static float baseDuration = 0.5f;
        public static float damageCoefficient = 1f;
        public static GameObject projectilePrefab;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class FireEarthShards : BaseState
    {
        public static float damageCoefficient = 1f;
        public static int maxProjectiles = 5;
        public static GameObject projectilePrefab;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Flamethrower : BaseState
    {
        public static float baseFlamethrowerDuration = 2f;
        public static float tickFrequency = 4f;
        public static float totalDamageCoefficient = 10f;
        public static float procCoefficientPerTick = 1f;
        public static float maxDistance = 20f;
        public static float radius = 2f;
        public static float ignitePercentChance = 50f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty in this stub, so no flame bullet attack is fired, unlike the game, where each call
        /// fires one flamethrower tick from the named muzzle.
        /// </summary>
        public void FireGauntlet(string muzzleString) { }
    }
}
