// Stand-in for Unity's UNet UnityEngine.Networking.NetworkBehaviour: dirty bits and serialize hooks, nothing sends them.
namespace UnityEngine.Networking
{
    public class NetworkBehaviour : MonoBehaviour
    {
        protected uint syncVarDirtyBits { get; private set; }
        public NetworkInstanceId netId => GetComponent<NetworkIdentity>() is { } identity ? identity.netId : default;
        public NetworkConnection connectionToClient => GetComponent<NetworkIdentity>() is { } identity ? identity.connectionToClient : null;

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartClient() { }
    }
}
