/*
 * Drives one end of a loopback connection through ZSocket and ZRpc, either joining a server as a
 * player or accepting a single player as a server. Each peer registers handlers for Error, the
 * version check and routed calls, then a background thread pumps the RPC until the socket closes
 * or the peer is disposed. Incoming version strings and routed method hashes land in Received as
 * text, which Got and WaitUntil let a test poll. Join and Serve register their PeerInfo handler
 * before Start so the other side's reply is never missed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ProtectSpawnerFarms.Tests.Support;

/// <summary>
/// A bare peer on loopback, speaking the game's protocol through the stand-in's own ZSocket and ZRpc:
/// a player whose plugin reports another version, or a server that does.
/// </summary>
internal sealed class FakePeer : IDisposable
{
    private readonly ZSocket m_socket;
    private readonly ZRpc m_rpc;
    /// <summary>
    /// Cleared by Dispose; volatile so the pump thread sees the change without a lock.
    /// </summary>
    private volatile bool m_running = true;

    /// <summary>
    /// Random nonzero uid sent in PeerInfo; InvokeRouted uses it as the sender and, plus one, as
    /// the message id.
    /// </summary>
    public readonly long Uid = Random.Shared.NextInt64(1, 1_000_000_000L);
    /// <summary>
    /// Written on the pump thread and read on the test thread, hence a concurrent queue; entries
    /// read "version &lt;text&gt;" or "routed &lt;hash&gt;".
    /// </summary>
    public readonly ConcurrentQueue<string> Received = new();
    public long ServerUid;
    public long ClientUid;
    /// <summary>
    /// Stays -1 until the other side sends an Error call with its code.
    /// </summary>
    public int Error = -1;

    private FakePeer(ZSocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_rpc.Register<int>("Error", (_, code) => Error = code);
        m_rpc.Register<ZPackage>("ProtectSpawnerFarms_VersionCheck", (_, pkg) => Received.Enqueue("version " + pkg.ReadString()));
        m_rpc.Register<ZPackage>("RoutedRPC", (_, pkg) =>
        {
            var data = new ZRoutedRpc.RoutedRPCData();
            data.Deserialize(pkg);
            Received.Enqueue("routed " + data.m_methodHash);
        });
    }

    private FakePeer Start()
    {
        new Thread(() =>
        {
            while (m_running && m_socket.IsConnected())
            {
                m_rpc.Update();
                Thread.Sleep(10);
            }
        }) { IsBackground = true }.Start();
        return this;
    }

    /// <summary>Joins a server as a player; a version, if given, is what its plugin reports.</summary>
    public static FakePeer Join(int port, string account, string version, string playerName = null)
    {
        var peer = new FakePeer(ZSocket.Connect("127.0.0.1", port, account));
        // The server's PeerInfo reply starts with its uid, which becomes the default target of
        // InvokeRouted.
        peer.m_rpc.Register<ZPackage>("PeerInfo", (_, pkg) => peer.ServerUid = pkg.ReadLong());
        peer.Start();
        // A null version sends no check at all, so the server sees a player without the plugin.
        if (version != null) peer.m_rpc.Invoke("ProtectSpawnerFarms_VersionCheck", Package(p => p.Write(version)));
        peer.m_rpc.Invoke("PeerInfo", Package(p =>
        {
            p.Write(peer.Uid);
            p.Write(playerName ?? account);
        }));
        return peer;
    }

    /// <summary>Serves a world to the one player that connects, with its plugin reporting the version.</summary>
    public static FakePeer Serve(TcpListener listener, string version)
    {
        var peer = new FakePeer(ZSocket.Accept(listener, "Server"));
        // Keeps the player's uid in ClientUid and answers with this peer's own PeerInfo.
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, info) =>
        {
            peer.ClientUid = info.ReadLong();
            rpc.Invoke("PeerInfo", Package(p =>
            {
                p.Write(peer.Uid);
                p.Write("Elsewhere");
                p.Write(42L);
                p.Write(0);
            }));
        });
        peer.Start();
        peer.m_rpc.Invoke("ProtectSpawnerFarms_VersionCheck", Package(p => p.Write(version)));
        return peer;
    }

    public static TcpListener Listen(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    public static ZPackage Package(Action<ZPackage> write)
    {
        var pkg = new ZPackage();
        write(pkg);
        return pkg;
    }

    public void Invoke(string method, params object[] parameters) => m_rpc.Invoke(method, parameters);

    /// <summary>A routed call from this peer, to the server unless another target is given, as ZRoutedRpc sends it.</summary>
    public void InvokeRouted(string method, ZPackage parameter, long? target = null)
    {
        // Until the server's PeerInfo arrives ServerUid is 0, so an earlier call without a target
        // goes to 0; the method is sent as its stable hash, the value Got compares against.
        var data = new ZRoutedRpc.RoutedRPCData
        {
            m_msgID = Uid + 1, m_senderPeerID = Uid, m_targetPeerID = target ?? ServerUid, m_targetZDO = ZDOID.None, m_methodHash = method.GetStableHashCode()
        };
        ZRpc.Serialize(new object[] { parameter }, ref data.m_parameters);
        var pkg = new ZPackage();
        data.Serialize(pkg);
        m_rpc.Invoke("RoutedRPC", pkg);
    }

    public bool Got(string routedMethod) => Received.Contains("routed " + routedMethod.GetStableHashCode());

    public static bool WaitUntil(Func<bool> condition, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // The condition is checked before the clock, so a condition already true returns true
            // at once.
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    public void Dispose()
    {
        m_running = false;
        m_socket.Close();
    }
}
