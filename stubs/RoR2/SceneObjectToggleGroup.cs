// Stand-in for the game's RoR2.SceneObjectToggleGroup and GameObjectToggleGroup: plain values; Generate turns nothing on or off.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneObjectToggleGroup : NetworkBehaviour
    {
        public GameObjectToggleGroup[] toggleGroups = new GameObjectToggleGroup[0];
        private GameObject[] allToggleableObjects = new GameObject[0];
        private bool[] activations = new bool[0];

        private void Awake()
        {
            if (NetworkServer.active) Generate();
        }

        public void Generate() => activations = new bool[allToggleableObjects.Length];
    }

    [System.Serializable]
    public struct GameObjectToggleGroup { public GameObject[] objects; public int minEnabled; public int maxEnabled; }
}
