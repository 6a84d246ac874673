// Stand-in for the game's RoR2.DuplicatorBehavior: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class DuplicatorBehavior : NetworkBehaviour
    {
        public CharacterBody body;

        private float CalculateNewItemDecayDuration(int stack) => 80f;
    }
}
