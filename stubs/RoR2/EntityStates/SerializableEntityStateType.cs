// Stand-in for the game's EntityStates.SerializableEntityStateType: holds the state's type.
using System;

namespace EntityStates
{
    [Serializable]
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }

        public Type stateType { get; set; }
    }
}
