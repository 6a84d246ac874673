// Stand-in for Unity's UNet UnityEngine.Networking.NetworkConnection: non-blocking TCP frames (int length, short msgType, payload), or an in-memory pair for a host's local client.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        public int connectionId = -1;
        public bool isConnected;
        internal Dictionary<short, NetworkMessageDelegate> handlers;
        internal Socket socket;
        internal Task connecting;
        internal NetworkConnection peer;
        private readonly Queue<(short, byte[])> inbox = new Queue<(short, byte[])>();
        private readonly List<byte> incoming = new List<byte>();
        private readonly List<byte> outgoing = new List<byte>();
        private readonly byte[] chunk = new byte[65536];

        public virtual bool Send(short msgType, MessageBase msg)
        {
            var writer = new NetworkWriter();
            msg.Serialize(writer);
            if (!isConnected) return false;
            var payload = writer.ToArray();
            if (peer != null)
            {
                peer.inbox.Enqueue((msgType, payload));
                return true;
            }
            outgoing.AddRange(BitConverter.GetBytes(payload.Length + 2));
            outgoing.AddRange(BitConverter.GetBytes(msgType));
            outgoing.AddRange(payload);
            Flush();
            return true;
        }

        public void Disconnect()
        {
            isConnected = false;
            connecting = null;
            socket?.Close();
            if (peer != null) peer.isConnected = false;
        }

        // Connects, sends what is pending, reads whole frames and hands them to the handlers.
        internal void Pump()
        {
            if (connecting != null)
            {
                if (!connecting.IsCompleted) return;
                isConnected = connecting.IsCompletedSuccessfully;
                connecting = null;
                if (!isConnected) { Disconnect(); return; }
                socket.Blocking = false;
            }
            if (socket != null && isConnected)
            {
                Flush();
                while (isConnected && socket.Poll(0, SelectMode.SelectRead))
                {
                    var count = socket.Receive(chunk, 0, chunk.Length, SocketFlags.None, out var error);
                    if (error == SocketError.WouldBlock) break;
                    if (count <= 0) { Disconnect(); break; }
                    incoming.AddRange(new ArraySegment<byte>(chunk, 0, count));
                }
                while (incoming.Count >= 4)
                {
                    var length = BitConverter.ToInt32(incoming.GetRange(0, 4).ToArray(), 0);
                    if (incoming.Count < 4 + length) break;
                    var frame = incoming.GetRange(4, length).ToArray();
                    incoming.RemoveRange(0, 4 + length);
                    inbox.Enqueue((BitConverter.ToInt16(frame, 0), frame[2..]));
                }
            }
            while (inbox.Count > 0)
            {
                var (msgType, payload) = inbox.Dequeue();
                // A message type with no registered handler is dropped silently here; UNet logs an
                // error for an unknown message ID.
                if (handlers.TryGetValue(msgType, out var handler))
                    handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(payload) });
            }
        }

        private void Flush()
        {
            if (outgoing.Count == 0) return;
            var sent = socket.Send(outgoing.ToArray(), 0, outgoing.Count, SocketFlags.None, out var error);
            if (error != SocketError.Success && error != SocketError.WouldBlock) { Disconnect(); return; }
            outgoing.RemoveRange(0, Math.Max(sent, 0));
        }
    }
}
