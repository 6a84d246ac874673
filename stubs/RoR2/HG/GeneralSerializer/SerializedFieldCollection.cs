// Stand-in for HG.GeneralSerializer.SerializedFieldCollection: the serialized fields of an asset.
namespace HG.GeneralSerializer
{
    public struct SerializedFieldCollection
    {
        public SerializedField[] serializedFields;
    }
}
