// Stand-in for Unity's UnityEngine.SceneManagement.SceneManager: one scene at a time, changed by LoadScene.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static int lastHandle = 1;
        private static Scene active = new Scene(1, "");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => active;
        public static Scene GetSceneByName(string name) => active.name == name ? active : default;
        internal static bool IsLoaded(Scene scene) => scene.IsValid() && scene == active;

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;

        // The game's part changes scene here: sceneUnloaded for the old scene, a new active scene, then sceneLoaded.
        // Objects of the old scene are not destroyed.
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            active = new Scene(++lastHandle, sceneName);
            sceneUnloaded?.Invoke(old);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
