// Stand-in for the game's RoR2.Navigation.NodeGraph: an empty node graph (src only imports RoR2.Navigation).
using UnityEngine;

namespace RoR2.Navigation
{
    public class NodeGraph : ScriptableObject
    {
    }
}
