// Stand-in for the game's EntityStates.TimedChest states: tuning fields and empty state bodies.
namespace EntityStates.TimedChest
{
    public class Opening : BaseState
    {
        public static float delayUntilUnlockAchievement = 1f;
        public bool hasGrantedAchievement;

        public override void FixedUpdate() { base.FixedUpdate(); }
    }
}
