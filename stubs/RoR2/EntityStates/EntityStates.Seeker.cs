// Stand-in for the game's EntityStates.Seeker states: empty state bodies.
namespace EntityStates.Seeker
{
    public class SpiritPunch : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class UnseenHand : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class SoulSpiral : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Sojourn : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class Reprieve : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class Meditate : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void Update() { base.Update(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Always returns 1 in this stub, whatever chakraAmount is, unlike the game, where the
        /// blast effect scale depends on the chakra amount.
        /// </summary>
        public float CalculateBlastEffectScale(int chakraAmount) => 1f;
    }

    public class BaseChargePalmBlast : BaseSkillState
    {
        public float baseChargeDuration = 1f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class BaseFirePalmBlast : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class SoulSearch : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
