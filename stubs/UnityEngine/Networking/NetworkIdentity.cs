// Stand-in for Unity's UNet UnityEngine.Networking.NetworkIdentity: plain values; NetworkServer.Spawn sets netId.
namespace UnityEngine.Networking
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        public NetworkSceneId sceneId { get; internal set; }
        public NetworkConnection clientAuthorityOwner { get; internal set; }
        public NetworkConnection connectionToClient { get; internal set; }
    }
}
