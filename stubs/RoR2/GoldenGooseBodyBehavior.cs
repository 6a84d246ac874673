// Stand-in for the game's RoR2.GoldenGooseBodyBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class GoldenGooseBodyBehavior : MonoBehaviour
    {
        private void MidasTouch(DamageReport damageReport)
        {
        }
    }
}
