// Stand-in for the game's RoR2.SceneDef: plain values, no game rules.
using System;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName;
        public string nameToken;
        public SceneType sceneType;
        public int stageOrder;
        public bool isLockedBeforeLooping;
        public bool validForRandomSelection = true;
        public bool filterOutOfBazaar;
        public ExpansionDef requiredExpansion;
        public SceneDef loopedSceneDef;
        public SceneDef[] destinations = Array.Empty<SceneDef>();
        public SceneCollection destinationsGroup;
        public SceneCollection loopedDestinationsGroup;
        public Material portalMaterial;

        public string baseSceneName => cachedName;
        public bool hasAnyDestinations => destinations.Length > 0 || destinationsGroup && destinationsGroup.sceneEntries.Length > 0;

        public void AddDestinationsToWeightedSelection(WeightedSelection<SceneDef> dest, Func<SceneDef, bool> canAdd = null)
        {
            if (destinationsGroup) destinationsGroup.AddToWeightedSelection(dest, canAdd);
            foreach (SceneDef sceneDef in destinations) if (canAdd == null || canAdd(sceneDef)) dest.AddChoice(sceneDef, 1f);
        }
    }
}
