// Stand-in for the game's RoR2.TeamComponent: plain values, no game rules.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] teamsList = { new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>() };
        private static readonly ReadOnlyCollection<TeamComponent> emptyTeamMembers = new List<TeamComponent>().AsReadOnly();

        private TeamIndex _teamIndex = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                if (isActiveAndEnabled && _teamIndex >= 0) teamsList[(int)_teamIndex].Remove(this);
                _teamIndex = value;
                if (isActiveAndEnabled && _teamIndex >= 0) teamsList[(int)_teamIndex].Add(this);
            }
        }

        private void OnEnable()
        {
            if (_teamIndex >= 0) teamsList[(int)_teamIndex].Add(this);
        }

        private void OnDisable()
        {
            if (_teamIndex >= 0) teamsList[(int)_teamIndex].Remove(this);
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? teamsList[(int)teamIndex].AsReadOnly() : emptyTeamMembers;

        public static TeamIndex GetObjectTeam(GameObject gameObject)
        {
            TeamComponent component = gameObject ? gameObject.GetComponent<TeamComponent>() : null;
            return component ? component.teamIndex : TeamIndex.None;
        }
    }
}
