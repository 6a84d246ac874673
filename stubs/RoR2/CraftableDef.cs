// Stand-in for the game's RoR2.CraftableDef: plain values, no game rules.
using UnityEngine;

namespace RoR2
{
    public class CraftableDef : ScriptableObject
    {
        public Object pickup;
        public Recipe[] recipes = new Recipe[0];
    }
}
