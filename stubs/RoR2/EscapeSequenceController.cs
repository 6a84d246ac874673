// Stand-in for the game's RoR2.EscapeSequenceController: plain values, no game rules.
using EntityStates;
using UnityEngine.Networking;

namespace RoR2
{
    public class EscapeSequenceController : NetworkBehaviour
    {
        public class EscapeSequenceBaseState : BaseState
        {
        }

        public class EscapeSequenceMainState : EscapeSequenceBaseState
        {
            public override void OnEnter()
            {
                base.OnEnter();
            }
        }
    }
}
