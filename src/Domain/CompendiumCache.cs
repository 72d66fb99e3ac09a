/*
 * Keeps one text file per world on this computer, holding the protected spawner records seen
 * there. FileFor builds the path from the world's name and uid under the BepInEx config folder,
 * and returns null when there is no world or its uid is 0. Load stores the path it is given in the
 * shared _file field, then parses each line, dropping lines that start with '#' and records that
 * fail to parse or are not protected. Save writes to the path the last Load stored, so Load must
 * run first, and ClearSession forgets it so Save does nothing until the next Load. Read and write
 * errors are logged and yield an empty list or no write, never an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// Which spawners you've seen carry the mark on this server, kept on your own computer
/// so the Compendium lists them again after a restart. It is not protection itself.
internal static class CompendiumCache
{
    private const string FolderName = "CompendiumCache";

    private static string _file;

    internal static string FileFor()
    {
        var world = ZNet.World;
        if (world == null || world.m_uid == 0)
            return null;
        // The uid keeps worlds with the same name apart, so a world named Home with uid 42 maps to
        // Home_42.txt.
        var name = $"{world.m_name}_{world.m_uid}";
        var file = SafeFileName(name) + ".txt";
        return Path.Combine(Paths.ConfigPath, Constants.Plugin.ModGUID, FolderName, file);
    }

    internal static List<SpawnerRecord> Load(string file)
    {
        // The path is stored before any reading, so a later Save writes here even when the file is
        // missing or unreadable.
        _file = file;
        try
        {
            if (!File.Exists(file))
                return new List<SpawnerRecord>();
            var found = File.ReadAllLines(file)
                .Where(line => !line.StartsWith("#", StringComparison.Ordinal))
                .Select(SpawnerRecords.Parse)
                .Where(record => record != null && record.IsProtected)
                .ToList();
            Plugin.ModLogger.LogInfo($"Remembered {found.Count} protected spawners on this server.");
            return found;
        }
        catch (Exception ex)
        {
            Plugin.ModLogger.LogError($"Could not read {file}: {ex.Message}");
            return new List<SpawnerRecord>();
        }
    }

    internal static void Save(IEnumerable<SpawnerRecord> records)
    {
        if (_file == null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            var lines = new[]
            {
                "# Protected spawners seen on this server, for the Compendium only. Protection itself is saved on the spawners.",
                "# key (prefab@x,y,z), protected, protected by, protector id, protected at, guarded by, last guarded, last blocked hit. Times are UTC ticks."
            };
            // The whole file is overwritten with the header first, then the records sorted by key
            // with ordinal comparison, so the line order does not depend on the order records
            // arrive in.
            File.WriteAllLines(_file, lines.Concat(records.OrderBy(record => record.Key, StringComparer.Ordinal).Select(SpawnerRecords.Format)));
        }
        catch (Exception ex)
        {
            Plugin.ModLogger.LogError($"Could not save {_file}: {ex.Message}");
        }
    }

    /// Leaving the game or switching worlds ends the session, so the next world is looked up fresh.
    internal static void ClearSession()
    {
        _file = null;
    }

    private static string SafeFileName(string name)
    {
        // Each character not allowed in a file name becomes an underscore, so a slash in a world
        // name cannot create a subfolder.
        var invalid = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }
}
