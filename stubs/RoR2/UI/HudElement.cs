// Stand-in for the game's RoR2.UI.HudElement: plain values, no game rules.
using UnityEngine;

namespace RoR2.UI
{
    public class HudElement : MonoBehaviour
    {
        public HUD hud { get; set; }
        public CharacterBody targetCharacterBody { get; set; }
        public GameObject targetBodyObject { get; set; }
    }
}
