namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// What a note on a protected spawner records: a player guarding it nearby, or a blocked hit. Sent as
/// its number, so the values stay fixed.
/// </summary>
internal enum TouchKind
{
    Guarded = 0,
    Blocked = 1
}
