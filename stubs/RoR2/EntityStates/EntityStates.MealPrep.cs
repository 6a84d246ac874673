// Stand-in for the game's EntityStates.MealPrep states (Wandering Chef): empty state bodies.
namespace EntityStates.MealPrep
{
    public class MealPrepBaseState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Idle : MealPrepBaseState
    {
    }

    public class WaitToBeginCooking : MealPrepBaseState
    {
    }

    public class CookingToIdle : MealPrepBaseState
    {
    }
}
