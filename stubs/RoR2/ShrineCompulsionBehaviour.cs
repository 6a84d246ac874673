// Stand-in for the game's RoR2.ShrineCompulsionBehaviour: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class ShrineCompulsionBehaviour : NetworkBehaviour
    {
    }
}
