// Stand-in for the game's RoR2.UI.CrosshairManager: plain values, draws nothing.
using UnityEngine;

namespace RoR2.UI
{
    public class CrosshairManager : MonoBehaviour
    {
        public CameraRigController cameraRigController;
        public CrosshairController crosshairController { get; private set; }

        private void UpdateCrosshair(CharacterBody targetBody, Vector3 crosshairWorldPosition, Camera uiCamera)
        {
        }
    }
}
