// Stand-in for the game's RoR2.ShrineCombatBehavior: plain values, joined to its squad, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [RequireComponent(typeof(CombatSquad))]
    public class ShrineCombatBehavior : NetworkBehaviour
    {
        private int purchaseCount;

        private void Awake() => GetComponent<CombatSquad>().onDefeatedServer += OnDefeatedServer;

        public void AddShrineStack(Interactor interactor) => purchaseCount++;

        private void OnDefeatedServer()
        {
        }
    }
}
