// Stand-in for the game's RoR2.Skills.MercDashSkillDef: plain values, no game rules.
using UnityEngine;

namespace RoR2.Skills
{
    public class MercDashSkillDef : SkillDef
    {
        public Sprite[] icons = new Sprite[0];

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new BaseSkillInstanceData();

        /// <summary>
        /// Always the first icon; the game picks it by the dash's hit count.
        /// </summary>
        public override Sprite GetCurrentIcon(GenericSkill skillSlot) => icons.Length > 0 ? icons[0] : icon;

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
        }

        protected void AddHit(GenericSkill skillSlot)
        {
        }
    }
}
