// Stand-in for the game's RoR2.Items.LaserTurbineBodyBehavior: plain values, no game rules.
using UnityEngine;

namespace RoR2.Items
{
    public class LaserTurbineBodyBehavior : BaseItemBodyBehavior
    {
        private GameObject laserTurbineControllerInstance;

        public void OnEnable()
        {
        }

        private void OnDestroy()
        {
        }
    }
}
