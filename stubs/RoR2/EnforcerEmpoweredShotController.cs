// Stand-in for the game's RoR2.EnforcerEmpoweredShotController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class EnforcerEmpoweredShotController : NetworkBehaviour
    {
        public bool ConsumeEmpoweredAuthority() => false;
    }
}
