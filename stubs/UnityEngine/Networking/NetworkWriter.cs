// Stand-in for Unity's UNet UnityEngine.Networking.NetworkWriter: really serializes to little-endian bytes.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter() { writer = new BinaryWriter(stream); }

        public short Position => (short)stream.Position;
        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => writer.Write(value);
        public void Write(sbyte value) => writer.Write(value);
        public void Write(short value) => writer.Write(value);
        public void Write(ushort value) => writer.Write(value);
        public void Write(int value) => writer.Write(value);
        public void Write(uint value) => writer.Write(value);
        public void Write(long value) => writer.Write(value);
        public void Write(ulong value) => writer.Write(value);
        public void Write(float value) => writer.Write(value);
        public void Write(double value) => writer.Write(value);
        public void Write(bool value) => writer.Write(value);
        /// <summary>
        /// Uses .NET's 7-bit encoding rather than UNet's packed format, so the bytes differ from
        /// UNet's for the same value, though ReadPackedUInt32 here reads them back.
        /// </summary>
        public void WritePackedUInt32(uint value) => writer.Write7BitEncodedInt((int)value);
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(Quaternion value) { Write(value.x); Write(value.y); Write(value.z); Write(value.w); }
        public void Write(GameObject value) => Write(value && value.GetComponent<NetworkIdentity>() is { } identity ? identity.netId : default);

        public void Write(string value)
        {
            // As in UNet: a ushort byte count, then UTF-8; null is written as "".
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            if (bytes.Length > 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + bytes.Length);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }
    }
}
