// Stand-in for the game's EntityStates.DroneTech states (Operator): empty state bodies.
namespace EntityStates.DroneTech
{
    public class DroneLeap : BaseState
    {
        /// <summary>
        /// Only chains to the base, so entering the leap moves nothing. The game's override does
        /// its own leap work, which DroneLeapRepeat inherits.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class DroneLeapRepeat : DroneLeap
    {
    }

    public class DroneCarry : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class DroneCarryRepeat : DroneCarry
    {
    }

    public class ParkourState : GenericCharacterMain
    {
    }
}

namespace EntityStates.DroneTech.Weapon
{
    public class FireNanoPistol : GenericBulletBaseState
    {
    }

    public class Activate : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class ShieldFormation : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FireShield : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ThrowDroneBall : GenericProjectileBaseState
    {
    }

    public class ThrowDroneBallShootable : ThrowDroneBall
    {
    }
}

namespace EntityStates.DroneTech.Weapon.Paint
{
    public class BaseDroneHeadbuttPaintState : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Paint : BaseDroneHeadbuttPaintState
    {
    }

    public class Fire : BaseDroneHeadbuttPaintState
    {
    }

    public class Finish : BaseDroneHeadbuttPaintState
    {
    }
}
