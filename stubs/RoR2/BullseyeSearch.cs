// Stand-in for the game's RoR2.BullseyeSearch: holds its filters; finds no candidates.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        private List<HurtBox> candidates = new List<HurtBox>();

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float minAngleFilter;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode = SortMode.Distance;

        /// <summary>
        /// Leaves the list empty in this stub, whereas the game gathers hurt boxes that pass the
        /// team, distance, angle and sight filters set above.
        /// </summary>
        public void RefreshCandidates()
        {
            candidates = new List<HurtBox>();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(h => h && h.healthComponent && h.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            return candidates.Where(h => h);
        }
    }
}
