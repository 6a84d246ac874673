// Stand-in for Unity's UNet UnityEngine.Networking.NetworkServer: listens on 127.0.0.1, pumped by Update() once a frame; Spawn only gives the object its net id.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public sealed class NetworkServer
    {
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();
        private static Socket listener;
        private static int nextConnectionId;
        private static uint nextNetId;

        public static bool active { get; private set; }
        public static ReadOnlyCollection<NetworkConnection> connections => connectionList.AsReadOnly();

        public static bool Listen(int serverPort)
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // Binds the loopback address only, so other machines cannot connect; UNet's
                // Listen(port) listens on all interfaces.
                listener.Bind(new IPEndPoint(IPAddress.Loopback, serverPort));
                listener.Listen(16);
            }
            catch (SocketException)
            {
                listener.Close();
                listener = null;
                return false;
            }
            listener.Blocking = false;
            nextConnectionId = 1;
            active = true;
            return true;
        }

        public static void Shutdown()
        {
            foreach (var connection in connectionList) connection.Disconnect();
            connectionList.Clear();
            handlers.Clear();
            listener?.Close();
            listener = null;
            active = false;
        }

        // The host's local client: connection 0, messages pass in memory.
        internal static NetworkConnection AddLocalClient(NetworkClient client)
        {
            var toClient = new NetworkConnection { connectionId = 0, isConnected = true, handlers = handlers };
            var toServer = new NetworkConnection { connectionId = 0, isConnected = true, handlers = client.handlers, peer = toClient };
            toClient.peer = toServer;
            connectionList.Insert(0, toClient);
            return toServer;
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            var sent = true;
            foreach (var connection in connectionList) sent &= connection.Send(msgType, msg);
            return sent;
        }

        // UNet's own per-frame update, public here so the host program can pump it.
        public static void Update()
        {
            if (!active) return;
            while (listener.Poll(0, SelectMode.SelectRead))
            {
                var socket = listener.Accept();
                socket.Blocking = false;
                socket.NoDelay = true;
                connectionList.Add(new NetworkConnection { connectionId = nextConnectionId++, isConnected = true, handlers = handlers, socket = socket });
            }
            foreach (var connection in connectionList.ToList()) connection.Pump();
            connectionList.RemoveAll(c => !c.isConnected);
        }

        public static void Spawn(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity || objects.TryGetValue(identity.netId.Value, out var known) && known == obj) return;
            identity.netId = new NetworkInstanceId(++nextNetId);
            objects[identity.netId.Value] = obj;
        }

        /// <summary>
        /// Only forgets the net id and destroys the object locally; UNet's Destroy also tells the
        /// clients to destroy it.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity) objects.Remove(identity.netId.Value);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId.Value, out var obj) ? obj : null;
    }
}
