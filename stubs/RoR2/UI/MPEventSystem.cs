// Stand-in for the game's RoR2.UI.MPEventSystem: plain cursor counters.
using UnityEngine;

namespace RoR2.UI
{
    public class MPEventSystem : MonoBehaviour
    {
        public int cursorOpenerCount;
        public int cursorOpenerForGamepadCount;

        public bool isCursorVisible => cursorOpenerCount > 0;
    }
}
