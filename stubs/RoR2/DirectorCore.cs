// Stand-in for the game's RoR2.DirectorCore: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance
        {
            Standard, Close, Far
        }

        public static DirectorCore instance { get; private set; }

        private void OnEnable()
        {
            instance = this;
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Always null here; the game tries to spawn the card.
        /// </summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest) => null;
    }
}
