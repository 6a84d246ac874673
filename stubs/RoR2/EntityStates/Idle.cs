// Stand-in for the game's EntityStates.Idle: a state that does nothing.
namespace EntityStates
{
    public class Idle : EntityState
    {
    }
}
