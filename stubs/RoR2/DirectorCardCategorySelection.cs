// Stand-in for the game's RoR2.DirectorCardCategorySelection: plain values, no game rules.
using System;
using UnityEngine;

namespace RoR2
{
    public class DirectorCardCategorySelection : ScriptableObject
    {
        [Serializable]
        public struct Category
        {
            public string name;
            public DirectorCard[] cards;
        }

        public Category[] categories = Array.Empty<Category>();
    }
}
