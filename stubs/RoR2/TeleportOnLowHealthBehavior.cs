// Stand-in for the game's RoR2.TeleportOnLowHealthBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class TeleportOnLowHealthBehavior : MonoBehaviour
    {
        private void TryProc()
        {
        }

        private void RefreshCooldown()
        {
        }

        private void OnCharacterDeathGlobal(DamageReport damageReport)
        {
        }
    }
}
