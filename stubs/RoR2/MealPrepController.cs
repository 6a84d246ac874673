// Stand-in for the game's RoR2.MealPrepController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class MealPrepController : NetworkBehaviour
    {
        public CraftingController craftingController;
        private EntityStateMachine esm;

        private bool IsAffordable(PickupIndex[] itemsToTake, CharacterBody body) => true;

        public void BeginCookingServer(Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
        }
    }
}
