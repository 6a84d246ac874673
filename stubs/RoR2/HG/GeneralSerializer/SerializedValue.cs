// Stand-in for HG.GeneralSerializer.SerializedValue: an object reference or a string, read back as the field's type.
using System;
using System.Globalization;
using System.Reflection;

namespace HG.GeneralSerializer
{
    public struct SerializedValue
    {
        public UnityEngine.Object objectValue;
        public string stringValue;

        public object GetValue(FieldInfo fieldInfo)
        {
            var type = fieldInfo.FieldType;
            if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return objectValue;
            if (stringValue == null) return null;
            return type.IsEnum ? Enum.Parse(type, stringValue) : Convert.ChangeType(stringValue, type, CultureInfo.InvariantCulture);
        }
    }
}
