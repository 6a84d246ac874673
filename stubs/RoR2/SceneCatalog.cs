// Stand-in for the game's RoR2.SceneCatalog: holds what SetSceneDefs gives it, no game content.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static class SceneCatalog
    {
        private static SceneDef[] indexToSceneDef = Array.Empty<SceneDef>();

        /// <summary>
        /// Nothing in this stub ever sets it, unlike the game, which updates it whenever the active
        /// scene changes.
        /// </summary>
        public static SceneDef mostRecentSceneDef { get; set; }
        public static int sceneDefCount => indexToSceneDef.Length;
        public static IEnumerable<SceneDef> allSceneDefs => indexToSceneDef;
        public static IEnumerable<SceneDef> allStageSceneDefs => indexToSceneDef.Where(sceneDef => sceneDef.sceneType == SceneType.Stage);

        public static void SetSceneDefs(SceneDef[] newSceneDefs)
        {
            indexToSceneDef = newSceneDefs;
            for (int i = 0; i < indexToSceneDef.Length; i++) indexToSceneDef[i].sceneDefIndex = (SceneIndex)i;
        }

        public static SceneDef GetSceneDef(SceneIndex sceneIndex) => (uint)sceneIndex < (uint)indexToSceneDef.Length ? indexToSceneDef[(int)sceneIndex] : null;

        public static SceneDef FindSceneDef(string sceneName) => indexToSceneDef.FirstOrDefault(sceneDef => sceneDef.cachedName == sceneName);

        public static SceneDef GetSceneDefFromScene(Scene scene) => FindSceneDef(scene.name);

        public static SceneDef GetSceneDefForCurrentScene() => GetSceneDefFromScene(SceneManager.GetActiveScene());
    }
}
