// Stand-in for the game's EntityStates.Headstompers states (H3AD-5T v2): tuning fields and empty state bodies.
namespace EntityStates.Headstompers
{
    public class BaseHeadstompersState : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); if (isAuthority) FixedUpdateAuthority(); }
        public virtual void FixedUpdateAuthority() { }
    }

    public class HeadstompersIdle : BaseHeadstompersState
    {
        public static float inputConfirmationDelay = 0.1f;

        public override void FixedUpdateAuthority() { base.FixedUpdateAuthority(); }
    }

    public class HeadstompersCharge : BaseHeadstompersState
    {
        public static float maxChargeDuration = 0.5f;
        public static float minVelocityY = 1f;
        public static float accelerationY = 10f;

        public override void FixedUpdateAuthority() { base.FixedUpdateAuthority(); }
    }

    public class HeadstompersFall : BaseHeadstompersState
    {
        public static float maxFallDuration;
        public static float maxFallSpeed = 30f;
        public static float maxDistance = 30f;
        public static float initialFallSpeed;
        public static float accelerationY = 40f;
        public static float minimumRadius = 5f;
        public static float maximumRadius = 100f;
        public static float minimumDamageCoefficient = 10f;
        public static float maximumDamageCoefficient = 100f;
        public static float seekCone = 20f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdateAuthority() { base.FixedUpdateAuthority(); }
        /// <summary>
        /// Empty in this stub, so no stomp explosion is ever made, unlike the game, where this
        /// method performs the landing blast attack.
        /// </summary>
        public void DoStompExplosionAuthority() { }
    }

    public class HeadstompersCooldown : BaseHeadstompersState
    {
        public static float baseDuration = 10f;

        public override void OnEnter() { base.OnEnter(); }
    }
}
