// Stand-in for the game's RoR2.SetStateOnHurt: plain values; no states are set.
using UnityEngine.Networking;

namespace RoR2
{
    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeFrozen = true;

        public void OnTakeDamageServer(DamageReport damageReport)
        {
        }

        /// <summary>
        /// These three are empty here, while the game's versions put the target into a stun, shock
        /// or frozen state.
        /// </summary>
        public void SetStun(float duration)
        {
        }

        public void SetShock(float duration)
        {
        }

        public void SetFrozen(float duration)
        {
        }
    }
}
