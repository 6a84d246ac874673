// Stand-in for the game's RoR2.CharacterDeathBehavior: plain values, no game rules.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
    }
}
