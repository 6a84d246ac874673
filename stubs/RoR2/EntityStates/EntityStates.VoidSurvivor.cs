// Stand-in for the game's EntityStates.VoidSurvivor states (Void Fiend): tuning fields and empty state bodies.
using RoR2.Skills;

namespace EntityStates.VoidSurvivor
{
    public class VoidBlinkBase : BaseState
    {
        protected virtual UnityEngine.Vector3 GetVelocity() => UnityEngine.Vector3.zero;
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }

        public class VoidBlinkUp : VoidBlinkBase
        {
        }

        public class VoidBlinkDown : VoidBlinkBase
        {
        }
    }
}

namespace EntityStates.VoidSurvivor.CorruptMode
{
    public class CorruptMode : BaseState
    {
        public SkillDef primaryOverrideSkillDef;
        public SkillDef secondaryOverrideSkillDef;
        public SkillDef utilityOverrideSkillDef;
        public SkillDef specialOverrideSkillDef;

        /// <summary>
        /// CorruptMode's OnEnter and OnExit only call the base state in this stub. In the game,
        /// entering this mode puts the four override SkillDefs on the body's skill slots and
        /// leaving it takes them off again. Here the fields are only held.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); }
        public override void OnExit() { base.OnExit(); }
    }
}

namespace EntityStates.VoidSurvivor.Vent
{
    public class VentCorruption : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}

namespace EntityStates.VoidSurvivor.Weapon
{
    public class FireHandBeam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ChargeCorruptHandBeam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireCorruptHandBeam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class ReadyMegaBlaster : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class FireMegaBlasterBase : GenericProjectileBaseState
    {
    }

    public class FireMegaBlasterSmall : FireMegaBlasterBase
    {
    }

    public class FireMegaBlasterBig : FireMegaBlasterBase
    {
    }

    public class CrushBase : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class CrushCorruption : CrushBase
    {
    }

    public class CrushHealth : CrushBase
    {
    }

    public class ChargeCrushHealth : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
