// Stand-in for the game's RoR2.TeamFilter: plain values, no game rules.
using UnityEngine.Networking;

namespace RoR2
{
    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
    }
}
