/*
 * Resets every feature's per-session state in one call, stopping highlighting before the registry
 * is cleared and resetting the server version check last.
 */
using LanleRel.ProtectSpawnerFarms.Common.Networking;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;

namespace LanleRel.ProtectSpawnerFarms.Domain;

internal static class SessionState
{
    internal static void Clear()
    {
        SpawnerHighlight.Stop();
        SpawnerRegistry.Clear();
        SpawnerButtons.ClearSession();
        Compendium.ClearSession();
        ServerGuard.ClearSession();
        SpawnerProtection.ClearSession();
        ProtectionSync.ClearSession();
        ProtectedSpawners.ClearSession();
        RpcHandlers.ResetServerVersionCheck();
    }
}
