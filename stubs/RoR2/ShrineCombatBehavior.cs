// Stand-in for the game's RoR2.ShrineCombatBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineCombatBehavior : NetworkBehaviour
    {
        private int purchaseCount;

        public void AddShrineStack(Interactor interactor) => purchaseCount++;

        private void OnDefeatedServer()
        {
        }
    }
}
