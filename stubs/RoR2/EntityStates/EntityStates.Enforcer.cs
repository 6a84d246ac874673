// Stand-in for the game's EntityStates.Enforcer states: tuning fields and empty state bodies.
using UnityEngine;

namespace EntityStates.Enforcer
{
    /// <summary>
    /// These Enforcer states keep their tuning fields, but every override only calls the base. None
    /// of them fires, shields, dashes, leaps, slams or spawns a beacon, unlike the game's, and the
    /// numbers are never read here.
    /// </summary>
    public class FireRiotShotgun : GenericBulletBaseState
    {
    }

    public class FireClusterGrenade : GenericProjectileBaseState
    {
    }

    public class ProtectAndServeActivate : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ProtectAndServeDeactivate : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class KineticCharge2Activate : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class KineticChargeShieldActive : BaseState
    {
        public float duration;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class KineticChargeExplode : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ShieldDashPrepChargeLight : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ProxyShieldDashLight : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class VehicleShieldDashLight : BaseState
    {
        public float repeatMeleeInterval = 0.25f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireStunNet : GenericProjectileBaseState
    {
    }

    public class CrowdControlLeap : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class CrowdControlSlamGround : BaseState
    {
        public GameObject supportBeaconPrefab;
        public GameObject supportBeaconSpawnVFXPrefab;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class ShieldLeap : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ShieldSlam : BaseState
    {
        public float divingDamageCoefficient = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ShieldSlamImpact : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
