// Stand-in for the game's RoR2.Items.BigmanController: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class BigmanController : MonoBehaviour
    {
        private void Start()
        {
        }

        private void TryTriggerLandingBlast()
        {
        }
    }
}
