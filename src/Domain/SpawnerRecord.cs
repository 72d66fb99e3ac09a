/*
 * Holds one spawner's shared protection state under its key: whether it is protected, by whom and
 * when, and the times of the last guard and block notes. Copy returns an independent duplicate, so
 * a merged incoming record is never aliased.
 */
namespace LanleRel.ProtectSpawnerFarms.Domain;

internal sealed class SpawnerRecord(string key)
{
    internal string Key { get; } = key;

    internal bool IsProtected { get; set; }

    internal long Changed { get; set; }

    internal string ProtectedBy { get; set; } = string.Empty;

    internal string ProtectedById { get; set; } = string.Empty;

    internal long ProtectedAt { get; set; }

    internal string GuardedBy { get; set; } = string.Empty;

    internal long LastGuarded { get; set; }

    internal long LastBlocked { get; set; }

    internal SpawnerRecord Copy()
    {
        return new SpawnerRecord(Key)
        {
            IsProtected = IsProtected,
            Changed = Changed,
            ProtectedBy = ProtectedBy,
            ProtectedById = ProtectedById,
            ProtectedAt = ProtectedAt,
            GuardedBy = GuardedBy,
            LastGuarded = LastGuarded,
            LastBlocked = LastBlocked,
        };
    }
}
