// Stand-in for Unity Netcode's Unity.Netcode.NetworkManager: hosts or joins over TCP, reaching only 127.0.0.1.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private const byte ApprovedFrame = 1;
        private const byte MessageFrame = 2;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private readonly ConcurrentQueue<(int generation, Action action)> inbox = new ConcurrentQueue<(int, Action)>();
        private readonly List<TcpClient> sockets = new List<TcpClient>();
        private readonly Dictionary<ulong, TcpClient> clients = new Dictionary<ulong, TcpClient>();
        private readonly List<ulong> connectedIds = new List<ulong>();
        private int generation;
        private TcpListener listener;
        private TcpClient server;
        private ulong nextClientId;
        private bool listening;
        private bool connected;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public CustomMessagingManager CustomMessagingManager { get; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedIds;

        // The host is client 0 (its connect callback is raised at once); clients get 1, 2, ... as they arrive.
        public bool StartHost()
        {
            UnityTransport transport = Begin();
            if (transport == null)
            {
                return false;
            }
            try
            {
                // Netcode's UnityTransport carries traffic over UDP and binds the listen address
                // it is given, but here only the port is taken from the transport.
                listener = new TcpListener(IPAddress.Loopback, transport.Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("[Netcode] Server failed to bind: " + e.Message);
                Shutdown();
                return false;
            }
            transport.Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
            IsServer = true;
            nextClientId = 1;
            TcpListener accepting = listener;
            int gen = generation;
            StartThread(() =>
            {
                while (true)
                {
                    TcpClient tcp = accepting.AcceptTcpClient();
                    if (Track(tcp) != gen)
                    {
                        tcp.Close();
                        return;
                    }
                    inbox.Enqueue((gen, () => Accept(tcp)));
                    StartThread(() => ReadLoop(tcp, gen), tcp, gen);
                }
            }, null, gen);
            connectedIds.Add(ServerClientId);
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        // Returns at once; the connect callback follows when the host approves, the disconnect callback if it fails.
        public bool StartClient()
        {
            UnityTransport transport = Begin();
            if (transport == null)
            {
                return false;
            }
            var tcp = new TcpClient();
            server = tcp;
            int port = transport.Port;
            int gen = Track(tcp);
            // Whatever address the transport names, the stand-in connects to this machine.
            StartThread(() =>
            {
                tcp.Connect(IPAddress.Loopback, port);
                ReadLoop(tcp, gen);
            }, tcp, gen);
            return true;
        }

        // Ends every connection at once; nothing queued from this session is raised afterwards.
        public void Shutdown()
        {
            // Netcode's Shutdown only flags the session and finishes it later in its own update
            // loop, but here the teardown runs before this method returns.
            lock (sockets)
            {
                generation++;
                foreach (TcpClient tcp in sockets)
                {
                    End(tcp);
                }
                sockets.Clear();
            }
            listener?.Stop();
            listener = null;
            server = null;
            clients.Clear();
            connectedIds.Clear();
            inbox.Clear();
            IsServer = listening = connected = false;
            LocalClientId = 0;
        }

        internal void Send(string name, ulong clientId, byte[] payload)
        {
            TcpClient target = null;
            if (IsServer)
            {
                clients.TryGetValue(clientId, out target);
            }
            else if (connected && clientId == ServerClientId)
            {
                target = server;
            }
            if (target == null)
            {
                return;
            }
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(MessageFrame);
            writer.Write(name);
            writer.Write(payload.Length);
            writer.Write(payload);
            Write(target, frame.ToArray());
        }

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        // The message pump: everything the socket threads received is raised here, on the main thread.
        private void Update()
        {
            while (inbox.TryDequeue(out var item))
            {
                // A handler's exception goes to the frame loop's log; the rest is drained next frame.
                if (item.generation == generation)
                {
                    item.action();
                }
            }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        private UnityTransport Begin()
        {
            if (listening)
            {
                Debug.LogWarning("[Netcode] Cannot start: the NetworkManager is already running.");
                return null;
            }
            var transport = NetworkConfig.NetworkTransport as UnityTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return null;
            }
            Shutdown();
            listening = true;
            return transport;
        }

        private int Track(TcpClient tcp)
        {
            lock (sockets)
            {
                sockets.Add(tcp);
                return generation;
            }
        }

        // Runs body on a socket thread; when it ends (closed, refused, stopped) the socket is closed and reported.
        private void StartThread(Action body, TcpClient tcp, int gen)
        {
            new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception)
                {
                }
                if (tcp != null)
                {
                    tcp.Close();
                    inbox.Enqueue((gen, () => Closed(tcp)));
                }
            }) { IsBackground = true }.Start();
        }

        private void ReadLoop(TcpClient tcp, int gen)
        {
            var reader = new BinaryReader(tcp.GetStream());
            while (true)
            {
                if (reader.ReadByte() == ApprovedFrame)
                {
                    ulong id = reader.ReadUInt64();
                    inbox.Enqueue((gen, () => Approved(id)));
                    continue;
                }
                string name = reader.ReadString();
                int length = reader.ReadInt32();
                byte[] payload = reader.ReadBytes(length);
                if (payload.Length != length)
                {
                    throw new EndOfStreamException();
                }
                inbox.Enqueue((gen, () => Received(tcp, name, payload)));
            }
        }

        private void Accept(TcpClient tcp)
        {
            ulong id = nextClientId++;
            clients[id] = tcp;
            connectedIds.Add(id);
            var frame = new byte[9];
            frame[0] = ApprovedFrame;
            BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(1), id);
            Write(tcp, frame);
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Approved(ulong id)
        {
            LocalClientId = id;
            connected = true;
            connectedIds.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Received(TcpClient tcp, string name, byte[] payload)
        {
            if ((tcp == server ? ServerClientId : IdOf(tcp)) is ulong sender)
            {
                CustomMessagingManager.Invoke(name, sender, payload);
            }
        }

        // A client that loses (or never gets) its server shuts down and reports its own id, as Netcode does.
        private void Closed(TcpClient tcp)
        {
            if (tcp == server)
            {
                ulong id = LocalClientId;
                Shutdown();
                OnClientDisconnectCallback?.Invoke(id);
                return;
            }
            if (IdOf(tcp) is ulong clientId)
            {
                clients.Remove(clientId);
                connectedIds.Remove(clientId);
                OnClientDisconnectCallback?.Invoke(clientId);
            }
        }

        private ulong? IdOf(TcpClient tcp)
        {
            foreach (KeyValuePair<ulong, TcpClient> client in clients)
            {
                if (client.Value == tcp)
                {
                    return client.Key;
                }
            }
            return null;
        }

        // Sends FIN after the data already written, so the peer reads it all before its disconnect;
        // the read thread closes the socket once the peer has closed its side too.
        private static void End(TcpClient tcp)
        {
            try
            {
                tcp.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                tcp.Close();
            }
        }

        private static void Write(TcpClient tcp, byte[] frame)
        {
            try
            {
                tcp.GetStream().Write(frame);
            }
            catch (Exception)
            {
                // A dead socket is reported by its read thread.
            }
        }
    }
}
