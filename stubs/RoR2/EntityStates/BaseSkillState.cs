// Stand-in for the game's EntityStates.BaseSkillState: the skill slot that started it.
using RoR2;

namespace EntityStates
{
    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }
    }
}
