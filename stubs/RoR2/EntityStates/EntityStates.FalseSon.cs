// Stand-in for the game's EntityStates.FalseSon states: empty state bodies.
namespace EntityStates.FalseSon
{
    public class ClubSwing : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class ClubSwing3 : ClubSwing
    {
    }

    public class OverheadClubSwing : ClubSwing
    {
    }

    public class ChargedClubSwing : BasicMeleeAttack
    {
        public override void OnExit() { base.OnExit(); }
    }

    public class PreClubGroundSlam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class ClubGroundSlam : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty: no slam detonation happens here. The game's authority-side method performs it.
        /// </summary>
        public void DetonateAuthority() { }
    }

    public class LunarSpikes : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class LunarStake : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class StepBrothers : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
    }

    public class MeridiansWillAim : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class MeridiansWillFire : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class MeridiansWillTeleport : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class LaserFather : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public override void OnExit() { base.OnExit(); }
        /// <summary>
        /// Empty: no laser bullet is fired in this stub.
        /// </summary>
        public void FireBullet() { }
    }

    public class LaserFatherCharged : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        public void FireBullet(UnityEngine.Transform modelTransform, UnityEngine.Ray aimRay, string muzzleName, float maxDistance) { }
    }

    public class LaserFatherBurstPrep : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class LaserFatherBurst : BaseSkillState
    {
        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
        /// <summary>
        /// Empty: no burst laser is fired in this stub.
        /// </summary>
        public void FireBurstLaser() { }
    }
}
