// Stand-in for the game's RoR2.NetworkExtensions: reader/writer helpers for the game's values.
using UnityEngine.Networking;

namespace RoR2
{
    public static class NetworkExtensions
    {
        public static void Write(this NetworkWriter writer, PickupIndex value) => writer.WritePackedUInt32((uint)(value.value + 1));

        public static PickupIndex ReadPickupIndex(this NetworkReader reader) => new PickupIndex((int)reader.ReadPackedUInt32() - 1);

        public static void Write(this NetworkWriter writer, HurtBoxReference hurtBoxReference)
        {
            writer.Write(hurtBoxReference.rootObject);
            writer.Write(hurtBoxReference.hurtBoxIndexPlusOne);
        }

        public static HurtBoxReference ReadHurtBoxReference(this NetworkReader reader) => new HurtBoxReference { rootObject = reader.ReadGameObject(), hurtBoxIndexPlusOne = reader.ReadByte() };
    }
}
