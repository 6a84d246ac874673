// Stand-in for the game's RoR2.PressurePlateController: the switch raises its UnityEvents.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public class PressurePlateController : MonoBehaviour
    {
        public UnityEvent OnSwitchDown = new UnityEvent();
        public UnityEvent OnSwitchUp = new UnityEvent();
        private bool switchDown;

        /// <summary>
        /// Nothing here calls this, while the game drives the switch from bodies standing on the
        /// plate.
        /// </summary>
        private void SetSwitch(bool switchIsDown)
        {
            if (switchIsDown == switchDown) return;
            switchDown = switchIsDown;
            if (switchIsDown) OnSwitchDown.Invoke();
            else OnSwitchUp.Invoke();
        }
    }
}
