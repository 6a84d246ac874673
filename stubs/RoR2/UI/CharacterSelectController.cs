// Stand-in for the game's RoR2.UI.CharacterSelectController: plain values, no game rules.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
        public struct BodyInfo
        {
            public CharacterBody bodyPrefabBodyComponent;
        }

        public struct StripDisplayData
        {
            public string titleString;
        }

        /// <summary>
        /// Leaves dest untouched here, whereas the game fills it.
        /// </summary>
        private static void BuildSkillStripDisplayData(Loadout loadout, BodyInfo bodyInfo, List<StripDisplayData> dest)
        {
        }
    }
}
