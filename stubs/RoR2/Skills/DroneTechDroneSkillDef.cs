// Stand-in for the game's RoR2.Skills.DroneTechDroneSkillDef: plain values, no game rules.
using System.Collections.Generic;

namespace RoR2.Skills
{
    public class DroneTechDroneSkillDef : SkillDef
    {
        public class InstanceData : BaseSkillInstanceData
        {
            public DroneTracker tracker;
        }

        public class DroneTracker
        {
            public List<CharacterBody> AllDroneBodies = new List<CharacterBody>();
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot) => new InstanceData { tracker = new DroneTracker() };

        public override int GetMaxStock(GenericSkill skillSlot) => base.GetMaxStock(skillSlot);

        public override void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            base.OnFixedUpdate(skillSlot, deltaTime);
        }

        public int GetCombinedDrones(List<CharacterBody> allDroneBodies) => allDroneBodies.Count;
    }
}
