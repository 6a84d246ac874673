// Stand-in for the game's EntityStates.MoonElevator states: empty state bodies.
namespace EntityStates.MoonElevator
{
    public class InactiveToReady : BaseState
    {
    }
}
