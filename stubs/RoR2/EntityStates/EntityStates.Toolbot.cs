// Stand-in for the game's EntityStates.Toolbot states (MUL-T): tuning fields and empty state bodies.
using RoR2;
using UnityEngine;

namespace EntityStates.Toolbot
{
    public class BaseToolbotPrimarySkillState : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class BaseNailgunState : BaseToolbotPrimarySkillState
    {
        public static float damageCoefficient = 0.7f;
        public static float procCoefficient = 0.6f;

        /// <summary>
        /// Empty in this stub, so no bullets are fired and the arguments are ignored, unlike the
        /// game, where this method fires the nailgun's bullet attack along aimRay.
        /// </summary>
        public void FireBullet(Ray aimRay, int bulletCount, float spreadPitchScale, float spreadYawScale) { }
    }

    public class FireNailgun : BaseNailgunState
    {

        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class NailgunSpinDown : BaseNailgunState
    {
    }

    public class NailgunFinalBurst : BaseNailgunState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ChargeSpear : BaseToolbotPrimarySkillState
    {
    }

    public class FireSpear : GenericBulletBaseState
    {
    }

    public class FireGrenadeLauncher : GenericProjectileBaseState
    {
    }

    public class FireBuzzsaw : BaseToolbotPrimarySkillState
    {
        public static float damageCoefficientPerSecond = 10f;
        public static float procCoefficientPerSecond = 10f;
        public static float baseFireFrequency = 10f;

        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class AimStunDrone : AimThrowableBase
    {
    }

    public class ToolbotDash : BaseCharacterMain
    {
        public static string startSoundString;
        public static float baseDuration = 2f;
        public static float speedMultiplier = 2.2f;
        public static float chargeDamageCoefficient = 2.5f;
        public static float knockbackDamageCoefficient = 4f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ToolbotDashImpact : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ToolbotStanceBase : BaseState
    {
    }

    public class StartToolbotStanceSwap : ToolbotStanceBase
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ToolbotStanceSwap : ToolbotStanceBase
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ToolbotDualWieldBase : GenericCharacterMain
    {
        public static float baseDuration;
        public static BuffDef bonusBuff;
        public static BuffDef penaltyBuff;

        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ToolbotDualWieldStart : ToolbotDualWieldBase
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class DroneProjectileHover : BaseState
    {
    }

    public class DroneProjectileHoverHeal : DroneProjectileHover
    {
        /// <summary>
        /// Empty in this stub, so no one is healed, unlike the game, where bodies within the radius
        /// are healed.
        /// </summary>
        public void HealOccupants(float radius, float healPoints, float healFraction) { }
    }
}
