// Stand-in for the game's RoR2.UI.MPEventSystemProvider: plain values.
using UnityEngine;

namespace RoR2.UI
{
    public class MPEventSystemProvider : MonoBehaviour
    {
        public MPEventSystem eventSystem;
    }
}
