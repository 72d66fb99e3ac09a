// Stand-in for the game's world data: ZDOID, ZDO (typed values by hash, owner, data and owner
// revisions, position, prefab), ZDOVars and ZDOMan, which keeps the ZDOs, sends each peer the ones that
// changed since it last sent them (a client only those it owns), takes incoming ones where their
// revisions are newer, destroys them through the routed "DestroyZDO" call and, on the server, hands
// the ZDOs of a peer that leaves to the connected peer nearest to them.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;
    private bool m_valid = true;
    private Dictionary<int, float> m_floats = new();
    private Dictionary<int, int> m_ints = new();
    private Dictionary<int, long> m_longs = new();
    private Dictionary<int, string> m_strings = new();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        DataRevision++;
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? string.Empty);
    /// <summary>
    /// Ints are stored only through the bool overloads. The game's ZDO also has its own int getter
    /// and setter, and keeps Vector3, Quaternion and byte-array values, none of which this stub
    /// holds.
    /// </summary>
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);

    /// <summary>A value that changes bumps the data revision, so the change is sent on.</summary>
    private void Put<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        DataRevision++;
    }

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(OwnerRevision);
        pkg.Write(DataRevision);
        pkg.Write(m_owner);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
    }

    private static void Write<T>(ZPackage pkg, Dictionary<int, T> values, Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> pair in values)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static Dictionary<int, T> Read<T>(ZPackage pkg, Func<T> read)
    {
        var values = new Dictionary<int, T>();
        for (int count = pkg.ReadInt(); count > 0; count--) values[pkg.ReadInt()] = read();
        return values;
    }

    /// <summary>Reads a ZDO sent by a peer, to be merged by Take.</summary>
    internal static ZDO Deserialize(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), Vector3.zero) { OwnerRevision = pkg.ReadUInt(), DataRevision = pkg.ReadUInt() };
        zdo.m_owner = pkg.ReadLong();
        zdo.m_prefab = pkg.ReadInt();
        zdo.m_position = pkg.ReadVector3();
        zdo.m_floats = Read(pkg, pkg.ReadSingle);
        zdo.m_ints = Read(pkg, pkg.ReadInt);
        zdo.m_longs = Read(pkg, pkg.ReadLong);
        zdo.m_strings = Read(pkg, pkg.ReadString);
        return zdo;
    }

    /// <summary>Takes the owner where the incoming owner revision is newer, the data where its data revision is.</summary>
    internal void Take(ZDO incoming)
    {
        if (incoming.OwnerRevision > OwnerRevision)
        {
            m_owner = incoming.m_owner;
            OwnerRevision = incoming.OwnerRevision;
        }
        if (incoming.DataRevision > DataRevision)
        {
            m_prefab = incoming.m_prefab;
            m_position = incoming.m_position;
            m_floats = incoming.m_floats;
            m_ints = incoming.m_ints;
            m_longs = incoming.m_longs;
            m_strings = incoming.m_strings;
            DataRevision = incoming.DataRevision;
        }
    }
}

public class ZDOMan
{
    private const float SendInterval = 0.2f;

    private sealed class ZDOPeer
    {
        internal ZNetPeer m_peer;
        /// <summary>The revisions this peer has of each ZDO, as far as this side knows.</summary>
        internal readonly Dictionary<ZDOID, (uint data, uint owner)> m_known = new();
    }

    public static ZDOMan instance;
    private static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private readonly List<ZDOPeer> m_peers = new();
    private readonly List<ZDOID> m_destroySendList = new();
    private uint m_nextUid = 1;
    private float m_sendTimer;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(new ZDOPeer { m_peer = netPeer });
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
    }

    public void RemovePeer(ZNetPeer netPeer)
    {
        m_peers.RemoveAll(p => p.m_peer == netPeer);
        if (!ZNet.instance.IsServer() || netPeer.m_uid == 0L) return;

        if (GetZDO(netPeer.m_characterID) is { } character) DestroyZDOs(new List<ZDOID> { character.m_uid });
        foreach (ZDO zdo in m_objectsByID.Values.Where(z => z.GetOwner() == netPeer.m_uid).ToList())
        {
            ZNetPeer nearest = ZNet.instance.GetPeers().Where(p => p.m_uid != 0L)
                .OrderBy(p => Vector3.Distance(p.m_refPos, zdo.GetPosition())).FirstOrDefault();
            zdo.SetOwner(nearest?.m_uid ?? s_sessionID);
        }
    }

    public void Update(float dt)
    {
        if (m_destroySendList.Count > 0)
        {
            var ids = new List<ZDOID>(m_destroySendList);
            m_destroySendList.Clear();
            DestroyZDOs(ids);
        }

        m_sendTimer += dt;
        if (m_sendTimer < SendInterval) return;
        m_sendTimer = 0f;
        foreach (ZDOPeer peer in m_peers) SendZDOs(peer);
    }

    private void SendZDOs(ZDOPeer peer)
    {
        bool server = ZNet.instance.IsServer();
        List<ZDO> changed = m_objectsByID.Values.Where(zdo => (server || zdo.IsOwner())
            && (!peer.m_known.TryGetValue(zdo.m_uid, out (uint data, uint owner) known)
                || known != (zdo.DataRevision, zdo.OwnerRevision))).ToList();
        if (changed.Count == 0) return;

        var pkg = new ZPackage();
        pkg.Write(changed.Count);
        foreach (ZDO zdo in changed)
        {
            zdo.Serialize(pkg);
            peer.m_known[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
        }
        peer.m_peer.m_rpc.Invoke("ZDOData", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = m_peers.FirstOrDefault(p => p.m_peer.m_rpc == rpc);
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            ZDO incoming = ZDO.Deserialize(pkg);
            if (GetZDO(incoming.m_uid) is { } zdo) zdo.Take(incoming);
            else m_objectsByID[incoming.m_uid] = incoming;
            if (peer != null) peer.m_known[incoming.m_uid] = (incoming.DataRevision, incoming.OwnerRevision);
        }
    }

    /// <summary>The owner destroys a ZDO; everybody removes it when the routed call reaches them.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.IsOwner()) m_destroySendList.Add(zdo.m_uid);
    }

    private static void DestroyZDOs(List<ZDOID> ids)
    {
        var list = new ZPackage();
        list.Write(ids.Count);
        foreach (ZDOID id in ids) list.Write(id);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", list);
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--) HandleDestroyedZDO(pkg.ReadZDOID());
    }

    private void HandleDestroyedZDO(ZDOID id)
    {
        if (GetZDO(id) is not { } zdo) return;
        m_objectsByID.Remove(id);
        zdo.Invalidate();
        foreach (ZDOPeer peer in m_peers) peer.m_known.Remove(id);
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }
}
