// Stand-in for the game's RoR2.NetworkUserId: a plain id value.
using System;

namespace RoR2
{
    [Serializable]
    public struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public ulong value;
        public string strValue;
        public byte subId;

        public bool HasValidValue() => value != 0 || !string.IsNullOrEmpty(strValue);

        public bool Equals(NetworkUserId other) => value == other.value && strValue == other.strValue && subId == other.subId;
        public override bool Equals(object obj) => obj is NetworkUserId other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, strValue, subId);
    }
}
