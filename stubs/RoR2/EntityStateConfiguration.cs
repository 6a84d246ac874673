// Stand-in for the game's RoR2.EntityStateConfiguration: serialized field values for an entity state type.
using System;
using System.Reflection;
using HG.GeneralSerializer;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Returns a delegate that sets a state's matching instance fields from the serialized values;
    /// unknown field names are skipped.
    /// </summary>
    public class EntityStateConfiguration : ScriptableObject
    {
        public Type targetType;
        public SerializedFieldCollection serializedFieldsCollection;

        public Action<object> BuildInstanceInitializer()
        {
            if (targetType == null || serializedFieldsCollection.serializedFields == null) return null;
            SerializedField[] fields = serializedFieldsCollection.serializedFields;
            return instance =>
            {
                foreach (SerializedField serialized in fields)
                {
                    FieldInfo field = targetType.GetField(serialized.fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null) field.SetValue(instance, serialized.fieldValue.GetValue(field));
                }
            };
        }
    }
}
