/*
 * Keeps per-spawner protection records in a dictionary with ordinal keys and converts each record
 * to and from one tab-separated line of eight fields. Set stores only protected records and
 * reports whether the stored set changed. Parse accepts what Format writes, except that names lose
 * any characters Clean strips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
    /// <summary>
    /// What is known about the protection of one spawner.
    /// </summary>
    internal sealed class SpawnerRecord
    {
        internal string Key { get; }

        internal bool IsProtected { get; set; } = true;

        /// <summary>Who it was protected by.</summary>
        internal string ProtectedBy { get; set; } = string.Empty;

        /// <summary>The id of that player.</summary>
        internal string ProtectedById { get; set; } = string.Empty;

        internal long ProtectedAt { get; set; }

        internal string GuardedBy { get; set; } = string.Empty;

        internal long LastGuarded { get; set; }

        internal long LastBlocked { get; set; }

        internal SpawnerRecord(string key)
        {
            Key = key;
        }

        /// <summary>
        /// Compares every field, with ordinal string equality. Set uses it to skip a record that
        /// would change nothing.
        /// </summary>
        internal bool SameAs(SpawnerRecord other)
        {
            return Key == other.Key
                   && IsProtected == other.IsProtected
                   && ProtectedBy == other.ProtectedBy
                   && ProtectedById == other.ProtectedById
                   && ProtectedAt == other.ProtectedAt
                   && GuardedBy == other.GuardedBy
                   && LastGuarded == other.LastGuarded
                   && LastBlocked == other.LastBlocked;
        }
    }

    /// <summary>
    /// Protection records keyed by spawner.
    ///
    /// Lines are Key, protected, name, id, its date, then who guards it, its date,
    /// then the last blocked attack.
    /// </summary>
    internal sealed class SpawnerRecords
    {
        private const char Separator = '\t';

        private readonly Dictionary<string, SpawnerRecord> _records = new Dictionary<string, SpawnerRecord>(StringComparer.Ordinal);

        internal int Count => _records.Count;

        internal IEnumerable<SpawnerRecord> All => _records.Values;

        internal bool TryGet(string key, out SpawnerRecord record)
        {
            return _records.TryGetValue(key, out record);
        }

        internal void Clear()
        {
            _records.Clear();
        }

        /// <summary>Keeps a record, or forgets the key if the record removes protection.</summary>
        internal bool Set(SpawnerRecord record)
        {
            // Returns whether the stored set changed. It returns false for an invalid key, for an
            // identical record, or when removing a key that was not present.
            if (!SpawnerKey.IsValid(record.Key))
            {
                return false;
            }

            if (!record.IsProtected)
            {
                return _records.Remove(record.Key);
            }

            // A record that differs in any field, even just a timestamp, replaces the stored one.
            if (_records.TryGetValue(record.Key, out SpawnerRecord existing) && existing.SameAs(record))
            {
                return false;
            }

            _records[record.Key] = record;
            return true;
        }

        internal static string Format(SpawnerRecord record)
        {
            // Fields are written in the order Parse reads them. Timestamps use the invariant
            // culture, so the text is the same under every locale.
            return string.Join(Separator.ToString(), new[]
            {
                record.Key,
                record.IsProtected ? "1" : "0",
                record.ProtectedBy,
                record.ProtectedById,
                Number(record.ProtectedAt),
                record.GuardedBy,
                Number(record.LastGuarded),
                Number(record.LastBlocked)
            });
        }

        internal static SpawnerRecord Parse(string line)
        {
            // Trimming CR and LF lets lines with either line ending parse alike. Fewer than eight
            // fields or an invalid key gives null, and extra fields are ignored.
            string[] parts = line.Trim('\r', '\n').Split(Separator);
            if (parts.Length < 8 || !SpawnerKey.IsValid(parts[0]))
            {
                return null;
            }

            // Any flag other than the text 1 reads as unprotected, and every name passes through
            // Clean.
            return new SpawnerRecord(parts[0])
            {
                IsProtected = parts[1] == "1",
                ProtectedBy = Clean(parts[2]),
                ProtectedById = Clean(parts[3]),
                ProtectedAt = Number(parts[4]),
                GuardedBy = Clean(parts[5]),
                LastGuarded = Number(parts[6]),
                LastBlocked = Number(parts[7])
            };
        }

        private static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static long Number(string value)
        {
            // Empty or unparseable text becomes 0, so one damaged timestamp does not reject the
            // whole line.
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number) ? number : 0L;
        }

        /// <summary>
        /// Strips tabs and line breaks, which would split fields or lines, and angle brackets, then
        /// trims; null becomes empty. Example: " a&lt;b&gt;\tc " becomes "abc".
        /// </summary>
        internal static string Clean(string name)
        {
            return name == null
                ? string.Empty
                : new string(name.Where(c => c != Separator && c != '\n' && c != '\r' && c != '<' && c != '>').ToArray()).Trim();
        }
    }
}
