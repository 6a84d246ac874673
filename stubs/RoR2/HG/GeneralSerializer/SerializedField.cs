// Stand-in for HG.GeneralSerializer.SerializedField: one field's name and serialized value.
namespace HG.GeneralSerializer
{
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }
}
