// Stand-in for the game's RoR2.ExpansionManagement.ExpansionDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public string nameToken;
        public string descriptionToken;
        public Sprite iconSprite;
    }
}
