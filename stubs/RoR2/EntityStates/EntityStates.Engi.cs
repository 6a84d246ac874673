// Stand-in for the game's EntityStates.Engi and EngiTurret states (Engineer): tuning fields and empty state bodies.
using RoR2;
using UnityEngine;

namespace EntityStates.Engi.EngiBubbleShield
{
    public class Deployed : EntityState
    {
        public static float lifetime = 15f;
        public static float delayToDeploy = 0.5f;
        public static string childLocatorString;
        public static GameObject destroyEffectPrefab;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }
}

namespace EntityStates.Engi.EngiMissilePainter
{
    public class BaseEngiMissilePainterState : BaseSkillState
    {
    }

    public class Startup : BaseEngiMissilePainterState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Paint : BaseEngiMissilePainterState
    {
        public static GameObject stickyTargetIndicatorPrefab;
        public static GameObject crosshairOverridePrefab;
        public static float maxDistance = 150f;
        public static float stackInterval = 0.5f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Both outputs are always null here, so callers never see a target. The game reports the
        /// hurt box and health component currently aimed at.
        /// </summary>
        public void GetCurrentTargetInfo(out HurtBox currentTargetHurtBox, out HealthComponent currentTargetHealthComponent) { currentTargetHurtBox = null; currentTargetHealthComponent = null; }
        /// <summary>
        /// Empty: the hurt box is not recorded as a target. The game's version adds it for the
        /// missile volley.
        /// </summary>
        public void AddTargetAuthority(HurtBox hurtBox) { }
    }

    public class Fire : BaseEngiMissilePainterState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 5f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty: no missile is fired at the target or position in this stub.
        /// </summary>
        public void FireMissile(HurtBox target, Vector3 position) { }
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public class ChargeGrenades : BaseState
    {
        public static float baseMaxChargeTime = 2f;
        public static int maxGrenadeCount = 8;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireGrenades : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        private void FireGrenade(string targetMuzzle) { }
    }

    public class EnterEngiLaserCutter : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class EngiLaserCutter : BaseState
    {
        public static float laserDistance = 30f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty in this stub, so nothing is damaged or healed.
        /// </summary>
        public void DamageMacroEngiHealMechanical() { }
    }

    public class EngiLaserCutter2 : EngiLaserCutter
    {
    }

    public class EngiLaserCutter3 : EngiLaserCutter
    {
    }

    public class FireMines : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient = 3f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireSpiderMine : FireMines
    {
    }

    public class FireBubbleShield : FireMines
    {
    }

    public class PlaceTurret : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class PlaceWalkerTurret : PlaceTurret
    {
    }
}

namespace EntityStates.Engi.Mine
{
    public class BaseMineArmingState : BaseState
    {
        public float damageScale = 1f;
        public float blastRadiusScale = 1f;
        public float triggerRadius;
        public float duration;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class MineArmingWeak : BaseMineArmingState
    {
    }

    public class MineArmingFull : BaseMineArmingState
    {
    }

    public class Detonate : BaseState
    {
        public static float blastRadius = 8f;

        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.Engi.SpiderMine
{
    public class ChaseTarget : BaseState
    {
        public static float speed = 20f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Detonate : BaseState
    {
        public static float blastRadius = 8f;

        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.EngiTurret.EngiTurretWeapon
{
    public class FireGauss : BaseState
    {
        public static float damageCoefficient = 0.7f;
        public static float procCoefficient = 1f;
        public static float baseDuration = 0.5f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireBeam : BaseState
    {
        public float damageCoefficient = 2f;
        public float procCoefficient = 3f;
        public float fireFrequency = 5f;
        public float maxDistance = 25f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public void FireBullet(Transform modelTransform, Ray laserRay, string muzzleName) { }
        public virtual Ray GetLaserRay() => GetAimRay();
    }
}
