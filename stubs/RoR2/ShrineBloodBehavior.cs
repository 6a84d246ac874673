// Stand-in for the game's RoR2.ShrineBloodBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineBloodBehavior : NetworkBehaviour
    {
        public int purchaseCount;

        public void AddShrineStack(Interactor interactor) => purchaseCount++;
    }
}
