// Stand-in for the game's RoR2.HideObjectsIfUnlockable: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class HideObjectsIfUnlockable : MonoBehaviour
    {
        [Serializable]
        public struct UnlockableObjectPair
        {
            public UnlockableDef unlockableDef;
            public GameObject gameObject;
        }

        public UnlockableObjectPair[] pairs = Array.Empty<UnlockableObjectPair>();

        private void CheckAgainstUnlockables()
        {
        }
    }
}
