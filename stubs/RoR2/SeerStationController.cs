// Stand-in for the game's RoR2.SeerStationController: plain values, no game rules.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SeerStationController : NetworkBehaviour
    {
        public SceneExitController explicitTargetSceneExitController;
        public bool fallBackToFirstActiveExitController;
        public Renderer targetRenderer;
        public int materialIndexToAssign;
        private int targetSceneDefIndex = -1;

        /// <summary>
        /// Unlike the game, setting a scene here changes no material on the target renderer.
        /// </summary>
        public void SetTargetScene(SceneDef sceneDef) => targetSceneDefIndex = (int)sceneDef.sceneDefIndex;

        public int ReturnTargetSceneDefIndex() => targetSceneDefIndex;

        public void SetRunNextStageToTarget()
        {
            SceneDef sceneDef = SceneCatalog.GetSceneDef((SceneIndex)targetSceneDefIndex);
            if (sceneDef && Run.instance) Run.instance.nextStageScene = sceneDef;
        }
    }
}
