// Stand-in for Unity's UNet small types of UnityEngine.Networking: ids and the handler delegate.
namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public override string ToString() => Value.ToString();
    }

    public struct NetworkSceneId
    {
        public NetworkSceneId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public override string ToString() => Value.ToString();
    }
}
