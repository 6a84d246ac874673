// Stand-in for Unity's UnityEngine.Input: reports the keys that the game's part puts in keysHeld and keysDown.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        // Stand-in members, filled and cleared by the game's part (a test or the start): keys held, keys pressed this frame.
        public static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }
}
