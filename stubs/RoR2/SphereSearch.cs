// Stand-in for the game's RoR2.SphereSearch: plain values; searches find nothing.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;
        private readonly List<HurtBox> hurtBoxes = new List<HurtBox>();

        public SphereSearch RefreshCandidates()
        {
            hurtBoxes.Clear();
            return this;
        }

        /// <summary>
        /// These return the search unchanged; the game's versions filter or sort the candidates.
        /// </summary>
        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask mask) => this;

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities() => this;

        public SphereSearch OrderCandidatesByDistance() => this;

        public HurtBox[] GetHurtBoxes() => hurtBoxes.ToArray();
    }
}
