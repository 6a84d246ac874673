// Stand-in for the game's EntityStates.FlyState and PlayerFlyState: flying main states, no movement rules.
namespace EntityStates
{
    public class FlyState : BaseCharacterMain
    {
        public virtual void PerformInputs() { }
    }

    public class PlayerFlyState : FlyState
    {
        public override void PerformInputs() { base.PerformInputs(); }
    }
}
