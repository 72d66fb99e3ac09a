using System;
using System.Collections.Generic;
using System.Globalization;
using LanleRel.ProtectSpawnerFarms.Common.Networking;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Protected spawners known this session, read from the spawners' ZDOs,
/// the server's list, or this world's local cache.
/// </summary>
internal static class ProtectedSpawners
{
    private static readonly SpawnerRecords Records = new();

    /// <summary>Spawner key to the last ZDO seen for it, so the refresh skips scanning.</summary>
    private static readonly Dictionary<string, ZDOID> Ids = new(StringComparer.Ordinal);

    /// <summary>Scratch for the refresh loop; it mutates the index as it goes.</summary>
    private static readonly List<KeyValuePair<string, ZDOID>> Known = new();

    /// <summary>
    /// The host's one-time full scan has run this session.
    /// </summary>
    private static bool _scanned;
    private static bool _cacheLoaded;
    private static bool _cacheDirty;
    /// <summary>
    /// Set once the server sends anything; the cache stays unused until ClearSession.
    /// </summary>
    private static bool _cacheOff;

    /// <summary>Bumps on every change, so a screen knows to redraw.</summary>
    internal static int Revision { get; private set; }

    /// <summary>Has the server's full list arrived.</summary>
    internal static bool ListReceived { get; private set; }

    internal static ShareMode Mode
    {
        get
        {
            if (!ZNet.instance)
                return ShareMode.Alone;
            if (ZNet.instance.IsServer())
                return ShareMode.Host;
            return RpcHandlers.ServerHasMod ? ShareMode.Server : ShareMode.Players;
        }
    }

    internal static IEnumerable<SpawnerRecord> All => Records.All;

    /// <summary>The ZDOIDs of the protected spawners seen so far.</summary>
    internal static IEnumerable<ZDOID> TrackedIds => Ids.Values;

    /// <summary>Current ticks, for stamping a change made now.</summary>
    internal static long Now => DateTime.UtcNow.Ticks;

    /// <summary>Whether a modded server, or this host, is in charge of protection.</summary>
    internal static bool ServerProtects => Mode is ShareMode.Server or ShareMode.Host;

    internal static string LocalPlayerName
    {
        get
        {
            return Game.instance && Game.instance.GetPlayerProfile() != null
                ? Game.instance.GetPlayerProfile().GetName()
                : "?";
        }
    }

    internal static string LocalPlayerId
    {
        get
        {
            return Game.instance && Game.instance.GetPlayerProfile() != null
                ? Game.instance.GetPlayerProfile().GetPlayerID().ToString(CultureInfo.InvariantCulture)
                : string.Empty;
        }
    }

    /// <summary>Registers a ZDO's state, returning the change if it is news.</summary>
    internal static SpawnerRecord Note(ZDO zdo, string key)
    {
        var read = SpawnerData.Read(zdo, key);
        // Only protected spawners stay tracked; an unprotected one drops out of later refreshes.
        if (read.IsProtected)
            Ids[key] = zdo.m_uid;
        else
            Ids.Remove(key);

        // Null when the record matched what was already stored.
        return Changed(read);
    }

    /// <summary>
    /// Registers what is loaded in the world, and returns what changed. On a
    /// host the full scan runs once; after that, and on clients, only the
    /// spawners already known are checked again. Clients also merge and save
    /// the local cache.
    /// </summary>
    internal static List<SpawnerRecord> Refresh()
    {
        var changes = new List<SpawnerRecord>();
        if (ZDOMan.instance == null || !ZNetScene.instance)
            return changes;

        var server = Mode == ShareMode.Host;

        // The host's first refresh scans everything and returns; rechecking tracked ids starts on
        // the next call.
        if (server && !_scanned)
        {
            _scanned = true;
            Scan(changes);
            return changes;
        }

        // Iterates a copy, because Note and Remove edit Ids, and editing a dictionary while
        // enumerating it throws.
        Known.Clear();
        Known.AddRange(Ids);

        foreach (var entry in Known)
        {
            var zdo = ZDOMan.instance.GetZDO(entry.Value);
            // On clients a missing ZDO keeps its entry; only the host treats absence as removal.
            if (zdo != null)
            {
                var change = Note(zdo, entry.Key);
                if (change != null)
                    changes.Add(change);
            }
            else if (server)
            {
                // Gone from the world, so no longer protected.
                Ids.Remove(entry.Key);
                var change = Changed(new SpawnerRecord(entry.Key) { IsProtected = false });
                if (change != null)
                    changes.Add(change);
            }
        }
        Known.Clear();

        // Only clients use the local cache.
        if (!server)
            UpdateCache();

        return changes;
    }

    /// <summary>
    /// Merges this world's cache into the list once, when the local player
    /// exists, then saves pending changes. Entries already known win over
    /// cached ones.
    /// </summary>
    private static void UpdateCache()
    {
        if (_cacheOff)
            return;

        if (!_cacheLoaded)
        {
            // Returns without marking the cache loaded, so loading is retried on a later refresh.
            if (!Player.m_localPlayer)
                return;
            var path = CompendiumCache.FileFor();
            if (path == null)
                return;

            _cacheLoaded = true;
            foreach (var record in CompendiumCache.Load(path))
            {
                // Records already known this session win over cached ones.
                if (!Records.TryGet(record.Key, out _))
                    Records.Set(record);
            }

            // Bumped so screens redraw with the cached entries.
            Revision++;
        }

        SaveCache();
    }

    private static void SaveCache()
    {
        // Saving before the load would overwrite the file with only this session's records.
        if (!_cacheLoaded || !_cacheDirty || _cacheOff)
            return;

        _cacheDirty = false;
        CompendiumCache.Save(Records.All);
    }

    private static void Scan(List<SpawnerRecord> changes)
    {
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            // Cheap protection test first; the key is looked up only for protected ZDOs.
            if (!SpawnerData.IsProtected(zdo))
                continue;

            var key = SpawnerRegistry.KeyOf(zdo);
            if (key == null)
                continue;

            var change = Note(zdo, key);
            if (change != null)
                changes.Add(change);
        }

        Plugin.ModLogger.LogInfo($"Found {Records.Count} protected spawners in this world.");
    }

    /// <summary>
    /// Takes records from the server. A full list replaces everything; either
    /// way the local cache is switched off for the rest of the session.
    /// </summary>
    internal static void Receive(IEnumerable<SpawnerRecord> records, bool fullList)
    {
        // The server's records take over; the cache is no longer merged or saved.
        _cacheOff = true;
        if (fullList)
            Records.Clear();

        foreach (var record in records)
            Records.Set(record);

        if (fullList)
            ListReceived = true;

        // Bumped even when nothing changed, and the cache is not marked dirty.
        Revision++;
    }

    private static SpawnerRecord Changed(SpawnerRecord record)
    {
        if (!Records.Set(record))
            return null;

        Revision++;
        _cacheDirty = true;
        return record;
    }

    internal static void ClearSession()
    {
        // Must run before the flags reset, since SaveCache needs _cacheLoaded to still be set.
        SaveCache();
        CompendiumCache.ClearSession();

        _cacheOff = _cacheDirty = _cacheLoaded = false;

        Records.Clear();
        Ids.Clear();
        Known.Clear();
        _scanned = false;
        ListReceived = false;
        Revision++;
    }
}
