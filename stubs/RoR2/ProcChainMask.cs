// Stand-in for the game's RoR2.ProcChainMask: a bit mask of proc types.
using System;

namespace RoR2
{
    [Serializable]
    public struct ProcChainMask : IEquatable<ProcChainMask>
    {
        public uint mask;

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;

        public bool HasProc(ProcType procType) => (mask & (1u << (int)procType)) != 0;

        public bool Equals(ProcChainMask other) => mask == other.mask;
        public override bool Equals(object obj) => obj is ProcChainMask other && Equals(other);
        public override int GetHashCode() => (int)mask;
    }
}
