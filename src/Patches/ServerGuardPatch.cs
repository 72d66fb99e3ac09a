/*
 * Hooks two network entry points for ServerGuard. RestoreHealth calls ServerGuard.OnDataReceived
 * after each ZDOMan.RPC_ZDOData packet is processed. RefuseDestroy reads each routed RPC arriving
 * at the server and, for the destroy method only, lets ServerGuard.FilterDestroy decide whether it
 * is carried out.
 */
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Domain;

namespace LanleRel.ProtectSpawnerFarms.Patches;

internal static class ServerGuardPatch
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
    private static class RestoreHealth
    {
        private static void Postfix()
        {
            ServerGuard.OnDataReceived();
        }
    }

    // On the server, catch routed destroy calls before they are handled or passed on.
    [HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RPC_RoutedRPC))]
    private static class RefuseDestroy
    {
        private static bool Prefix(ZRoutedRpc __instance, ZPackage pkg)
        {
            if (!__instance.m_server)
            {
                return true;
            }

            // Deserialize moves the read position, and restoring it lets the game's handler read
            // the same package from the start.
            int position = pkg.GetPos();
            ZRoutedRpc.RoutedRPCData data = new();
            data.Deserialize(pkg);

            if (data.m_methodHash != ServerGuard.DestroyMethod)
            {
                pkg.SetPos(position);
                return true;
            }

            // An allowed destroy is handled and routed like ZRoutedRpc.RPC_RoutedRPC does;
            // a refused one is dropped.
            if (ServerGuard.FilterDestroy(data))
            {
                // A target of 0 addresses every peer, so the server handles that call itself as
                // well.
                if (data.m_targetPeerID == __instance.m_id || data.m_targetPeerID == 0L)
                {
                    __instance.HandleRoutedRPC(data);
                }

                if (data.m_targetPeerID != __instance.m_id)
                {
                    __instance.RouteRPC(data);
                }
            }

            return false;
        }
    }
}
