// Stand-in for the game's RoR2.DestroyIfNoUnlockable: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DestroyIfNoUnlockable : MonoBehaviour
    {
        public UnlockableDef unlockableDef;

        private void Awake()
        {
        }
    }
}
