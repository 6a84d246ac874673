// Stand-in for the game's RoR2.DroneRepairMaster: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DroneRepairMaster : MonoBehaviour
    {
        private void TickHealthRepairServer()
        {
        }
    }
}
