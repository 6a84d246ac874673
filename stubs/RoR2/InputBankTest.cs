// Stand-in for the game's RoR2.InputBankTest: holds the inputs it is given, no game rules.
using UnityEngine;

namespace RoR2
{
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;

            public bool justReleased => !down && wasDown;
            public bool justPressed => down && !wasDown;
        }

        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState interact;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState activateEquipment;
        public ButtonState ping;
        public Vector3 moveVector;
        private Vector3 _aimDirection = Vector3.forward;
        private Vector3? _aimOrigin;

        public Vector3 aimDirection
        {
            get => _aimDirection;
            set => _aimDirection = value.normalized;
        }

        public Vector3 aimOrigin
        {
            get => _aimOrigin ?? transform.position;
            set => _aimOrigin = value;
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}
