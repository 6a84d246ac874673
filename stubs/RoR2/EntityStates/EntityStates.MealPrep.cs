// Stand-in for the game's EntityStates.MealPrep states (Wandering Chef): order fields and a drop counter, no cooking.
using System.Collections.Generic;
using RoR2;

namespace EntityStates.MealPrep
{
    public class MealPrepBaseState : BaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class Idle : MealPrepBaseState
    {
        public override void OnEnter() { base.OnEnter(); }
    }

    public class WaitToBeginCooking : MealPrepBaseState
    {
        public List<PickupIndex> pickupsToTake;
        public PickupIndex pickupToDrop;
        public int amountToDrop;
    }

    public class CookingToIdle : MealPrepBaseState
    {
        private int itemsDropped;

        private void DropItem() => itemsDropped++;
    }
}
