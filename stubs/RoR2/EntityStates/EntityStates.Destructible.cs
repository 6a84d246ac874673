// Stand-in for the game's EntityStates.Destructible states: empty state bodies.
namespace EntityStates.Destructible
{
    public class AltarSkeletonDeath : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }
}
