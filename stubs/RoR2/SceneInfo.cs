// Stand-in for the game's RoR2.SceneInfo: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public SceneDef sceneDef;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
