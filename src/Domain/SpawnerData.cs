using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

// The spawner's ZDO state: protection and the timing the guard reads. Reads
// on anyone's client, writes only where the ZDO is owned.
internal static class SpawnerData
{
    /// <summary>
    /// Prefixed names keep these keys apart from other data on the same ZDO; the stable hash gives
    /// every peer the same key.
    /// </summary>
    private static readonly int ProtectedKey = Hash("Protected");
    private static readonly int ProtectedByKey = Hash("ProtectedBy");
    private static readonly int ProtectedByIdKey = Hash("ProtectedById");
    private static readonly int ProtectedAtKey = Hash("ProtectedAt");
    private static readonly int GuardedByKey = Hash("GuardedBy");
    private static readonly int LastGuardedKey = Hash("LastGuarded");
    private static readonly int LastBlockedKey = Hash("LastBlocked");

    private static int Hash(string name)
        => StringExtensionMethods.GetStableHashCode(Constants.Plugin.ModGUID + "." + name);

    internal static bool IsProtected(ZDO zdo)
        => zdo != null && zdo.GetBool(ProtectedKey);

    internal static string ProtectedBy(ZDO zdo) => zdo.GetString(ProtectedByKey, string.Empty);
    internal static string ProtectedById(ZDO zdo) => zdo.GetString(ProtectedByIdKey, string.Empty);

    internal static SpawnerRecord Read(ZDO zdo, string key)
    {
        // An unprotected record carries only the key, and stored values are not read.
        if (!IsProtected(zdo)) return new SpawnerRecord(key) { IsProtected = false };

        return new SpawnerRecord(key)
        {
            ProtectedBy = zdo.GetString(ProtectedByKey, string.Empty),
            ProtectedById = zdo.GetString(ProtectedByIdKey, string.Empty),
            ProtectedAt = zdo.GetLong(ProtectedAtKey),
            GuardedBy = zdo.GetString(GuardedByKey, string.Empty),
            LastGuarded = zdo.GetLong(LastGuardedKey),
            LastBlocked = zdo.GetLong(LastBlockedKey)
        };
    }

    internal static bool CanWrite(ZDO zdo) => zdo.IsOwner() || IsServer;

    internal static void SetProtected(ZDO zdo, bool protect, string who, string whoId, long now)
    {
        // Both protecting and unprotecting reset the guard timings, so a new protection starts
        // with no earlier activity.
        zdo.Set(ProtectedKey, protect);
        zdo.Set(ProtectedByKey, protect ? SpawnerRecords.Clean(who) : string.Empty);
        zdo.Set(ProtectedByIdKey, protect ? SpawnerRecords.Clean(whoId) : string.Empty);
        zdo.Set(ProtectedAtKey, protect ? now : 0L);
        zdo.Set(GuardedByKey, string.Empty);
        zdo.Set(LastGuardedKey, 0L);
        zdo.Set(LastBlockedKey, 0L);
        // Called once after all writes, so the revision is bumped only once.
        Written(zdo);
    }

    // Writes at most once per touch, and only for a fresher time than what is
    // stored (and GuardedBy only when writing LastGuarded), so the value only
    // moves while real activity writes it.
    internal static bool Touch(ZDO zdo, TouchKind kind, string who, long now)
    {
        if (!IsProtected(zdo)) return false;

        if (kind == TouchKind.Blocked)
        {
            // Equal times are skipped too, so repeated touches at the same time write nothing.
            if (now <= zdo.GetLong(LastBlockedKey)) return false;
            zdo.Set(LastBlockedKey, now);
        }
        else
        {
            if (now <= zdo.GetLong(LastGuardedKey)) return false;
            zdo.Set(LastGuardedKey, now);
            zdo.Set(GuardedByKey, SpawnerRecords.Clean(who));
        }

        Written(zdo);
        return true;
    }

    // A server writing a ZDO it doesn't own bumps the data revision ahead, so
    // its write stays the newest one.
    internal static void Written(ZDO zdo)
    {
        // Adds 100 on top of the increments the writes themselves made.
        if (IsServer && !zdo.IsOwner()) zdo.DataRevision += ServerRevisionLead;
    }

    private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();

    internal const uint ServerRevisionLead = 100;
}
