// Stand-in for the game's session: ZNet (a world host, optionally accepting players on loopback TCP, or
// a client joining one), its handshake (the client sends its uid and player name, the server answers
// with its uid, world and admin list, the client then spawns and sends its character id), the "Error"
// call, ZRoutedRpc (calls routed through the server to a peer, to everybody or to a ZDO's object),
// World and SyncedList.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }
}

public class SyncedList
{
    private readonly List<string> m_list = new();

    public List<string> GetList() => m_list;

    public bool Contains(string s) => m_list.Contains(s);

    public void Add(string s)
    {
        if (!m_list.Contains(s)) m_list.Add(s);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed
    }

    public static ZNet instance;
    public static bool m_openServer;

    // Chosen on the main menu before the world loads.
    internal static bool s_isServer = true;
    internal static bool s_dedicated;
    internal static int s_port;
    internal static string s_connectHost;
    internal static string s_worldName = "World";
    internal static string s_accountName = "Player";
    internal static string[] s_admins = Array.Empty<string>();

    private static World m_world;
    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    public SyncedList m_adminList = new();

    [NonSerialized] private readonly List<ZNetPeer> m_peers = new();
    [NonSerialized] private readonly ConcurrentQueue<ISocket> m_newSockets = new();
    [NonSerialized] private TcpListener m_listener;
    [NonSerialized] private long m_uid;
    [NonSerialized] private bool m_ready;
    [NonSerialized] private bool m_leaving;
    [NonSerialized] private ZDOMan m_zdoMan;

    public static World World => m_world;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_uid = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) % 1_000_000_000_000L) + 1;
        new ZRoutedRpc(s_isServer).SetUID(m_uid);
        m_zdoMan = new ZDOMan(m_uid);

        if (s_isServer)
        {
            m_world = new World(s_worldName, Math.Abs((long)s_worldName.GetStableHashCode()) + 1);
            foreach (string admin in s_admins) m_adminList.Add(admin);
            m_openServer = s_port > 0;
            m_connectionStatus = ConnectionStatus.Connected;
            m_ready = true;
            if (m_openServer) Listen();
            return;
        }

        m_connectionStatus = ConnectionStatus.Connecting;
        try
        {
            string[] address = s_connectHost.Split(':');
            m_newSockets.Enqueue(ZSocket.Connect(address[0], int.Parse(address[1]), s_accountName));
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[net] could not connect to {s_connectHost}: {exception.Message}");
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            FejdStartup.instance.LeaveWorld();
        }
    }

    private void Listen()
    {
        // The stub accepts players only on loopback TCP, so they must run on the same machine; the
        // game's server also takes players from other machines.
        m_listener = new TcpListener(IPAddress.Loopback, s_port);
        m_listener.Start();
        Console.WriteLine($"[net] accepting players on 127.0.0.1:{s_port}");
        TcpListener listener = m_listener;
        new Thread(() =>
        {
            try
            {
                while (true) m_newSockets.Enqueue(ZSocket.Accept(listener, s_accountName));
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }) { IsBackground = true, Name = "ZNet listener" }.Start();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
        if (instance != this) return;
        instance = null;
        m_world = null;
        m_openServer = false;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public void Update()
    {
        while (m_newSockets.TryDequeue(out ISocket socket)) OnNewConnection(new ZNetPeer(socket));
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        if (instance != this) return;

        if (s_isServer)
        {
            foreach (ZNetPeer peer in m_peers)
            {
                if (m_zdoMan.GetZDO(peer.m_characterID) is { } character) peer.m_refPos = character.GetPosition();
            }
        }
        m_zdoMan.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        if (s_isServer) return;

        var info = new ZPackage();
        info.Write(m_uid);
        info.Write(Game.s_playerName);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        // The stub's server accepts every handshake. The game's server first checks the client's
        // version and password here, and answers a failed check with an "Error" call. This stub
        // never sends that call.
        if (s_isServer)
        {
            peer.m_playerName = pkg.ReadString();
            var info = new ZPackage();
            info.Write(m_uid);
            info.Write(m_world.m_name);
            info.Write(m_world.m_uid);
            info.Write(m_adminList.GetList().Count);
            foreach (string admin in m_adminList.GetList()) info.Write(admin);
            rpc.Invoke("PeerInfo", info);
            Console.WriteLine($"[net] {peer.m_playerName} joined (account {rpc.GetSocket().GetHostName()})");
        }
        else
        {
            m_world = new World(pkg.ReadString(), pkg.ReadLong());
            for (int count = pkg.ReadInt(); count > 0; count--) m_adminList.Add(pkg.ReadString());
            peer.m_playerName = rpc.GetSocket().GetHostName();
            m_connectionStatus = ConnectionStatus.Connected;
            m_ready = true;
            Console.WriteLine($"[net] joined world {m_world.m_name} on {s_connectHost}");
        }
        m_zdoMan.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        if (s_isServer) return;
        m_connectionStatus = (ConnectionStatus)error;
        Console.WriteLine($"[net] the server refused the connection: {m_connectionStatus}");
        if (GetPeer(rpc) is { } peer) Disconnect(peer);
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        if (s_isServer && GetPeer(rpc) is { } peer) peer.m_characterID = characterID;
    }

    /// <summary>The local player's character, told to the server once it has spawned.</summary>
    internal void SetCharacterID(ZDOID id)
    {
        if (!s_isServer) GetServerPeer()?.m_rpc.Invoke("CharacterID", id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_socket.Close();
        m_zdoMan.RemovePeer(peer);
        ZRoutedRpc.instance.RemovePeer(peer);
        if (s_isServer)
        {
            Console.WriteLine($"[net] {(peer.m_playerName.Length > 0 ? peer.m_playerName : peer.m_socket.GetHostName())} left");
            return;
        }

        Console.WriteLine("[net] disconnected from the server");
        if (!m_leaving && m_connectionStatus == ConnectionStatus.Connected) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        FejdStartup.instance.LeaveWorld();
    }

    /// <summary>The player leaves the server on purpose: no error to show.</summary>
    internal void Leave()
    {
        m_leaving = true;
        m_connectionStatus = ConnectionStatus.None;
        if (GetServerPeer() is { } server) Disconnect(server);
        else FejdStartup.instance.LeaveWorld();
    }

    public bool IsServer() => s_isServer;

    public bool IsDedicated() => s_dedicated;

    /// <summary>A server is ready at once, a client once the server has answered its handshake.</summary>
    internal bool IsReady() => m_ready;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.FirstOrDefault();

    public bool ListContainsId(SyncedList list, string id) => list.Contains(id);

    public bool LocalPlayerIsAdminOrHost() => IsServer() || ListContainsId(m_adminList, s_accountName);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public bool m_server;
    public long m_id;

    private readonly List<ZNetPeer> m_peers = new();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();
    private int m_rpcMsgID = 1;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.ReadParameter(typeof(T), pkg));

    public long GetServerPeerID() => m_server ? m_id : m_peers.FirstOrDefault()?.m_uid ?? 0L;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZRpc.Serialize(parameters, ref data.m_parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) RouteRPC(data);
    }

    /// <summary>A server sends the call to its target, or to everybody but the sender; a client to the server.</summary>
    public void RouteRPC(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        foreach (ZNetPeer peer in m_peers)
        {
            bool send = !m_server || (data.m_targetPeerID == Everybody ? peer.m_uid != data.m_senderPeerID : peer.m_uid == data.m_targetPeerID);
            if (send) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> function)) function(data.m_senderPeerID, data.m_parameters);
            return;
        }

        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view) view.HandleRoutedRPC(data);
    }
}
