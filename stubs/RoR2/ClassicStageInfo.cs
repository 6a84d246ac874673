// Stand-in for the game's RoR2.ClassicStageInfo: plain values, no card rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class ClassicStageInfo : MonoBehaviour
    {
        [Serializable]
        public struct BonusInteractibleCreditObject
        {
            public GameObject objectThatGrantsPointsIfEnabled;
            public int points;
        }

        public static ClassicStageInfo instance { get; private set; }

        public int sceneDirectorInteractibleCredits = 200;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects;

        private void Awake()
        {
            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Does nothing here, while the game's version rebuilds the stage's monster and
        /// interactable card selections.
        /// </summary>
        public void RebuildCards(DirectorCardCategorySelection forcedMonsterCategory = null, DirectorCardCategorySelection forcedInteractableCategory = null)
        {
        }
    }
}
