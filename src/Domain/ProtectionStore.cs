using BepInEx;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Common.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// One place to reach the protected spawners, whether they are the world's own or shared
/// by a server. The network code lives in <see cref="Networking.ProtectionSync"/>, this
/// class only keeps the data.
/// </summary>
internal static class ProtectionStore
{
    /// <summary>The protected spawners of this world, saved in the config folder.</summary>
    private static readonly SpawnerRecords Local = new();
    /// <summary>The protected spawners the server sent.</summary>
    private static readonly SpawnerRecords Shared = new();
    /// <summary>
    /// Null until a world has been seen; a different id on the next lookup makes the local list
    /// reload from that world's file.
    /// </summary>
    private static string _localWorldId;
    private static string _localFile;

    /// <summary>
    /// Bumped when the list changes, so the protected markers know to redraw.
    /// </summary>
    internal static int Revision { get; private set; }

    /// <summary>
    /// True once a complete list came from the server.
    /// </summary>
    internal static bool SharedListReceived { get; private set; }

    /// <summary>
    /// How this player shares protection: alone without a network, host when this instance is the
    /// server, following the server when it runs the mod, else sharing with players only when that
    /// setting is on.
    /// </summary>
    internal static ShareMode Mode
    {
        get
        {
            if (!ZNet.instance) return ShareMode.Alone;
            if (ZNet.instance.IsServer()) return ShareMode.Host;
            return RpcHandlers.ServerHasMod ? ShareMode.Server : PluginConfig.ShareWithPlayers.IsOn() ? ShareMode.Players : ShareMode.Alone;
        }
    }

    internal static bool UsesServerList => Mode == ShareMode.Server;

    /// <summary>
    /// The protected spawners this player sees: the server's list when the server shares
    /// it, the world's own list otherwise.
    /// </summary>
    internal static SpawnerRecords Current => UsesServerList ? Shared : LocalRecords();
    internal static bool IsProtected(string key) => Current.IsProtected(key);

    internal static long Now => DateTime.UtcNow.Ticks;

    /// <summary>
    /// The world's time in ticks, or 0 when there is no world.
    /// </summary>
    internal static long GameNow => ZNet.instance ? (long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond) : 0;

    /// <summary>
    /// Whether a server is involved and its protection is switched on.
    /// </summary>
    internal static bool ServerProtects => Mode is ShareMode.Server or ShareMode.Host &&
        PluginConfig.ServerProtection.IsOn();

    internal static string LocalPlayerName => Game.instance && Game.instance.GetPlayerProfile() is not null ? Game.instance.GetPlayerProfile().GetName()
            : "?";

    internal static string LocalPlayerId => Game.instance && Game.instance.GetPlayerProfile() is not null ? Game.instance.GetPlayerProfile().GetPlayerID()
            .ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Set a spawner on the world's own list, and save it when it changed.
    /// </summary>
    internal static SpawnerRecord SetLocal(string key, bool isProtected, string who, string whoId)
    {
        // A null result means nothing changed, and then nothing is written.
        return Saved(LocalRecords().SetProtected(key, isProtected, who, whoId, GameNow, Now));
    }

    /// <summary>
    /// Note a touch on a spawner in the world's own list, and save it when it changed.
    /// </summary>
    internal static SpawnerRecord TouchLocal(string key, TouchKind kind, string who) => Saved(LocalRecords().Touch(key, kind, who, Now));

    /// <summary>
    /// Merge records into the world's own list, saving it when any of them were new.
    /// </summary>
    /// <returns>The records that were new to the list.</returns>
    internal static List<SpawnerRecord> MergeLocal(IEnumerable<SpawnerRecord> records)
    {
        SpawnerRecords list = LocalRecords();
        // Merge runs once per record as a filter, so a record is only kept when the list took it
        // as new.
        List<SpawnerRecord> learned = [.. records.Where(list.Merge)];
        if (learned.Count > 0) SaveLocal();
        return learned;
    }

    internal static List<string> LocalLines() => LocalRecords().ToLines();

    /// <summary>
    /// Take the records the server sent us.
    /// </summary>
    /// <param name="fullList">Only a full list replaces the records held so far. The rest
    /// are merged in.</param>
    internal static void ReceiveShared(IEnumerable<SpawnerRecord> records, bool fullList)
    {
        // The clear comes before the merge so a full list drops records the server no longer
        // holds, while partial updates keep them.
        if (fullList) Shared.Clear();
        foreach (SpawnerRecord record in records) Shared.Merge(record);
        if (fullList) SharedListReceived = true;
        // Bumped even when nothing merged, so markers redraw after every server message.
        Revision++;
    }

    /// <summary>
    /// Forget both lists and the world they belong to.
    /// </summary>
    internal static void ClearSession()
    {
        Local.Clear();
        Shared.Clear();
        _localWorldId = null;
        _localFile = null;
        SharedListReceived = false;
        Revision++;
    }

    /// <summary>
    /// Passes the record through, so callers get the same value they would without saving.
    /// </summary>
    private static SpawnerRecord Saved(SpawnerRecord changed)
    {
        if (changed is not null) SaveLocal();
        return changed;
    }

    private static SpawnerRecords LocalRecords()
    {
        // Looked up on every access, so switching worlds is noticed the first time the list is
        // read.
        World world = ZNet.instance ? ZNet.instance.GetWorld() : null;
        if (world is null)
        {
            // Before the world exists, main menu and connecting.
            if (_localWorldId is not null) ClearSession();
            return Local;
        }
        // The uid is part of the id, so two worlds with the same name keep separate files.
        string worldId = $"{world.m_name}_{world.m_uid}";
        if (worldId == _localWorldId) return Local;
        _localWorldId = worldId;
        _localFile = Path.Combine(Paths.ConfigPath, "LanleRel.ProtectSpawnerFarms", SafeFileName(worldId) + ".txt");
        try
        {
            // A missing file loads as an empty list rather than failing.
            Local.Load(File.Exists(_localFile) ? File.ReadAllLines(_localFile) : Array.Empty<string>(), Now);
            Plugin.ModLogger.LogInfo($"Loaded {Local.ProtectedCount} protected spawners for world {world.m_name}.");
        }
        catch (Exception exception)
        {
            // An unreadable file leaves an empty list, and the next save overwrites that file.
            Local.Clear();
            Plugin.ModLogger.LogError($"Could not read {_localFile}: {exception.Message}");
        }
        Revision++;
        return Local;
    }

    private static void SaveLocal()
    {
        // Bumped before the null check, so markers redraw even when there is no file to write.
        Revision++;
        if (_localFile is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_localFile));
            string[] header =
            [
                "# Protected spawners for this world, one per line, tab separated:",
                "# key (prefab@x,y,z), protected (1/0), changed, protected by, protected at, guarded by, last guarded, last blocked hit. Times are UTC ticks.",
            ];
            File.WriteAllLines(_localFile, header.Concat(Local.ToLines()));
        }
        catch (Exception exception)
        {
            Plugin.ModLogger.LogError($"Could not save {_localFile}: {exception.Message}");
        }
    }

    private static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Every character the file system rejects becomes an underscore, one for one.
        return new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]);
    }
}
