// Stand-in for the game's EntityStates.Merc states (Mercenary): empty state bodies.
using RoR2;
using UnityEngine;

namespace EntityStates.Merc
{
    /// <summary>
    /// These Mercenary states have overrides that only call the base. Whirlwind, Uppercut,
    /// Assaulter and Eviscerate neither move nor hit, unlike the game's states.
    /// </summary>
    public class WhirlwindBase : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class WhirlwindEntry : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class WhirlwindGround : WhirlwindBase
    {
    }

    public class WhirlwindAir : WhirlwindBase
    {
    }

    public class Uppercut : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class PrepAssaulter2 : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Assaulter2 : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class FocusedAssaultPrep : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FocusedAssaultDash : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Empty in this stub; the hit is ignored.
        /// </summary>
        public static void HandleHit(GameObject attackerObject, HurtBox victimHurtBox) { }
    }

    public class EvisDash : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Evis : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }
}

namespace EntityStates.Merc.Weapon
{
    public class GroundLight2 : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class ThrowEvisProjectile : GenericProjectileBaseState
    {
    }
}
