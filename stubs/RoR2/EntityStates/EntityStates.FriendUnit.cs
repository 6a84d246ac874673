// Stand-in for the game's EntityStates.FriendUnit states: tuning fields and empty state bodies.
using RoR2;

namespace EntityStates.FriendUnit
{
    public class FriendUnitLovesYou : BaseState
    {
        public static float cleanseRadius = 30f;
    }

    public class KineticAura : BaseState
    {
        public static float chargeDamageCoefficient = 1f;
        public OverlapAttack attack;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
