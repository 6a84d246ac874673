// Stand-in for the game's EntityStates.BaseCharacterMain and GenericCharacterMain: the main body states, no movement rules.
using RoR2;

namespace EntityStates
{
    public class BaseCharacterMain : BaseState
    {
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class GenericCharacterMain : BaseCharacterMain
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); HandleMovements(); }
        public virtual void HandleMovements() { }
        public virtual void ProcessJump() { }
        /// <summary>
        /// ApplyJumpVelocity does nothing in this stub and TryPerformJump always reports no jump,
        /// whereas the game sets the motor's velocity for the jump.
        /// </summary>
        public static void ApplyJumpVelocity(CharacterMotor characterMotor, CharacterBody characterBody, float horizontalBonus, float verticalBonus, bool vault = false) { }
        public bool TryPerformJump() => false;
    }
}
