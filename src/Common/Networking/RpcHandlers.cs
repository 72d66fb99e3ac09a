/*
 * Runs a mod version handshake on each new connection and keeps the results that other code reads.
 * On every new connection both sides register the version RPC on the peer and send their own
 * version. On a client this first clears the received flag and the stored error. RPC_VersionCheck
 * records on a client that the server answered, and on a server it either adds the peer to
 * ValidatedPeers or signals an error for a mismatch. Disconnects clear the client flag or drop the
 * server's entry, and ShowConnectionError appends any stored error to the failed-connection panel.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Common.Networking
{
    /// <summary>Client-server version check. Each side sends its mod version on a new
    /// connection; the server disconnects peers with a different version and keeps track of
    /// the validated ones.</summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class RegisterAndCheckVersion
    {
        static void Prefix(ZNetPeer peer, ZNet __instance)
        {
            if (!__instance.IsServer())
            {
                RpcHandlers.BeginServerVersionCheck();
            }
            Plugin.ModLogger.LogDebug("Registering version RPC handler");
            // Registering before the invoke lets this side already handle the version package the
            // peer sends back.
            peer.m_rpc.Register<ZPackage>(Constants.Plugin.VersionCheckRpc, RpcHandlers.RPC_VersionCheck);

            Plugin.ModLogger.LogInfo("Invoking version check");
            ZPackage pkg = new ZPackage();
            // RPC_VersionCheck compares it by exact string equality.
            pkg.Write(Constants.Plugin.ModVersion);
            peer.m_rpc.Invoke(Constants.Plugin.VersionCheckRpc, pkg);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    static class RemoveDisconnectedPeerFromVerified
    {
        static void Prefix(ZNetPeer peer, ZNet __instance)
        {
            if (!__instance.IsServer())
            {
                RpcHandlers.ResetServerVersionCheck();
            }
            else
            {
                Plugin.ModLogger.LogInfo("Peer (" + peer.m_rpc.GetPeerHostName() + ") disconnected, removing from validated list");
                // Validation lasts for one connection only; a reconnecting peer must pass the
                // version check again to be added back.
                RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
            }
        }
    }

    internal static class RpcHandlers
    {
        internal static readonly HashSet<ZRpc> ValidatedPeers = new();
        private static bool _serverVersionReceived;

        /// <summary>
        /// True on a server, or on a client once the server's version package has arrived; false
        /// when there is no ZNet instance.
        /// </summary>
        internal static bool ServerHasMod => ZNet.instance && (ZNet.instance.IsServer() || _serverVersionReceived);

        internal static void BeginServerVersionCheck()
        {
            _serverVersionReceived = false;
            Plugin.ConnectionError = string.Empty;
        }

        internal static void ResetServerVersionCheck() => _serverVersionReceived = false;

        internal static void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
        {
            string version = pkg.ReadString();

            ZNet netInstance = ZNet.instance;
            if (!netInstance)
            {
                return;
            }

            bool isServer = netInstance.IsServer();
            if (!isServer)
            {
                // Set before the comparison, so it records that the server answered even when the
                // versions differ.
                _serverVersionReceived = true;
            }

            Plugin.ModLogger.LogInfo("Version check, local: 2.1.1, remote: " + version);
            if (version != Constants.Plugin.ModVersion)
            {
                Plugin.ConnectionError = "ProtectSpawnerFarms Installed: 2.1.1\n Needed: " + version;
                // A client only records the error for the connection screen; only the server acts
                // on a mismatch.
                if (!isServer) return;

                Plugin.ModLogger.LogWarning("Peer (" + rpc.GetPeerHostName() + ") has incompatible version, disconnecting...");
                rpc.Invoke("Error", 3);
            }
            else if (!isServer)
            {
                Plugin.ModLogger.LogInfo("Server uses ProtectSpawnerFarms 2.1.1; protected spawners are shared.");
            }
            else
            {
                Plugin.ModLogger.LogInfo("Adding peer (" + rpc.GetPeerHostName() + ") to validated list");
                ValidatedPeers.Add(rpc);
            }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
    sealed class ShowConnectionError
    {
        static void Postfix(FejdStartup __instance)
        {
            // Appends only while the failure panel is showing and an error has been stored since
            // the last connection attempt.
            if (__instance.m_connectionFailedPanel.activeSelf && Plugin.ConnectionError.Length > 0)
            {
                __instance.m_connectionFailedError.fontSizeMax = 25;
                __instance.m_connectionFailedError.fontSizeMin = 15;
                __instance.m_connectionFailedError.text += "\n" + Plugin.ConnectionError;
            }
        }
    }
}
