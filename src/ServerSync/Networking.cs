/*
 * Checks that every peer runs the same version of the plugin and holds small config-sync helper
 * types. On each new connection, both sides register a VersionCheck handler on the peer's
 * connection and send their own version. The server adds matching peers to ValidatedPeers and
 * sends the game's Error call to mismatched ones. A client marks that the server answered and
 * stores any mismatch text in Plugin.ConnectionError, which the connection-failed screen then
 * appends. On disconnect, the server drops the peer from the set, while a client resets its flag.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using JetBrains.Annotations;
using LanleRel.ProtectSpawnerFarms.Common.Networking;

namespace ServerSync
{
  [PublicAPI]
  abstract class OwnConfigEntryBase
  {
    /// <summary>
    /// When non-null, AssignLocalValue stores into this field instead of changing the live value.
    /// </summary>
    public object? LocalBaseValue;

    public bool SynchronizedConfig = true;

    public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }
  }

  [PublicAPI]
  class SyncedConfigEntry<T> : OwnConfigEntryBase
  {
    public readonly BepInEx.Configuration.ConfigEntry<T> SourceConfig;

    public SyncedConfigEntry(BepInEx.Configuration.ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

    public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;

    public T Value
    {
      get => SourceConfig.Value;
      set => SourceConfig.Value = value;
    }

    /// <summary>
    /// With no LocalBaseValue held, the value goes straight to the config entry; otherwise only
    /// LocalBaseValue changes and the visible value stays as it is.
    /// </summary>
    public void AssignLocalValue(T value)
    {
      if (LocalBaseValue == null) Value = value;
      else LocalBaseValue = value;
    }
  }

  [PublicAPI]
  sealed class CustomSyncedValue<T> : CustomSyncedValueBase
  {
    public T Value
    {
      get => (T)BoxedValue;
      set => BoxedValue = value;
    }

    public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!,
      int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

    /// <summary>
    /// An owner writes the shared value directly, while a non-owner only keeps the value as
    /// LocalBaseValue.
    /// </summary>
    public void AssignLocalValue(T value)
    {
      if (localIsOwner) Value = value;
      else LocalBaseValue = value;
    }
  }

  internal class ConfigurationManagerAttributes
  {
    [UsedImplicitly] public bool? ReadOnly = false;
  }
}

namespace LanleRel.ProtectSpawnerFarms.Common.Networking
{
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
  static class RegisterAndCheckVersion
  {
    static void Prefix(ZNetPeer peer, ZNet __instance)
    {
      if (!__instance.IsServer())
      {
        // Clients start unverified until the server's version arrives.
        RpcHandlers.BeginServerVersionCheck();
      }

      Plugin.ModLogger.LogDebug("Registering version RPC handler");
      // The handler is registered before sending, so the other side's matching message has
      // somewhere to land.
      peer.m_rpc.Register<ZPackage>("ProtectSpawnerFarms_VersionCheck",
        RpcHandlers.RPC_VersionCheck);

      Plugin.ModLogger.LogInfo($"Invoking version check");
      ZPackage package = new ZPackage();
      package.Write(Plugin.ModVersion);
      peer.m_rpc.Invoke("ProtectSpawnerFarms_VersionCheck", package);
    }
  }

  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
  static class RemoveDisconnectedPeerFromVerified
  {
    static void Prefix(ZNetPeer peer, ZNet __instance)
    {
      // On the server, only the leaving peer is removed. A client leaving the server forgets that
      // a version arrived, which makes ServerHasMod false.
      if (__instance.IsServer())
      {
        Plugin.ModLogger.LogInfo("Peer (" + peer.m_rpc.GetPeerHostName() + ") disconnected, removing from validated list");
        RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
      }
      else
      {
        RpcHandlers.ResetServerVersionCheck();
      }
    }
  }

  internal static class RpcHandlers
  {
    internal static readonly HashSet<ZRpc> ValidatedPeers = new HashSet<ZRpc>();
    private static bool _serverVersionReceived;
    /// <summary>
    /// True on the server itself, or on a client once the server's version message has arrived,
    /// whether or not the versions matched.
    /// </summary>
    internal static bool ServerHasMod => ZNet.instance && (ZNet.instance.IsServer() || _serverVersionReceived);

    internal static void BeginServerVersionCheck()
    {
      _serverVersionReceived = false;
      // Clears earlier mismatch text so the error screen cannot show a stale message.
      Plugin.ConnectionError = "";
    }

    internal static void ResetServerVersionCheck() => _serverVersionReceived = false;

    internal static void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
    {
      string remoteVersion = pkg.ReadString();
      ZNet? znet = ZNet.instance;
      if (!znet) return;

      // During an incoming client connection the server is the receiver.
      bool isServer = znet.IsServer();
      // The flag is set before the versions are compared, so a mismatching server still counts as
      // having answered.
      if (!isServer) _serverVersionReceived = true;

      Plugin.ModLogger.LogInfo("Version check, local: " + Plugin.ModVersion + ", remote: " + remoteVersion);
      if (remoteVersion != Plugin.ModVersion)
      {
        Plugin.ConnectionError = "ProtectSpawnerFarms Installed: " + Plugin.ModVersion + "\n Needed: " + remoteVersion;
        // A client only records the mismatch for the error screen; it does not end the connection
        // itself.
        if (!isServer)
        {
          return;
        }

        Plugin.ModLogger.LogWarning("Peer (" + rpc.GetPeerHostName() + ") has incompatible version, disconnecting...");
        rpc.Invoke("Error", 3);
      }
      else
      {
        if (!isServer)
        {
          Plugin.ModLogger.LogInfo($"Server uses ProtectSpawnerFarms {Plugin.ModVersion}; protected spawners are shared.");
        }
        else
        {
          Plugin.ModLogger.LogInfo("Adding peer (" + rpc.GetPeerHostName() + ") to validated list");
          ValidatedPeers.Add(rpc);
        }
      }
    }
  }

  [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
  sealed class ShowConnectionError
  {
    static void Postfix(FejdStartup __instance)
    {
      // Text is appended only while the failure panel is open and a mismatch was recorded; the
      // font size range is set so the longer text fits.
      if (__instance.m_connectionFailedPanel.activeSelf && Plugin.ConnectionError.Length > 0)
      {
        __instance.m_connectionFailedError.fontSizeMax = 25f;
        __instance.m_connectionFailedError.fontSizeMin = 15f;
        __instance.m_connectionFailedError.text += "\n" + Plugin.ConnectionError;
      }
    }
  }

  internal static class ZRpcExtensions
  {
    internal static string GetPeerHostName(this ZRpc rpc) => rpc.GetSocket().GetHostName();
  }
}
