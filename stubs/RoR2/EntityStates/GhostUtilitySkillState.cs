// Stand-in for the game's EntityStates.GhostUtilitySkillState (Strides of Heresy): tuning fields, empty body.
namespace EntityStates
{
    public class GhostUtilitySkillState : GenericCharacterMain
    {
        public static float baseDuration = 3f;
        public static float moveSpeedCoefficient = 1.3f;
        public static float healFractionPerTick = 0.015f;
        public static float healFrequency = 5f;

        public override void OnEnter() { base.OnEnter(); }
        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
