// Stand-in for the game's RoR2.SceneDirector: the populate events are raised, nothing is spawned.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;
        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public int interactableCredit;
        public int monsterCredit;
        public SpawnCard teleporterSpawnCard;

        private void Start()
        {
            if (NetworkServer.active) PopulateScene();
        }

        private void PlaceTeleporter()
        {
        }

        private WeightedSelection<DirectorCard> GenerateInteractableCardSelection()
        {
            onGenerateInteractableCardSelection?.Invoke(this, ScriptableObject.CreateInstance<DirectorCardCategorySelection>());
            // Always returns an empty selection, and the event gets a fresh empty category
            // selection; the game uses the stage's interactable categories.
            return new WeightedSelection<DirectorCard>();
        }

        public void PopulateScene()
        {
            onPrePopulateSceneServer?.Invoke(this);
            PlaceTeleporter();
            GenerateInteractableCardSelection();
            onPostPopulateSceneServer?.Invoke(this);
        }
    }
}
