using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
///     Pure record table: no Unity, files or network. Keys are spawner positions, which
///     never change, so there is nothing to reconcile against in the world.
/// </summary>
internal sealed class SpawnerRecords
{
    private const char Separator = '\t';

    // Unprotected records are dropped on load once untouched this long, so the file
    // doesn't grow forever. Protected ones stay.
    private static readonly long ForgetUnprotectedAfter = TimeSpan.FromDays(30).Ticks;

    // Changed values from here up are real-world ticks rather than world time; they
    // are reset on parse.
    private const long RealWorldTicksStart = 630000000000000000L;

    private readonly Dictionary<string, SpawnerRecord> _records = new(StringComparer.Ordinal);

    internal int ProtectedCount => _records.Values.Count(record => record.IsProtected);

    internal IEnumerable<SpawnerRecord> Protected => _records.Values.Where(record => record.IsProtected);

    internal IEnumerable<SpawnerRecord> All => _records.Values;

    internal bool IsProtected(string key)
    {
        return _records.TryGetValue(key, out var record) && record.IsProtected;
    }

    internal bool TryGet(string key, out SpawnerRecord? record)
    {
        return _records.TryGetValue(key, out record);
    }

    internal void Clear()
    {
        _records.Clear();
    }

    internal SpawnerRecord? SetProtected(string key, bool isProtected, string who, string whoId, long changedAt,
        long now)
    {
        if (!SpawnerKey.IsValid(key))
            return null;
        if (!_records.TryGetValue(key, out var record))
        {
            if (!isProtected)
                return null;
            _records[key] = record = new SpawnerRecord(key);
        }
        else if (record.IsProtected == isProtected)
        {
            return null;
        }

        record.IsProtected = isProtected;
        record.Changed = changedAt;
        if (isProtected)
        {
            record.ProtectedBy = Clean(who);
            record.ProtectedById = Clean(whoId);
            // Unprotecting keeps the last protector's names and time.
            record.ProtectedAt = now;
        }

        return record;
    }

    internal SpawnerRecord? Touch(string key, TouchKind kind, string who, long now)
    {
        if (!_records.TryGetValue(key, out var record) || !record.IsProtected)
            return null;
        if (kind == TouchKind.Blocked)
        {
            // Notes only move forward; an equal or older time is ignored.
            if (now <= record.LastBlocked)
                return null;
            record.LastBlocked = now;
        }
        else
        {
            if (now <= record.LastGuarded)
                return null;
            record.LastGuarded = now;
            record.GuardedBy = Clean(who);
        }

        return record;
    }

    // Merges a record received from another player or the server. Returns true when
    // anything changed.
    internal bool Merge(SpawnerRecord incoming)
    {
        if (!SpawnerKey.IsValid(incoming.Key))
            return false;
        if (!_records.TryGetValue(incoming.Key, out var record))
        {
            // Stored as a copy so later edits to the incoming record don't change the table.
            _records[incoming.Key] = incoming.Copy();
            return true;
        }

        var changed = false;
        // Latest change wins for the protection fields.
        if (incoming.Changed > record.Changed)
        {
            record.IsProtected = incoming.IsProtected;
            record.Changed = incoming.Changed;
            record.ProtectedBy = incoming.ProtectedBy;
            record.ProtectedById = incoming.ProtectedById;
            record.ProtectedAt = incoming.ProtectedAt;
            changed = true;
        }

        // Each note spreads on its own; the latest one wins.
        if (incoming.LastGuarded > record.LastGuarded)
        {
            record.LastGuarded = incoming.LastGuarded;
            record.GuardedBy = incoming.GuardedBy;
            changed = true;
        }

        if (incoming.LastBlocked > record.LastBlocked)
        {
            record.LastBlocked = incoming.LastBlocked;
            changed = true;
        }

        return changed;
    }

    internal void Load(IEnumerable<string> lines, long now)
    {
        _records.Clear();
        foreach (var line in lines)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                continue;
            var record = Parse(line);
            if (record == null)
                continue;
            var lastSeen = Math.Max(record.ProtectedAt, Math.Max(record.LastGuarded, record.LastBlocked));
            // Records with no timestamps at all are kept, since their age can't be told.
            if (record.IsProtected || lastSeen <= 0 || now - lastSeen <= ForgetUnprotectedAfter)
                _records[record.Key] = record;
        }
    }

    internal List<string> ToLines()
    {
        return _records.Values
            .OrderBy(record => record.Key, StringComparer.Ordinal)
            .Select(Format).ToList();
    }

    // Key \t Protected \t Changed \t ProtectedBy \t ProtectedAt \t GuardedBy \t
    // LastGuarded \t LastBlocked \t ProtectedById.
    internal static string Format(SpawnerRecord record)
    {
        return string.Join(Separator.ToString(), record.Key, record.IsProtected ? "1" : "0", Number(record.Changed),
            record.ProtectedBy, Number(record.ProtectedAt), record.GuardedBy, Number(record.LastGuarded),
            Number(record.LastBlocked), record.ProtectedById);
    }

    internal static SpawnerRecord? Parse(string line)
    {
        var fields = line.Trim('\r', '\n').Split(Separator);
        var key = fields[0].Trim();
        if (!SpawnerKey.IsValid(key))
            return null;
        // Older lines hold only the key of a protected spawner.
        var record = new SpawnerRecord(key) { IsProtected = true };
        // Fewer than eight fields leaves the line as key-only and protected.
        if (fields.Length >= 8)
        {
            record.IsProtected = fields[1] == "1";
            record.Changed = Number(fields[2]);
            record.ProtectedBy = Clean(fields[3]);
            record.ProtectedAt = Number(fields[4]);
            record.GuardedBy = Clean(fields[5]);
            record.LastGuarded = Number(fields[6]);
            record.LastBlocked = Number(fields[7]);
            // The ninth field is optional; lines without it keep an empty protector ID.
            if (fields.Length > 8)
                record.ProtectedById = Clean(fields[8]);
        }

        if (record.Changed >= RealWorldTicksStart)
            record.Changed = 0;
        return record;
    }

    private static string Number(long value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    private static long Number(string value)
    {
        // Unparseable numbers read as zero rather than dropping the line.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }

    // Player names are typed by users; keep the file tab-separated and messages free
    // of rich-text tags.
    private static string Clean(string name)
    {
        return new string(name.Where(c => c != Separator && c != '\n' && c != '\r' && c != '<' && c != '>')
            .ToArray()).Trim();
    }
}
