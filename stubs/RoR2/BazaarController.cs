// Stand-in for the game's RoR2.BazaarController: plain values, no shop rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class BazaarController : MonoBehaviour
    {
        [Serializable]
        public struct SeerSceneOverride
        {
            public SceneDef sceneDef;
            public string bannedEventFlag;
        }

        public static BazaarController instance { get; private set; }

        public SeerStationController[] seerStations = new SeerStationController[0];
        public SeerSceneOverride[] seerSceneOverrides = new SeerSceneOverride[0];

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void SetUpSeerStations()
        {
        }

        public bool IsUnlockedBeforeLooping(SceneDef sceneDef)
        {
            return true;
        }
    }
}
