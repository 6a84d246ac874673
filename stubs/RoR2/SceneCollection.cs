// Stand-in for the game's RoR2.SceneCollection: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class SceneCollection : ScriptableObject
    {
        [Serializable]
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        public SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();

        public SceneEntry[] sceneEntries => _sceneEntries;

        public void AddToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            foreach (SceneEntry entry in _sceneEntries) if (entry.sceneDef && (canAdd == null || canAdd(entry.sceneDef))) dest.AddChoice(entry.sceneDef, entry.weight);
        }
    }
}
