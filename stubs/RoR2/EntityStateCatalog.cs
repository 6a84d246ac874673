// Stand-in for the game's RoR2.EntityStateCatalog: state indices are handed out as types are asked for.
using System;
using System.Collections.Generic;
using EntityStates;

namespace RoR2
{
    public static class EntityStateCatalog
    {
        private static readonly List<Type> stateIndexToType = new List<Type>();

        public static EntityState InstantiateState(Type stateType) => (EntityState)Activator.CreateInstance(stateType);

        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType) => InstantiateState(serializableStateType.stateType);

        /// <summary>
        /// Sets no fields here, unlike the game, which applies the state's configured values.
        /// </summary>
        public static void InitializeStateFields(EntityState entityState)
        {
        }

        public static EntityStateIndex GetStateIndex(Type entityStateType)
        {
            int index = stateIndexToType.IndexOf(entityStateType);
            if (index < 0)
            {
                index = stateIndexToType.Count;
                stateIndexToType.Add(entityStateType);
            }
            return (EntityStateIndex)index;
        }
    }
}
