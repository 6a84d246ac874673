// Stand-in for the game's RoR2.Items.TransferDebuffOnHitHeldBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class TransferDebuffOnHitHeldBehavior : BaseItemBodyBehavior
    {
        private BuffDef buff;
        private GameObject attachment;

        private void OnEnable()
        {
        }

        private void FixedUpdate()
        {
        }

        private void DestroyAttachment() => attachment = null;
    }
}
