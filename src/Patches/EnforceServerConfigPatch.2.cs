/*
 * Keeps this mod's synced settings under the server's control. A postfix forces the lock flag on
 * for peers that are not the source of truth. A prefix makes the server drop configuration that
 * peers send through the library's client-change RPC, and logs the sender instead.
 */
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Patches
{
    internal static class EnforceServerConfigPatch
    {
        [HarmonyPatch(typeof(ServerSync.ConfigSync), nameof(ServerSync.ConfigSync.IsLocked), MethodType.Getter)]
        private static class LockForAdmins
        {
            private static void Postfix(ServerSync.ConfigSync __instance, ref bool __result)
            {
                // Affects only this mod's ConfigSync; on a peer that is not the source of truth
                // the getter reports locked, whatever it computed.
                if (__instance == Plugin.ServerConfigSync && !__instance.IsSourceOfTruth) __result = true;
            }
        }

        [HarmonyPatch(typeof(ServerSync.ConfigSync), "RPC_FromOtherClientConfigSync")]
        private static class IgnoreClientChanges
        {
            private static bool Prefix(ServerSync.ConfigSync __instance, long sender)
            {
                if (__instance != Plugin.ServerConfigSync) return true;
                if (!ZNet.instance || !ZNet.instance.IsServer()) return true;

                Plugin.ModLogger.LogWarning($"Ignored a settings change sent by a player ({sender}). Change {Constants.Plugin.ConfigFileName} on the server instead.");
                // Returning false skips the library's handler, so the server's settings stay as
                // its own file has them.
                return false;
            }
        }
    }
}
