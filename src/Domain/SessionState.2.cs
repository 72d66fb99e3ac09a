using LanleRel.ProtectSpawnerFarms.Common.Networking;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Putting away the per-world and per-session data when the world or the
/// connection goes, so a server's spawner list and a single player world's
/// list can never overlap.
/// </summary>
internal static class SessionState
{
    /// <summary>
    /// Runs when the world or connection goes away, so the next session starts from nothing.
    /// </summary>
    internal static void Clear()
    {
        // The highlight is stopped first.
        SpawnerHighlight.Stop();
        SpawnerRegistry.Clear();
        SpawnerButtons.ClearSession();
        Compendium.ClearSession();
        ServerGuard.ClearSession();
        SpawnerProtection.ClearSession();
        ProtectionSync.ClearSession();
        // The store is cleared after the guard and sync, which read it while clearing.
        ProtectionStore.ClearSession();
        RpcHandlers.ResetServerVersionCheck();
    }
}
