// Stand-in for the game's RoR2.NetworkStateMachine: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class NetworkStateMachine : NetworkBehaviour
    {
        private EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }
}
