// Stand-in for the game's RoR2.WightLauncher: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class WightLauncher : MonoBehaviour
    {
        private void SpawnWightProjectile()
        {
        }
    }
}
