// Stand-in for the game's RoR2.NanoBugDebuffController: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class NanoBugDebuffController : MonoBehaviour
    {
        private float damageMultiplier;
        private float orbDamageCoefficient;

        private void OnVictimDamaged(DamageReport damageReport)
        {
        }

        private void FireOrb()
        {
        }
    }
}
