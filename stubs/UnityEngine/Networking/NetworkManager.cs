// Stand-in for Unity's UNet UnityEngine.Networking.NetworkManager: starts a host or a client on 127.0.0.1.
namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        public string networkAddress = "127.0.0.1";
        public int networkPort = 7777;
        public NetworkClient client;

        /// <summary>
        /// Sets singleton when the component is constructed, whereas Unity's NetworkManager sets it
        /// in Awake.
        /// </summary>
        public NetworkManager()
        {
            singleton = this;
        }

        public NetworkClient StartHost()
        {
            if (!NetworkServer.Listen(networkPort)) return null;
            client = new NetworkClient();
            client.ConnectLocalServer();
            return client;
        }

        public NetworkClient StartClient()
        {
            client = new NetworkClient();
            client.Connect(networkAddress, networkPort);
            return client;
        }

        public void StopClient()
        {
            client?.Shutdown();
            client = null;
        }
    }
}
