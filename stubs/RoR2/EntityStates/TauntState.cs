// Stand-in for the game's EntityStates.TauntState and StunState: crowd-control states with empty bodies.
namespace EntityStates
{
    public class StunState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class TauntState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
