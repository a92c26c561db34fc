/*
 * Stand-in for Unity Netcode for GameObjects' NetworkManager. The real one runs the game's whole
 * network session; this one carries named messages between processes over loopback TCP. The host
 * listens on 127.0.0.1, numbers clients 1, 2, 3... in connect order, and tells every client its
 * own id and the connected ids whenever they change. Network threads only queue events; Update
 * runs them on the main thread, so every callback and message handler fires there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// One network session, as host or client. Runs before the game's scripts each frame so that
    /// what arrived is delivered before they update.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// The host's client id.
        /// </summary>
        public const ulong ServerClientId = 0;

        // Frame types, the first byte of every frame body.
        /// <summary>
        /// Named message: ushort name length, UTF-8 name, then the payload to the end. The sender
        /// is not on the wire: the host knows it from the socket, and a client only hears the host.
        /// </summary>
        private const byte FrameNamed = 1;
        /// <summary>
        /// Host to client: ulong the client's own id, int count, then that many ulong connected ids.
        /// </summary>
        private const byte FrameClients = 2;

        /// <summary>
        /// What belongs to one start: its event queue, listener and sockets. Threads of an old
        /// session keep filling its abandoned queue, which nobody drains any more.
        /// </summary>
        private sealed class Session
        {
            public readonly ConcurrentQueue<Action> Events = new ConcurrentQueue<Action>();
            /// <summary>
            /// Every open socket, locked, so Shutdown can close the ones still being accepted.
            /// </summary>
            public readonly List<TcpConnection> Sockets = new List<TcpConnection>();
            /// <summary>
            /// Set under the Sockets lock by Shutdown.
            /// </summary>
            public bool Closed;
            public TcpListener Listener;
        }

        private Session session;
        /// <summary>
        /// Host: connected clients by id.
        /// </summary>
        private readonly Dictionary<ulong, TcpConnection> clients = new Dictionary<ulong, TcpConnection>();
        /// <summary>
        /// Client: the connection to the host.
        /// </summary>
        private TcpConnection server;
        private ulong nextClientId;
        private List<ulong> connected = new List<ulong>();
        private CustomMessagingManager messaging;

        /// <summary>
        /// The first manager that starts, until it shuts down.
        /// </summary>
        public static NetworkManager Singleton { get; private set; }

        /// <summary>
        /// True from a successful start until shutdown or disconnect.
        /// </summary>
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        /// <summary>
        /// Host: true while listening. Client: true once the host has sent its id.
        /// </summary>
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// Made on first use, so handlers can be registered whether or not Awake has run yet, and
        /// kept for this manager's life.
        /// </summary>
        public CustomMessagingManager CustomMessagingManager => messaging ?? (messaging = new CustomMessagingManager(this));

        /// <summary>
        /// Ids of everyone connected, the host's 0 and this peer's own included.
        /// </summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected.AsReadOnly();

        /// <summary>
        /// Host: a client joined. Client: it got its own id, or another client joined.
        /// </summary>
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>
        /// Host: a client's socket closed. Client: its own id when the host connection closed, or
        /// another client's id when the host reports it left.
        /// </summary>
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>
        /// Listens on 127.0.0.1:<paramref name="port"/> as host, client 0. False when already
        /// running or the port cannot be bound.
        /// </summary>
        public bool StartHost(int port)
        {
            if (IsListening) return false;
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return false;
            }

            Session s = Begin(true);
            s.Listener = listener;
            LocalClientId = ServerClientId;
            IsConnectedClient = true;
            connected = new List<ulong> { ServerClientId };
            nextClientId = 1;

            // Netcode raises the host's own connect too; here it waits for the first Update.
            s.Events.Enqueue(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            var thread = new Thread(() => AcceptLoop(s));
            thread.IsBackground = true;
            thread.Name = "Netcode TCP accept";
            thread.Start();
            return true;
        }

        /// <summary>
        /// Connects to a host. False when already running or the connection is refused. The id
        /// and IsConnectedClient follow once the host answers.
        /// </summary>
        public bool StartClient(string address, int port)
        {
            if (IsListening) return false;
            TcpClient tcp;
            try
            {
                tcp = new TcpClient(address, port);
            }
            catch (SocketException)
            {
                return false;
            }

            Session s = Begin(false);
            server = new TcpConnection(tcp);
            Open(s, server);
            return true;
        }

        /// <summary>
        /// Closes every socket and stops listening. Raises no callbacks; events not yet delivered
        /// are dropped.
        /// </summary>
        public void Shutdown()
        {
            Session s = session;
            if (s == null) return;
            session = null;
            lock (s.Sockets)
            {
                s.Closed = true;
                foreach (TcpConnection c in s.Sockets) c.Close();
            }
            s.Listener?.Stop();

            clients.Clear();
            server = null;
            connected = new List<ulong>();
            IsListening = false;
            IsServer = false;
            IsConnectedClient = false;
            LocalClientId = 0;
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        private void Update()
        {
            Session s = session;
            if (s == null) return;
            // Only what was queued before this frame runs, so a message the host sends itself
            // arrives on the next Update. Stops early if a handler shut the session down.
            for (int n = s.Events.Count; n > 0 && session == s && s.Events.TryDequeue(out Action e); n--)
            {
                e();
            }
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Called by CustomMessagingManager.SendNamedMessage with a copy of the payload.
        /// </summary>
        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) throw new InvalidOperationException("The NetworkManager is not listening.");
            if (IsServer)
            {
                if (clientId == ServerClientId)
                {
                    session.Events.Enqueue(() => CustomMessagingManager.Deliver(name, ServerClientId, payload, 0, payload.Length));
                    return;
                }
                if (!clients.TryGetValue(clientId, out TcpConnection target))
                    throw new InvalidOperationException($"Client {clientId} is not connected.");
                target.Send(EncodeNamed(name, payload));
            }
            else
            {
                if (clientId != ServerClientId)
                    throw new InvalidOperationException($"A client can only send to the host, not to client {clientId}.");
                server.Send(EncodeNamed(name, payload));
            }
        }

        private Session Begin(bool asServer)
        {
            session = new Session();
            IsListening = true;
            IsServer = asServer;
            if (Singleton == null) Singleton = this;
            return session;
        }

        private void AcceptLoop(Session s)
        {
            try
            {
                while (true)
                {
                    var conn = new TcpConnection(s.Listener.AcceptTcpClient());
                    // Queued before the read thread starts, so the id is given before the
                    // client's first message is handled.
                    s.Events.Enqueue(() => OnAccepted(conn));
                    Open(s, conn);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (InvalidOperationException)
            {
                // The listener was stopped, disposed (ObjectDisposedException is one of these) or
                // stopped before this thread first reached Accept.
            }
        }

        /// <summary>
        /// Registers the socket with its session and starts reading it; closes it at once if the
        /// session has already shut down.
        /// </summary>
        private void Open(Session s, TcpConnection conn)
        {
            lock (s.Sockets)
            {
                if (s.Closed)
                {
                    conn.Close();
                    return;
                }
                s.Sockets.Add(conn);
            }
            conn.StartReading(body => s.Events.Enqueue(() => OnFrame(conn, body)),
                              () => s.Events.Enqueue(() => OnClosed(conn)));
        }

        private void OnAccepted(TcpConnection conn)
        {
            if (conn.Closed) return;
            conn.ClientId = nextClientId++;
            clients.Add(conn.ClientId, conn);
            connected.Add(conn.ClientId);
            SendClientLists();
            OnClientConnectedCallback?.Invoke(conn.ClientId);
        }

        private void OnClosed(TcpConnection conn)
        {
            if (conn.Closed) return;
            conn.Closed = true;
            if (IsServer)
            {
                clients.Remove(conn.ClientId);
                connected.Remove(conn.ClientId);
                SendClientLists();
                OnClientDisconnectCallback?.Invoke(conn.ClientId);
            }
            else
            {
                // Losing the host ends the session, as in Netcode: callback first, then shutdown.
                OnClientDisconnectCallback?.Invoke(LocalClientId);
                Shutdown();
            }
        }

        private void OnFrame(TcpConnection conn, byte[] body)
        {
            if (conn.Closed) return;
            byte type;
            string name = null;
            int payloadStart = 0;
            ulong yourId = 0;
            var ids = new List<ulong>();
            // Decoded first and delivered after, so a handler's exception is never mistaken for a
            // bad frame.
            using (var reader = new FastBufferReader(body, Allocator.None))
            {
                try
                {
                    reader.ReadValueSafe(out type);
                    if (type == FrameNamed)
                    {
                        reader.ReadValueSafe(out ushort nameLength);
                        byte[] nameBytes = new byte[nameLength];
                        reader.ReadBytesSafe(ref nameBytes, nameLength);
                        name = Encoding.UTF8.GetString(nameBytes);
                        payloadStart = reader.Position;
                    }
                    else if (type == FrameClients)
                    {
                        reader.ReadValueSafe(out yourId);
                        reader.ReadValueSafe(out int count);
                        for (int i = 0; i < count; i++)
                        {
                            reader.ReadValueSafe(out ulong id);
                            ids.Add(id);
                        }
                    }
                }
                catch (OverflowException)
                {
                    // A frame cut short means the peer does not speak this format; drop it.
                    conn.Close();
                    return;
                }
            }

            if (type == FrameNamed)
            {
                ulong sender = IsServer ? conn.ClientId : ServerClientId;
                CustomMessagingManager.Deliver(name, sender, body, payloadStart, body.Length - payloadStart);
            }
            else if (type == FrameClients && !IsServer)
            {
                OnClientList(yourId, ids);
            }
        }

        /// <summary>
        /// Client: takes the host's word on its own id and who is connected, and raises callbacks
        /// for the difference.
        /// </summary>
        private void OnClientList(ulong yourId, List<ulong> ids)
        {
            bool first = !IsConnectedClient;
            List<ulong> old = connected;
            LocalClientId = yourId;
            IsConnectedClient = true;
            connected = ids;

            if (first)
            {
                // The first list tells this client who it is; those already there are not news.
                OnClientConnectedCallback?.Invoke(yourId);
                return;
            }
            foreach (ulong id in ids)
            {
                if (!old.Contains(id)) OnClientConnectedCallback?.Invoke(id);
            }
            foreach (ulong id in old)
            {
                if (!ids.Contains(id)) OnClientDisconnectCallback?.Invoke(id);
            }
        }

        /// <summary>
        /// Host: sends every client its own id and the current connected ids.
        /// </summary>
        private void SendClientLists()
        {
            foreach (TcpConnection c in clients.Values)
            {
                using (var writer = new FastBufferWriter(1 + 8 + 4 + 8 * connected.Count, Allocator.Temp))
                {
                    writer.WriteValueSafe(FrameClients);
                    writer.WriteValueSafe(c.ClientId);
                    writer.WriteValueSafe(connected.Count);
                    foreach (ulong id in connected) writer.WriteValueSafe(id);
                    c.Send(writer.ToArray());
                }
            }
        }

        private static byte[] EncodeNamed(string name, byte[] payload)
        {
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            if (nameBytes.Length > ushort.MaxValue) throw new ArgumentException("Message name is too long.", nameof(name));
            using (var writer = new FastBufferWriter(1 + 2 + nameBytes.Length + payload.Length, Allocator.Temp))
            {
                writer.WriteValueSafe(FrameNamed);
                writer.WriteValueSafe((ushort)nameBytes.Length);
                writer.WriteBytesSafe(nameBytes);
                writer.WriteBytesSafe(payload);
                return writer.ToArray();
            }
        }
    }
}
