using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Settings;
using ServerSync;

namespace LanleRel.ProtectSpawnerFarms.Patches;

/// <summary>
/// Only Plugin.ServerConfigSync is affected. Other ConfigSync instances pass through both patches
/// unchanged.
/// </summary>
internal static class EnforceServerConfigPatch
{
    // Anyone who isn't the source of truth sees the settings as locked.
    [HarmonyPatch(typeof(ConfigSync), nameof(ConfigSync.IsLocked), MethodType.Getter)]
    private static class LockForAdmins
    {
        private static void Postfix(ConfigSync __instance, ref bool __result)
        {
            if (__instance == Plugin.ServerConfigSync && __instance.IsSourceOfTruth == false)
            {
                __result = true; // It's always locked for clients.
            }
        }
    }

    // And the server ignores settings changes sent by players.
    [HarmonyPatch(typeof(ConfigSync), nameof(ConfigSync.RPC_FromOtherClientConfigSync))]
    private static class IgnoreClientChanges
    {
        private static bool Prefix(ConfigSync __instance, long sender)
        {
            // Clients and other ConfigSync instances run the original handler. Only the server
            // drops incoming changes.
            if (__instance != Plugin.ServerConfigSync || !ZNet.instance || !ZNet.instance.IsServer())
            {
                return true;
            }

            Plugin.ModLogger.LogWarning(
                $"Ignored a settings change sent by a player ({sender}). "
                + $"Change {Constants.Plugin.ConfigFileName} on the server instead.");
            // Returning false skips the original handler, so the change is neither applied nor
            // forwarded to other players.
            return false;
        }
    }
}
