// Stand-in for the game's EntityStates.Loader states: tuning fields and empty state bodies.
using UnityEngine;

namespace EntityStates.Loader
{
    public class LoaderMeleeAttack : BasicMeleeAttack
    {
        public static float barrierPercentagePerHit = 0.05f;

        /// <summary>
        /// Only calls the base here, so no barrier is granted on a hit, unlike the game, where each
        /// melee hit gives barrier scaled by barrierPercentagePerHit.
        /// </summary>
        public override void OnMeleeHitAuthority() { base.OnMeleeHitAuthority(); }
    }

    public class SwingComboFist : LoaderMeleeAttack
    {
    }

    public class BaseSwingChargedFist : LoaderMeleeAttack
    {
        public float minLungeSpeed;
        public float maxLungeSpeed;
        public float velocityDamageCoefficient;
    }

    public class SwingChargedFist : BaseSwingChargedFist
    {
    }

    public class SwingZapFist : BaseSwingChargedFist
    {
    }

    public class FireHook : BaseSkillState
    {
        public GameObject projectilePrefab;
        public float damageCoefficient;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class FireYankHook : FireHook
    {
    }

    public class BaseChargeFist : BaseSkillState
    {
        public float baseChargeDuration = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class ChargeFist : BaseChargeFist
    {
    }

    public class ChargeZapFist : BaseChargeFist
    {
    }

    public class ThrowPylon : BaseState
    {
        public static GameObject projectilePrefab;
        public static float damageCoefficient;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class PreGroundSlam : BaseCharacterMain
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class GroundSlam : BaseCharacterMain
    {
        public static float blastDamageCoefficient;
        public static float blastProcCoefficient = 1f;
        public static float blastRadius;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }
}
