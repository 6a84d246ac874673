// Stand-in for the game's RoR2.UI.SkillIcon: plain values, no drawing.
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public class SkillIcon : MonoBehaviour
    {
        public SkillSlot targetSkillSlot;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public GenericSkill targetSkill;
        public TextMeshProUGUI cooldownText;

        public void LateUpdate()
        {
        }
    }
}
