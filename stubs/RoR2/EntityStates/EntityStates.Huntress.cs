// Stand-in for the game's EntityStates.Huntress states: tuning fields and empty state bodies.
using RoR2.Skills;
using UnityEngine;

namespace EntityStates.Huntress
{
    /// <summary>
    /// These Huntress states keep their tuning fields, but every override just calls the base.
    /// Blink moves no one, Arrow Rain and the glaive deal no damage, and seeking arrows fire
    /// nothing, unlike the game's states.
    /// </summary>
    public class BlinkState : BaseState
    {
        public static GameObject blinkPrefab;
        public float duration = 0.3f;
        public float speedCoefficient = 25f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class MiniBlinkState : BlinkState
    {
    }

    public class BaseArrowBarrage : BaseState
    {
        public float maxDuration = 1.5f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ArrowRain : BaseArrowBarrage
    {
        public static GameObject areaIndicatorPrefab;
        public static GameObject projectilePrefab;
        public static float arrowRainRadius = 7.5f;
        public static float damageCoefficient = 2.2f;
    }

    public class AimArrowSnipe : BaseArrowBarrage
    {
        public static SkillDef primarySkillDef;
    }
}

namespace EntityStates.Huntress.HuntressWeapon
{
    public class FireSeekingArrow : BaseState
    {
        public float orbDamageCoefficient = 1f;
        public float orbProcCoefficient = 1f;
        public int maxArrowCount = 2;
        public float baseArrowReloadDuration = 0.1f;
        public bool isCrit;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireFlurrySeekingArrow : FireSeekingArrow
    {
        public int critMaxArrowCount = 6;
        public float critBaseArrowReloadDuration = 0.1f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class ThrowGlaive : BaseState
    {
        public static float damageCoefficient = 2.5f;
        public static float glaiveProcCoefficient = 0.8f;
        public static int maxBounceCount = 6;
        public static float damageCoefficientPerBounce = 1.1f;
        public static float glaiveTravelSpeed = 120f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireArrowSnipe : GenericBulletBaseState
    {
    }

    public class ThrowCycloneKickable : BaseState
    {
        public GameObject projectilePrefab;
        public float damageCoefficient;
        public float damageCoefficientPerCombo;

        public override void OnEnter() { base.OnEnter(); }
        /// <summary>
        /// Empty here, so no cyclone is fired.
        /// </summary>
        public void FireLaserCyclone() { }
    }

    public class CatchCyclone : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}

namespace EntityStates.Huntress.Cyclone
{
    public class BaseCycloneState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FlyOut : BaseCycloneState
    {
        public float speed = 40f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class SlowDown : BaseCycloneState
    {
        public float duration = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Return : BaseCycloneState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty here, so no prediction is updated.
        /// </summary>
        public void UpdatePrediction() { }
    }
}
