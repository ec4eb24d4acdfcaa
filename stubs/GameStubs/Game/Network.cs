// Stand-in for the game's network (ZNet, ZNetPeer, ZRpc, ISocket, ZDOID, ZRoutedRpc) over loopback
// TCP: only the members the plug-in calls. A client connects, tells its character name and platform
// id, and becomes a peer on the server; routed RPCs carry their arguments in ZPackage bytes to the
// target. Jotunn's share is here too: settings marked IsAdminOnly go from the server to each client
// when it joins and whenever they change, and the client's entries take those values.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Configuration;
using GameStubs;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public static ZDOID None => default;
    public ZDOID(long userId, uint id) { UserID = userId; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
}

public interface ISocket
{
    string GetHostName();
    int GetSendQueueSize();
    bool IsConnected();
}

public sealed class ZRpc
{
    private readonly ISocket _socket;
    public ZRpc(ISocket socket) => _socket = socket;
    public bool IsConnected() => _socket.IsConnected();
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ISocket m_socket;
    public ZRpc m_rpc;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID;
    public bool m_server;
    internal bool m_ready;

    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private long m_worldUID;
    private bool m_isServer;
    private Connection m_serverConnection;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_isServer = Session.Options.Mode != GameMode.Client;
        new ZRoutedRpc(m_isServer);
        if (m_isServer)
        {
            m_worldUID = Session.World.Uid;
            Transport.Listen(Session.Options.Port);
        }
        else
        {
            try
            {
                m_serverConnection = Transport.Connect(Session.Options.Port);
            }
            catch (SocketException exception)
            {
                GameOutput.Print("Net", "Could not connect to a server on port " + Session.Options.Port + ": " + exception.Message);
                return;
            }

            var hello = new ZPackage();
            hello.Write("hello");
            hello.Write(Session.Options.Character);
            hello.Write(Session.Options.PlatformId);
            m_serverConnection.Send(hello);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        Transport.Close();
        AdminSettings.RestoreLocal();
        m_peers.Clear();
        ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => Session.Options.Mode == GameMode.Server;
    public long GetWorldUID() => m_worldUID;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.m_rpc.IsConnected()).ToList();
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);

    /// <summary>The server's adminlist.txt in the data folder: one platform id a line.</summary>
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(Session.Options.DataFolder, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Any(line => line.Trim() == hostName);
    }

    /// <summary>The game's world save: writes the world file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync)
    {
        Session.World.Save();
        GameOutput.Print("Game", "World saved.");
    }

    private void Update()
    {
        while (Transport.Incoming.TryDequeue(out (Connection connection, ZPackage package) message))
        {
            try { Handle(message.connection, message.package); }
            catch (Exception exception) { System.Console.WriteLine("[Error  :   ZNet] " + exception); }
        }

        foreach (ZNetPeer peer in m_peers.Where(p => !p.m_rpc.IsConnected()).ToList()) Disconnected(peer);
    }

    private void Handle(Connection connection, ZPackage package)
    {
        string type = package.ReadString();
        switch (type)
        {
            case "hello":
                var peer = new ZNetPeer
                {
                    m_uid = Session.NewUid(),
                    m_playerName = package.ReadString(),
                    m_socket = connection,
                    m_rpc = new ZRpc(connection),
                    m_ready = true
                };
                connection.HostName = package.ReadString();
                connection.PeerId = peer.m_uid;
                m_peers.Add(peer);
                AdminSettings.SendTo(connection);
                var welcome = new ZPackage();
                welcome.Write("welcome");
                welcome.Write(m_worldUID);
                welcome.Write(ZRoutedRpc.instance.m_id);
                welcome.Write(peer.m_uid);
                connection.Send(welcome);
                GameOutput.Print("Net", $"Peer connected: {peer.m_playerName} ({connection.HostName}), uid {peer.m_uid}.");
                break;
            case "welcome":
                m_worldUID = package.ReadLong();
                long serverId = package.ReadLong();
                ZRoutedRpc.instance.m_id = package.ReadLong();
                m_peers.Add(new ZNetPeer
                {
                    m_uid = serverId, m_server = true, m_socket = connection, m_rpc = new ZRpc(connection),
                    m_playerName = "server", m_characterID = new ZDOID(serverId, 1), m_ready = true
                });
                connection.HostName = "server";
                connection.PeerId = serverId;
                GameOutput.Print("Net", $"Connected to the server, world UID {m_worldUID}.");
                Session.SpawnLocalPlayer();
                break;
            case "spawned":
                ZNetPeer spawned = GetPeer(connection.PeerId);
                if (spawned != null) spawned.m_characterID = new ZDOID(spawned.m_uid, 1);
                break;
            case "config":
                AdminSettings.Apply(package);
                break;
            case "rpc":
                ZRoutedRpc.instance.Receive(package);
                break;
        }
    }

    /// <summary>The client tells the server that its character is in the world.</summary>
    internal void SendSpawned()
    {
        var spawned = new ZPackage();
        spawned.Write("spawned");
        m_serverConnection?.Send(spawned);
    }

    internal void SendToAll(ZPackage package)
    {
        foreach (ZNetPeer peer in GetConnectedPeers()) ((Connection)peer.m_socket).Send(package);
    }

    private void Disconnected(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        GameOutput.Print("Net", m_isServer ? $"Peer disconnected: {peer.m_playerName}, uid {peer.m_uid}." : "Disconnected from the server.");
        if (!m_isServer) Session.EndWorld();
    }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    internal long m_id;
    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
        m_id = server ? Session.NewUid() : 0;
    }

    public void Register(string name, Action<long> f) => m_functions[name] = (sender, package) => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, package) => f(sender, (T)Read(package, typeof(T)));

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        return server != null ? server.m_uid : 0;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write("rpc");
        package.Write(m_id);
        package.Write(targetPeerID);
        package.Write(methodName);
        var arguments = new ZPackage();
        foreach (object parameter in parameters) Write(arguments, parameter);
        package.Write(arguments);
        Route(targetPeerID, m_id, methodName, arguments, package);
    }

    internal void Receive(ZPackage package)
    {
        long sender = package.ReadLong();
        long target = package.ReadLong();
        string method = package.ReadString();
        ZPackage arguments = package.ReadPackage();
        Route(target, sender, method, arguments, package);
    }

    /// <summary>Runs the handler here when this is the target; else the server forwards, a client sends to the server.</summary>
    private void Route(long target, long sender, string method, ZPackage arguments, ZPackage whole)
    {
        if (target == m_id)
        {
            if (m_functions.TryGetValue(method, out Action<long, ZPackage> handler))
            {
                arguments.SetPos(0);
                handler(sender, arguments);
            }

            return;
        }

        ZNetPeer peer = m_server ? ZNet.instance.GetPeer(target) : ZNet.instance.GetServerPeer();
        if (peer == null) return;
        var forward = new ZPackage();
        forward.Write("rpc");
        forward.Write(sender);
        forward.Write(target);
        forward.Write(method);
        forward.Write(arguments);
        ((Connection)peer.m_socket).Send(forward);
    }

    /// <summary>
    /// Only int, long, bool, string and ZPackage arguments can be sent in this stub, and any other
    /// type throws ArgumentException. The game's routed RPCs also carry other types, such as float
    /// and Vector3.
    /// </summary>
    private static void Write(ZPackage package, object value)
    {
        switch (value)
        {
            case int i: package.Write(i); break;
            case long l: package.Write(l); break;
            case bool b: package.Write(b); break;
            case string s: package.Write(s); break;
            case ZPackage p: package.Write(p); break;
            default: throw new ArgumentException("Unsupported RPC argument: " + value?.GetType());
        }
    }

    private static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        throw new ArgumentException("Unsupported RPC argument: " + type);
    }
}

namespace GameStubs
{
    /// <summary>One TCP connection: frames are an int length and the package's bytes.</summary>
    public sealed class Connection : ISocket
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new object();
        private volatile bool _connected = true;

        internal Connection(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        public string HostName { get; set; } = string.Empty;
        public long PeerId { get; set; }
        public string GetHostName() => HostName;
        /// <summary>
        /// In this stub the send queue always reads as empty, because Send writes each frame
        /// straight to the stream; the game's sockets report how much data is still waiting to go
        /// out.
        /// </summary>
        public int GetSendQueueSize() => 0;
        public bool IsConnected() => _connected;

        public void Send(ZPackage package)
        {
            byte[] data = package.GetArray();
            try
            {
                lock (_sendLock)
                {
                    _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                    _stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception)
            {
                _connected = false;
            }
        }

        private void ReadLoop()
        {
            try
            {
                var reader = new BinaryReader(_stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    Transport.Incoming.Enqueue((this, new ZPackage(reader.ReadBytes(length))));
                }
            }
            catch (Exception)
            {
                _connected = false;
            }
        }

        public void Close()
        {
            _connected = false;
            _client.Close();
        }
    }

    /// <summary>Loopback TCP: the server's listener, the connections, and what has arrived for the main loop.</summary>
    public static class Transport
    {
        internal static readonly ConcurrentQueue<(Connection, ZPackage)> Incoming = new ConcurrentQueue<(Connection, ZPackage)>();
        private static readonly List<Connection> Connections = new List<Connection>();
        private static TcpListener _listener;

        internal static void Listen(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            GameOutput.Print("Net", "Server listening on port " + port + ".");
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var connection = new Connection(_listener.AcceptTcpClient());
                        lock (Connections) Connections.Add(connection);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        internal static Connection Connect(int port)
        {
            var connection = new Connection(new TcpClient(IPAddress.Loopback.ToString(), port));
            lock (Connections) Connections.Add(connection);
            return connection;
        }

        internal static void Close()
        {
            _listener?.Stop();
            _listener = null;
            lock (Connections)
            {
                foreach (Connection connection in Connections) connection.Close();
                Connections.Clear();
            }

            while (Incoming.TryDequeue(out _)) { }
        }
    }

    /// <summary>
    /// Jotunn's sync of admin-only settings: an entry whose ConfigurationManagerAttributes has
    /// IsAdminOnly set is sent by the server; a client takes the value in memory and gets its own
    /// back when it leaves.
    /// </summary>
    public static class AdminSettings
    {
        private static readonly Dictionary<ConfigEntryBase, string> LocalValues = new Dictionary<ConfigEntryBase, string>();
        private static bool _watching;

        public static bool IsAdminOnly(ConfigEntryBase entry) =>
            entry.Description.Tags.Any(tag => tag?.GetType().GetField("IsAdminOnly")?.GetValue(tag) is bool admin && admin);

        private static IEnumerable<ConfigEntryBase> Entries() => ConfigFile.All.SelectMany(file => file.Entries).Where(IsAdminOnly);

        internal static void SendTo(Connection connection)
        {
            if (!_watching)
            {
                _watching = true;
                foreach (ConfigFile file in ConfigFile.All) file.SettingChanged += OnServerSettingChanged;
            }

            connection.Send(Package());
        }

        private static void OnServerSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer() && IsAdminOnly(e.ChangedSetting)) ZNet.instance.SendToAll(Package());
        }

        private static ZPackage Package()
        {
            var package = new ZPackage();
            package.Write("config");
            List<ConfigEntryBase> entries = Entries().ToList();
            package.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }

            return package;
        }

        internal static void Apply(ZPackage package)
        {
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                foreach (ConfigEntryBase entry in Entries().Where(e => e.Definition.Equals(definition)))
                {
                    if (!LocalValues.ContainsKey(entry)) LocalValues[entry] = entry.GetSerializedValue();
                    SetWithoutSaving(entry, value);
                }
            }
        }

        internal static void RestoreLocal()
        {
            foreach (KeyValuePair<ConfigEntryBase, string> local in LocalValues) SetWithoutSaving(local.Key, local.Value);
            LocalValues.Clear();
        }

        private static void SetWithoutSaving(ConfigEntryBase entry, string value)
        {
            bool save = entry.ConfigFile.SaveOnConfigSet;
            entry.ConfigFile.SaveOnConfigSet = false;
            try { entry.SetSerializedValue(value); }
            finally { entry.ConfigFile.SaveOnConfigSet = save; }
        }
    }
}
