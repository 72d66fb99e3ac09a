namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// How protection is shared: no world, this world's host, a server with the mod, or players only on a
/// server without it.
/// </summary>
internal enum ShareMode
{
    Alone,
    Host,
    Server,
    Players
}
