/*
 * Keeps spawner protection in step across peers in one of three modes chosen by
 * ProtectionStore.Mode. In Server mode, a client sends every change and touch to the server. The
 * server checks permissions using the requester's host name and admin status, updates its own
 * store, then pushes the single changed record to every validated peer. In Host mode, the local
 * player checks and changes its own store and pushes records the same way. In Players mode, each
 * peer broadcasts a Hello with its whole list once per session, merges what others send, and
 * answers each Hello with one Reply. ClearSession resets the retry timer and the Hello flag so a
 * new session starts both over.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Common.Networking;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain.Networking
{
  /// <summary>
  /// Keeps the protected-spawner list in step. A modded server or host owns it;
  /// otherwise players exchange and merge their own lists.
  /// </summary>
  internal static class ProtectionSync
  {
    /// <summary>
    /// With now in the same units as the value passed to Update, a first request at 0 is followed
    /// by retries at 10, 20 and so on while no shared list has arrived.
    /// </summary>
    private const float ListRequestRetry = 10f; // Keep asking until the server answers.

    /// <summary>
    /// Written as an int at the start of every ProtectedList package; only FullList makes
    /// ReceiveShared treat the records as the complete list.
    /// </summary>
    private enum ServerMessage
    {
      FullList,
      Update
    }

    /// <summary>Hello announces a peer; Reply never starts a reply chain.</summary>
    private enum PlayerMessage
    {
      Hello,
      Reply,
      /// <summary>
      /// Update carries a single changed record, and, like Reply, it never triggers an answer.
      /// </summary>
      Update
    }

    /// <summary>
    /// Earliest time the next list request may be sent; zero means the first call to Update sends
    /// it at once.
    /// </summary>
    private static float _nextListRequest;
    /// <summary>
    /// Set once the Hello for this session has gone out, so Players mode announces itself only once
    /// per session.
    /// </summary>
    private static bool _helloSent;

    /// <summary>
    /// Every peer that takes part must register this same set of names, because each handler below
    /// is reached only by the name it is invoked with.
    /// </summary>
    internal static void Register(ZRoutedRpc rpc)
    {
      rpc.Register<ZPackage>("ProtectSpawnerFarms_RequestList", RPC_RequestList);
      rpc.Register<ZPackage>("ProtectSpawnerFarms_SetProtected", RPC_SetProtected);
      rpc.Register<ZPackage>("ProtectSpawnerFarms_Touch", RPC_Touch);
      rpc.Register<ZPackage>("ProtectSpawnerFarms_ProtectedList", RPC_ProtectedList);
      rpc.Register<ZPackage>("ProtectSpawnerFarms_Refused", RPC_Refused);
      rpc.Register<ZPackage>("ProtectSpawnerFarms_PlayerRecords", RPC_PlayerRecords);
    }

    /// <summary>
    /// Resetting both fields makes the next session ask for the list and send its Hello on the
    /// first Update.
    /// </summary>
    internal static void ClearSession()
    {
      _nextListRequest = 0f;
      _helloSent = false;
    }

    /// <summary>
    /// Nothing is sent until routing exists and a local player is present, so requests and Hellos
    /// wait for a character in the world.
    /// </summary>
    internal static void Update(float now)
    {
      if (ZRoutedRpc.instance == null || !Player.m_localPlayer) return;

      switch (ProtectionStore.Mode)
      {
        // Server mode only: the request is repeated at each retry interval until the store reports
        // that a shared list was received.
        case ShareMode.Server when !ProtectionStore.SharedListReceived && now >= _nextListRequest:
          _nextListRequest = now + ListRequestRetry;
          ZRoutedRpc.instance.InvokeRoutedRPC("ProtectSpawnerFarms_RequestList", new ZPackage());
          break;
        // Players mode: announce once with the full local list; the target 0L is used as the
        // broadcast address.
        case ShareMode.Players when !_helloSent:
          _helloSent = true;
          SendToPlayers(0L, PlayerMessage.Hello, ProtectionStore.LocalLines());
          break;
      }
    }

    /// <summary>
    /// Returns false only when a local permission check refuses. In Server mode, the request is
    /// sent and true is returned before the server decides, and any refusal arrives later through
    /// RPC_Refused.
    /// </summary>
    internal static bool RequestSet(string key, bool isProtected)
    {
      if (ProtectionStore.Mode == ShareMode.Server)
      {
        ZPackage pkg = new ZPackage();
        pkg.Write(key);
        pkg.Write(isProtected);
        ZRoutedRpc.instance.InvokeRoutedRPC("ProtectSpawnerFarms_SetProtected", pkg);
        return true;
      }

      string? name = ProtectionStore.LocalPlayerName;
      string? id = ProtectionStore.LocalPlayerId;
      // Without a ZNet instance the requester counts as a non-admin.
      bool isAdmin = ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();
      ProtectionPermissions.Verdict verdict = Check(key, isProtected, id, isAdmin, out string protector);
      if (verdict != ProtectionPermissions.Verdict.Allowed)
      {
        ShowRefusal(verdict, protector);
        return false;
      }

      // SetLocal yields the changed record or null, and Share sends nothing for null.
      Share(ProtectionStore.SetLocal(key, isProtected, name!, id!));
      return true;
    }

    /// <summary>
    /// Only a record that is currently protected supplies a protector name and id, so an unknown or
    /// unprotected key passes empty values to the rule. For example, a key protected by player A,
    /// with an unprotect request from player B, sends protectorId A and requesterId B to
    /// ProtectionPermissions.Check together with the WhoCanChange setting.
    /// </summary>
    private static ProtectionPermissions.Verdict Check(string key, bool protect, string? requesterId,
      bool isAdmin, out string protector)
    {
      protector = string.Empty;
      string protectorId = string.Empty;
      if (ProtectionStore.Current.TryGet(key, out var record) && record.IsProtected)
      {
        protector = record.ProtectedBy;
        protectorId = record.ProtectedById;
      }

      return ProtectionPermissions.Check(PluginConfig.WhoCanChange.Value, protect, protectorId, requesterId, isAdmin);
    }

    /// <summary>
    /// A ProtectorOnly refusal names the protector, or says "someone" when the name is empty; every
    /// other verdict gets the admin-only text.
    /// </summary>
    private static void ShowRefusal(ProtectionPermissions.Verdict verdict, string protector) =>
      Common.PlayerMessages.Warning(verdict == ProtectionPermissions.Verdict.ProtectorOnly
        ? $"Only {(string.IsNullOrEmpty(protector) ? "someone" : protector)} or an admin can remove this protection"
        : "Only server admins can change spawner protection");

    /// <summary>
    /// In Server mode, the kind is sent as an int for the server to apply under the sender's name;
    /// otherwise it is applied locally and then shared.
    /// </summary>
    internal static void Touch(string key, TouchKind kind)
    {
      if (ProtectionStore.Mode == ShareMode.Server)
      {
        ZPackage pkg = new ZPackage();
        pkg.Write(key);
        pkg.Write((int)kind);
        ZRoutedRpc.instance.InvokeRoutedRPC("ProtectSpawnerFarms_Touch", pkg);
        return;
      }

      Share(ProtectionStore.TouchLocal(key, kind, ProtectionStore.LocalPlayerName!));
    }

    /// <summary>
    /// Sends the changed record as one formatted line. Host mode pushes it to validated peers as a
    /// ServerMessage.Update, and Players mode broadcasts it as a PlayerMessage.Update. Any other
    /// mode sends nothing from here.
    /// </summary>
    private static void Share(SpawnerRecord? changed)
    {
      if (changed == null || ZRoutedRpc.instance == null) return;

      List<string> lines = new List<string> { SpawnerRecords.Format(changed) };
      if (ProtectionStore.Mode == ShareMode.Host)
      {
        SendToValidatedPeers(ServerMessage.Update, lines);
      }
      else if (ProtectionStore.Mode == ShareMode.Players)
      {
        SendToPlayers(0L, PlayerMessage.Update, lines);
      }
    }

    // ---- Server side ---------------------------------------------------------

    private static void RPC_RequestList(long sender, ZPackage package)
    {
      // Only the server answers, and only peers that passed the version check get a reply. The
      // reply goes to the sender alone, as a FullList of every local line.
      if (!IsServer() || !IsValidatedPeer(sender, out _)) return;

      ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectSpawnerFarms_ProtectedList",
        ServerPackage(ServerMessage.FullList, ProtectionStore.LocalLines()));
    }

    private static void RPC_SetProtected(long sender, ZPackage package)
    {
      if (!IsServer() || !IsValidatedPeer(sender, out var peer)) return;

      // The read order must match the writes in RequestSet: the key first, then the bool.
      string key = package.ReadString();
      bool isProtected = package.ReadBool();
      // The peer's host name serves as the requester id, which is the same value IsAdmin looks up
      // in the admin list.
      string steamId = peer.m_rpc.GetPeerHostName();
      ProtectionPermissions.Verdict verdict =
        Check(key, isProtected, steamId, IsAdmin(peer), out string protector);
      if (verdict != ProtectionPermissions.Verdict.Allowed)
      {
        Plugin.ModLogger.LogInfo($"Refused a protection change from {peer.m_playerName} ({verdict}).");
        ZPackage refusal = new ZPackage();
        // The verdict as an int, then the protector name, is the order in which RPC_Refused reads
        // them back.
        refusal.Write((int)verdict);
        refusal.Write(protector);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ProtectSpawnerFarms_Refused", refusal);
        return;
      }

      SpawnerRecord? changed = ProtectionStore.SetLocal(key, isProtected, peer.m_playerName, steamId);
      // Null means nothing changed, so there is nothing to log or broadcast.
      if (changed == null) return;

      Plugin.ModLogger.LogInfo($"{peer.m_playerName} {(isProtected ? "protected" : "unprotected")} {key}.");
      Share(changed);
    }

    private static void RPC_Touch(long sender, ZPackage package)
    {
      if (!IsServer() || !IsValidatedPeer(sender, out var peer)) return;

      string key = package.ReadString();
      TouchKind kind = (TouchKind)package.ReadInt();
      Share(ProtectionStore.TouchLocal(key, kind, peer.m_playerName));
    }

    // ---- Client side ---------------------------------------------------------

    private static void RPC_ProtectedList(long sender, ZPackage package)
    {
      // Accepted only on a client and only from the server's peer id, so packages routed from
      // other players are ignored.
      if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
        return;

      ServerMessage kind = (ServerMessage)package.ReadInt();
      ProtectionStore.ReceiveShared(ReadRecords(package), kind == ServerMessage.FullList);
    }

    private static void RPC_Refused(long sender, ZPackage package)
    {
      if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
        return;

      ShowRefusal((ProtectionPermissions.Verdict)package.ReadInt(), package.ReadString());
    }

    private static void SendToValidatedPeers(ServerMessage kind, List<string> lines)
    {
      ZPackage package = ServerPackage(kind, lines);
      // Every peer with a nonzero uid that is in the validated set receives the same package
      // object.
      foreach (ZNetPeer peer in ZNet.instance.GetPeers())
      {
        if (peer.m_uid != 0L && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
        {
          ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ProtectSpawnerFarms_ProtectedList", package);
        }
      }
    }

    private static ZPackage ServerPackage(ServerMessage kind, List<string> lines)
    {
      ZPackage package = new ZPackage();
      package.Write((int)kind);
      WriteLines(package, lines);
      return package;
    }

    // ---- All player peers ------------------------------------------------------

    private static void RPC_PlayerRecords(long sender, ZPackage package)
    {
      // Ignore our own broadcasts.
      if (ProtectionStore.Mode != ShareMode.Players || sender == ZRoutedRpc.instance.m_id)
        return;

      string version = package.ReadString();
      if (version != Plugin.ModVersion) return; // Only merge records from the same version.

      // The read order matches SendToPlayers: the version string, the kind int, then the counted
      // lines.
      PlayerMessage kind = (PlayerMessage)package.ReadInt();
      // MergeLocal returns the records that changed locally; their count is only logged and is not
      // forwarded to other peers.
      List<SpawnerRecord> changed = ProtectionStore.MergeLocal(ReadRecords(package));
      if (changed.Count > 0)
      {
        Plugin.ModLogger.LogInfo($"Merged {changed.Count} spawner protection changes from another player.");
      }

      // A Hello expects one catch-up. A Reply does not invite a reply, which would
      // otherwise ping back and forth for as long as the two lists keep disagreeing.
      if (kind == PlayerMessage.Hello) SendToPlayers(sender, PlayerMessage.Reply, ProtectionStore.LocalLines());
    }

    private static void SendToPlayers(long target, PlayerMessage kind, List<string> lines)
    {
      // An empty Reply would carry nothing, so it is dropped. Hello and Update still go out when
      // empty, so a peer with no records still asks others for theirs.
      if (kind == PlayerMessage.Reply && lines.Count == 0) return;

      ZPackage package = new ZPackage();
      package.Write(Plugin.ModVersion);
      package.Write((int)kind);
      WriteLines(package, lines);
      ZRoutedRpc.instance.InvokeRoutedRPC(target, "ProtectSpawnerFarms_PlayerRecords", package);
    }

    // ---- Packages --------------------------------------------------------------

    private static void WriteLines(ZPackage package, List<string> lines)
    {
      package.Write(lines.Count);
      // The layout is a count followed by that many strings, which ReadRecords reads back in the
      // same order.
      foreach (string line in lines) package.Write(line);
    }

    private static List<SpawnerRecord> ReadRecords(ZPackage package)
    {
      int count = package.ReadInt();
      // Every record takes at least one byte, so the remaining data bounds the count.
      int remaining = package.Size() - package.GetPos();
      // For example, a count of 1000 with 200 bytes left throws before anything is allocated, and
      // so does any negative count.
      if (count < 0 || count > remaining)
        throw new InvalidOperationException($"Invalid spawner record count {count}.");
      List<SpawnerRecord> records = new List<SpawnerRecord>(count);
      for (int i = 0; i < count; i++)
      {
        // Lines that Parse turns into null are skipped, so the result can be shorter than the
        // count.
        SpawnerRecord? record = SpawnerRecords.Parse(package.ReadString());
        if (record != null) records.Add(record);
      }
      return records;
    }

    private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();

    private static bool IsValidatedPeer(long sender, out ZNetPeer peer)
    {
      peer = ZNet.instance.GetPeer(sender)!;
      // A sender with no known peer fails this check.
      return peer != null && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc);
    }

    /// <summary>
    /// A peer counts as an admin when its host name appears in the server's admin list.
    /// </summary>
    private static bool IsAdmin(ZNetPeer peer) =>
      ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetPeerHostName());
  }
}
