// Stand-in for the game's RoR2.Indicator: shows a copy of its prefab over a target while active.
using UnityEngine;

namespace RoR2
{
    public class Indicator
    {
        public readonly GameObject owner;
        public readonly GameObject visualizerPrefab;
        public Transform targetTransform;
        private bool _active;

        public GameObject visualizerInstance { get; private set; }

        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public bool active
        {
            get => _active;
            set
            {
                if (_active == value) return;
                _active = value;
                if (value && visualizerPrefab) visualizerInstance = Object.Instantiate(visualizerPrefab);
                else if (!value && visualizerInstance)
                {
                    Object.Destroy(visualizerInstance);
                    visualizerInstance = null;
                }
            }
        }
    }
}
