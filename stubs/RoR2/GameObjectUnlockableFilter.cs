// Stand-in for the game's RoR2.GameObjectUnlockableFilter: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class GameObjectUnlockableFilter : NetworkBehaviour
    {

        private bool ShouldShowGameObject() => true;
    }
}
