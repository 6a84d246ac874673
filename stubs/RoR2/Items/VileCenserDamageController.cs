// Stand-in for the game's RoR2.Items.VileCenserDamageController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class VileCenserDamageController : MonoBehaviour
    {
        private void FireSmokeProjectile()
        {
        }

        private void FireSmokeProjectiles()
        {
        }
    }
}
