// Stand-in for the game's EntityStates.VagrantNovaItem states (Genesis Loop): tuning fields and empty state bodies.
using RoR2;

namespace EntityStates.VagrantNovaItem
{
    public class BaseVagrantNovaItemState : BaseState
    {
        public CharacterBody attachedBody { get; set; }
    }

    public class ReadyState : BaseVagrantNovaItemState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
        public void OnDamaged(DamageReport damageReport) { }
    }

    public class ChargeState : BaseVagrantNovaItemState
    {
        public static float baseDuration = 3f;

        public override void OnEnter() { base.OnEnter(); }
    }

    public class DetonateState : BaseVagrantNovaItemState
    {
        public static float baseDuration = 3f;
        public static float blastDamageCoefficient = 15f;
        public static float blastProcCoefficient = 1f;
        public static float blastRadius = 30f;
        public static float blastForce;

        /// <summary>
        /// DetonateState's OnEnter is empty in this stub, so it deals no damage; in the game this
        /// state detonates a blast around the attached body that is scaled by the tuning fields
        /// above.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); }
    }

    public class RechargeState : BaseVagrantNovaItemState
    {
        public static float baseDuration = 30f;

        public override void OnEnter() { base.OnEnter(); }
    }
}
