// Stand-in for the game's RoR2.Items.VengefulSpiritAttachmentController: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2.Items
{
    public class VengefulSpiritAttachmentController : NetworkBehaviour
    {
        private float absorbedDamageFraction;
        private float spiritSpawnInterval;
        private float spiritSpawnTimer;

        private void TryDistributeDamage(DamageInfo damageInfo)
        {
        }

        private void OnSpiritDefeatedServer(DamageReport damageReport)
        {
        }

        private void FixedUpdate()
        {
        }
    }
}
