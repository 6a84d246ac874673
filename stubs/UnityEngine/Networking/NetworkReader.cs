// Stand-in for Unity's UNet UnityEngine.Networking.NetworkReader: reads what NetworkWriter wrote.
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkReader
    {
        private readonly MemoryStream stream;
        private readonly BinaryReader reader;

        public NetworkReader(byte[] buffer)
        {
            stream = new MemoryStream(buffer, false);
            reader = new BinaryReader(stream);
        }

        public uint Position => (uint)stream.Position;

        public byte ReadByte() => reader.ReadByte();
        public sbyte ReadSByte() => reader.ReadSByte();
        public short ReadInt16() => reader.ReadInt16();
        public ushort ReadUInt16() => reader.ReadUInt16();
        public int ReadInt32() => reader.ReadInt32();
        public uint ReadUInt32() => reader.ReadUInt32();
        public long ReadInt64() => reader.ReadInt64();
        public ulong ReadUInt64() => reader.ReadUInt64();
        public float ReadSingle() => reader.ReadSingle();
        public double ReadDouble() => reader.ReadDouble();
        public bool ReadBoolean() => reader.ReadBoolean();
        public uint ReadPackedUInt32() => (uint)reader.Read7BitEncodedInt();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        /// <summary>
        /// Looks only in the server's spawned-object table; UNet's reader uses the client scene's
        /// table when the server is not active.
        /// </summary>
        public GameObject ReadGameObject() => NetworkServer.FindLocalObject(ReadNetworkId());
        public string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
    }
}
