// Stand-in for the game's network layer: ZPackage (a binary message), ISocket over loopback TCP
// (length-prefixed packages, the account names exchanged first), ZRpc (methods by stable hash) and
// ZNetPeer, plus StringExtensionMethods.GetStableHashCode (FNV-1a, our own stable hash).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

}

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next package received, or null when none is waiting.</summary>
    ZPackage Recv();
    /// <summary>The account name of the other side.</summary>
    string GetHostName();
    void Close();
}

/// <summary>A TCP connection on loopback. Both sides first send their account name.</summary>
public sealed class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_inbox = new();
    private readonly object m_sendLock = new();
    private readonly string m_hostName;
    private volatile bool m_connected = true;

    private ZSocket(TcpClient client, string localAccount)
    {
        m_client = client;
        client.NoDelay = true;
        m_stream = client.GetStream();
        var writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        writer.Write(localAccount);
        writer.Flush();
        m_hostName = new BinaryReader(m_stream, Encoding.UTF8, true).ReadString();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket " + m_hostName }.Start();
    }

    public static ZSocket Connect(string host, int port, string localAccount)
    {
        var client = new TcpClient();
        client.Connect(host, port);
        return new ZSocket(client, localAccount);
    }

    public static ZSocket Accept(TcpListener listener, string localAccount) => new(listener.AcceptTcpClient(), localAccount);

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream, Encoding.UTF8, true);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                m_inbox.Enqueue(new ZPackage(reader.ReadBytes(length)));
            }
        }
        catch (Exception)
        {
            // The other side closed the connection, or Close did.
        }
        m_connected = false;
    }

    public bool IsConnected() => m_connected || !m_inbox.IsEmpty;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length));
                m_stream.Write(data);
            }
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_inbox.TryDequeue(out ZPackage pkg) ? pkg : null;

    public string GetHostName() => m_hostName;

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    /// <summary>
    /// Only one-argument handlers can be registered here, unlike the game's ZRpc, which also has
    /// overloads for handlers taking several parameters.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)ReadParameter(typeof(T), pkg));

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, ref pkg);
        m_socket.Send(pkg);
    }

    /// <summary>Runs the handlers of every package that has arrived.</summary>
    public void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> function)) function(this, pkg);
        }
    }

    /// <summary>
    /// Only int, ZPackage, ZDOID and HitData parameters are accepted here, and any other type
    /// throws ArgumentException. The game's ZRpc also sends strings, bools, longs, floats, Vector3
    /// and other types.
    /// </summary>
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int i: pkg.Write(i); break;
                case ZPackage p: pkg.Write(p); break;
                case ZDOID id: pkg.Write(id); break;
                case HitData hit: hit.Serialize(pkg); break;
                default: throw new ArgumentException($"Cannot send a {parameter?.GetType()} in an RPC");
            }
        }
    }

    internal static object ReadParameter(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(HitData)) return HitData.Deserialize(pkg);
        throw new ArgumentException($"Cannot read a {type} from an RPC");
    }
}

public class ZNetPeer
{
    public readonly ISocket m_socket;
    public readonly ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;

    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
    }
}
