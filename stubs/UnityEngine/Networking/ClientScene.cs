// Stand-in for Unity's UNet UnityEngine.Networking.ClientScene: finds spawned objects by net id.
namespace UnityEngine.Networking
{
    public class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
