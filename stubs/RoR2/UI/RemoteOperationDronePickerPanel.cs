// Stand-in for the game's RoR2.UI.RemoteOperationDronePickerPanel: plain values, no UI.
using System;
using UnityEngine;

namespace RoR2.UI
{
    public class RemoteOperationDronePickerPanel : MonoBehaviour
    {
        public RectTransform buttonContainer;
        private DroneIndex[] dronePool = Array.Empty<DroneIndex>();
        private LocalUser localUser;

        private void Awake()
        {
        }

        public void SetUser(LocalUser user) => localUser = user;

        private void OnCreateButton(int index, MPButton button)
        {
        }

        private int GetDroneCost(DroneDef droneDef) => 0;
    }
}
