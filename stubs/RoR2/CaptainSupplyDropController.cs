// Stand-in for the game's RoR2.CaptainSupplyDropController: plain values, no game rules.
using RoR2.Skills;
using UnityEngine.Networking;

namespace RoR2
{
    public class CaptainSupplyDropController : NetworkBehaviour
    {
        public GenericSkill supplyDrop1Skill;
        public GenericSkill supplyDrop2Skill;
        public SkillDef usedUpSkillDef;

        /// <summary>
        /// This is always true. The game returns false on scenes that block orbital skills.
        /// </summary>
        private bool canUseOrbitalSkills => true;

        private void FixedUpdate()
        {
            UpdateSkillOverrides();
        }

        private void UpdateSkillOverrides()
        {
        }
    }
}
