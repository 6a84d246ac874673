// Stand-in for the game's RoR2.CharacterAI.AISkillDriver: plain values, no game rules.
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }

        public string customName;
        public SkillSlot skillSlot;
        public TargetType moveTargetType;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool shouldSprint;
    }
}
