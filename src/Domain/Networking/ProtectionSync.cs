/*
 * Keeps spawner protection flags consistent between players across three sharing modes. In Server
 * mode a client forwards set and touch requests to the server as routed RPCs, and it asks for the
 * full list until one arrives. The server checks each request against ValidatedPeers and the
 * permissions, writes the spawner's ZDO, and answers with either a refusal or an update. In Host
 * and Players modes changes are written locally after the same permission check, and Update
 * refreshes records every two seconds. Only in Host mode does Share push changed records to
 * validated peers, in the kind, count and strings layout that RPC_ProtectedList reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Common.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain.Networking
{
    internal static class ProtectionSync
    {
        private const string Feature = "Protection sync";
        /// <summary>
        /// Seconds of Time.time between list requests while no list has been received; a request
        /// sent at 35 allows the next one at 45.
        /// </summary>
        private const float ListRequestRetry = 10f;
        private const float RefreshInterval = 2f;

        /// <summary>
        /// Time.time values before which Update skips the matching step; ClearSession sets both to
        /// zero, so the first Update after it acts at once.
        /// </summary>
        private static float _nextListRequest;
        private static float _nextRefresh;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(Constants.Rpcs.RequestList, RPC_RequestList);
            rpc.Register<ZPackage>(Constants.Rpcs.SetProtected, RPC_SetProtected);
            rpc.Register<ZPackage>(Constants.Rpcs.Touch, RPC_Touch);
            rpc.Register<ZPackage>(Constants.Rpcs.ProtectedList, RPC_ProtectedList);
            rpc.Register<ZPackage>(Constants.Rpcs.Refused, RPC_Refused);
        }

        internal static void ClearSession()
        {
            _nextListRequest = 0f;
            _nextRefresh = 0f;
        }

        internal static void Update()
        {
            // After any exception below, PatchGuard disables the feature and every later call
            // returns here.
            if (PatchGuard.IsDisabled(Feature) || ZRoutedRpc.instance == null) return;
            try
            {
                var now = Time.time;
                switch (ProtectedSpawners.Mode)
                {
                    case ShareMode.Server:
                        // Re-ask until we have a list.
                        if (!ProtectedSpawners.ListReceived && Player.m_localPlayer && now >= _nextListRequest)
                        {
                            _nextListRequest = now + ListRequestRetry;
                            ZRoutedRpc.instance.InvokeRoutedRPC(Constants.Rpcs.RequestList, new ZPackage());
                        }
                        break;
                    case ShareMode.Host:
                    case ShareMode.Players:
                        if (now >= _nextRefresh)
                        {
                            _nextRefresh = now + RefreshInterval;
                            // In Players mode Share drops these changes, so only the host pushes
                            // refreshed records.
                            Share(ProtectedSpawners.Refresh());
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                PatchGuard.Fail(Feature, e);
            }
        }

        /// <summary>Sets a spawner's protection flag, whichever way the world shares protections.</summary>
        internal static bool RequestSet(SpawnerRegistry.Spawner spawner, bool protect)
        {
            var zdo = spawner.View.GetZDO();

            // In Server mode the server decides. The local admin check only spares a round trip
            // under AdminsOnly, and true means the request was sent, not applied.
            if (ProtectedSpawners.Mode == ShareMode.Server)
            {
                var who = PluginConfig.WhoCanChange.Value;
                if (who == ProtectionPermission.AdminsOnly && !ZNet.instance.LocalPlayerIsAdminOrHost())
                {
                    ShowRefusal(ProtectionPermissions.Verdict.AdminsOnly, string.Empty);
                    return false;
                }

                var package = new ZPackage();
                package.Write(zdo.m_uid);
                package.Write(protect);
                ZRoutedRpc.instance.InvokeRoutedRPC(Constants.Rpcs.SetProtected, package);
                return true;
            }

            // Otherwise the change is applied right away, unless the caller may not make it.
            var requesterId = ProtectedSpawners.LocalPlayerId;
            var isAdmin = ZNet.instance && ZNet.instance.LocalPlayerIsAdminOrHost();
            // Uses the same permission rules as the server path, with the local player's id and
            // the local admin-or-host status.
            var verdict = Check(zdo, protect, requesterId, isAdmin, out var protector);
            if (verdict != ProtectionPermissions.Verdict.Allowed)
            {
                ShowRefusal(verdict, protector);
                return false;
            }

            // The spawner's ZDO is claimed before the write so this client owns its data;
            // ClaimedAt records when that happened.
            if (!spawner.View.IsOwner())
            {
                spawner.View.ClaimOwnership();
                spawner.ClaimedAt = Time.time;
            }
            SpawnerData.SetProtected(zdo, protect, ProtectedSpawners.LocalPlayerName, requesterId, ProtectedSpawners.Now);
            // Note yields the changed record or null; Share passes it on only in Host mode.
            Share(ProtectedSpawners.Note(zdo, spawner.Key));
            return true;
        }

        internal static void Touch(SpawnerRegistry.Spawner spawner, TouchKind kind)
        {
            var zdo = spawner.View.GetZDO();

            // The kind travels as an int, and RPC_Touch casts it back.
            if (ProtectedSpawners.Mode == ShareMode.Server)
            {
                var package = new ZPackage();
                package.Write(zdo.m_uid);
                package.Write((int) kind);
                ZRoutedRpc.instance.InvokeRoutedRPC(Constants.Rpcs.Touch, package);
                return;
            }

            // Locally, the record is shared only when the ZDO may be written here and Touch
            // reports a change.
            if (SpawnerData.CanWrite(zdo) && SpawnerData.Touch(zdo, kind, ProtectedSpawners.LocalPlayerName, ProtectedSpawners.Now))
                Share(ProtectedSpawners.Note(zdo, spawner.Key));
        }

        /// <summary>
        /// Looks up the current protector's name and id, both empty when the spawner is
        /// unprotected, and passes the id with the requester to ProtectionPermissions.Check under
        /// the WhoCanChange setting.
        /// </summary>
        private static ProtectionPermissions.Verdict Check(ZDO zdo, bool protect, string requesterId, bool isAdmin, out string protector)
        {
            var isProtected = SpawnerData.IsProtected(zdo);
            protector = isProtected ? SpawnerData.ProtectedBy(zdo) : string.Empty;
            var existingProtectorId = isProtected ? SpawnerData.ProtectedById(zdo) : string.Empty;
            return ProtectionPermissions.Check(PluginConfig.WhoCanChange.Value, protect, existingProtectorId, requesterId, isAdmin);
        }

        private static void ShowRefusal(ProtectionPermissions.Verdict verdict, string protector)
        {
            // A ProtectorOnly verdict names the protector, or "someone" when the name is empty;
            // every other verdict shows the admins-only message.
            PlayerMessages.Warning(verdict == ProtectionPermissions.Verdict.ProtectorOnly
                ? string.Format(Constants.Messages.RefusedProtectorOnly, string.IsNullOrEmpty(protector) ? "someone" : protector)
                : Constants.Messages.RefusedAdminsOnly);
        }

        private enum ServerMessage
        {
            FullList,
            Update
        }

        private static void Share(SpawnerRecord change)
        {
            if (change != null) Share(new List<SpawnerRecord> { change });
        }

        /// <summary>Pushes a protection change to the validated peers.</summary>
        private static void Share(List<SpawnerRecord> changes)
        {
            // Only a host with routed RPC running sends anything. Every validated peer with a
            // nonzero uid gets the same Update package.
            if (changes.Count == 0 || ProtectedSpawners.Mode != ShareMode.Host || ZRoutedRpc.instance == null) return;

            var package = ServerPackage(ServerMessage.Update, changes);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_uid != 0 && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc))
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, Constants.Rpcs.ProtectedList, package);
            }
        }

        private static void RPC_RequestList(long sender, ZPackage package)
        {
            // Only validated peers get the full list, and it is sent back to the requester alone.
            if (!IsServer() || !IsValidatedPeer(sender, out _)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Constants.Rpcs.ProtectedList,
                ServerPackage(ServerMessage.FullList, ProtectedSpawners.All.ToList()));
        }

        private static void RPC_SetProtected(long sender, ZPackage package)
        {
            if (!IsServer() || !IsValidatedPeer(sender, out var peer)) return;

            var zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            var protect = package.ReadBool();

            // A null KeyOf marks a ZDO that is not a known spawner. Requests matching the current
            // flag are dropped without a reply.
            if (!(zdo != null && SpawnerRegistry.KeyOf(zdo) is { } key && SpawnerData.IsProtected(zdo) != protect))
            {
                // Unknown spawner, or nothing to change.
                return;
            }

            // Trust the sender's account name, not the character they happen to own.
            var peerName = peer.m_rpc.GetPeerHostName();

            // Permission is judged with the server-side requester id and the peer's admin-list
            // status, not with anything the client sent.
            var verdict = Check(zdo, protect, RequesterId(peer, zdo), IsAdmin(peer), out var protector);
            if (verdict != ProtectionPermissions.Verdict.Allowed)
            {
                Plugin.ModLogger.LogInfo($"Refused a protection change from {peer.m_playerName} ({verdict}).");
                var refusal = new ZPackage();
                refusal.Write((int) verdict);
                // The client reads the verdict int and then the protector string in RPC_Refused.
                refusal.Write(protector);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, Constants.Rpcs.Refused, refusal);
                return;
            }

            // The peer's player name is stored as the display name, and its host name as the
            // protector id.
            SpawnerData.SetProtected(zdo, protect, peer.m_playerName, peerName, ProtectedSpawners.Now);
            // Protecting raises the spawner's health, and removing protection restores it.
            if (protect) SpawnerProtection.RaiseHealth(zdo);
            else SpawnerProtection.RestoreHealth(zdo);
            Plugin.ModLogger.LogInfo($"{peer.m_playerName} {(protect ? "protected" : "unprotected")} {key}.");
            Share(ProtectedSpawners.Note(zdo, key));
        }

        private static void RPC_Touch(long sender, ZPackage package)
        {
            if (!IsServer() || !IsValidatedPeer(sender, out var peer)) return;

            var zdo = ZDOMan.instance.GetZDO(package.ReadZDOID());
            var kind = (TouchKind) package.ReadInt();
            // Touches on unknown ZDOs or non-spawners are ignored, and a record is shared only
            // when Touch reports a change.
            if (!(zdo != null && SpawnerRegistry.KeyOf(zdo) is { } key)) return;

            if (SpawnerData.Touch(zdo, kind, peer.m_playerName, ProtectedSpawners.Now))
                Share(ProtectedSpawners.Note(zdo, key));
        }

        /// <summary>The requester's id: the protector's id when it is the player id of the peer's
        /// character, otherwise the peer's account name.</summary>
        private static string RequesterId(ZNetPeer peer, ZDO spawner)
        {
            var protectorId = SpawnerData.ProtectedById(spawner);
            var character = ZDOMan.instance.GetZDO(peer.m_characterID);
            var playerId = character != null ? character.GetLong(ZDOVars.s_playerID) : 0;
            // Example: for a spawner protected by id 123 and a peer whose character has player id
            // 123, the result is "123". A missing character (id 0) or any other id gives the
            // peer's host name.
            return playerId != 0 && protectorId == playerId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                ? protectorId
                : peer.m_rpc.GetPeerHostName();
        }

        private static void RPC_ProtectedList(long sender, ZPackage package)
        {
            // Lists are accepted only on a client and only from the server's peer id; a FullList
            // is passed to Receive flagged as full, and an Update is not.
            if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID()) return;

            var kind = (ServerMessage) package.ReadInt();
            ProtectedSpawners.Receive(ReadRecords(package), kind == ServerMessage.FullList);
        }

        private static void RPC_Refused(long sender, ZPackage package)
        {
            if (!ZNet.instance || ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            ShowRefusal((ProtectionPermissions.Verdict) package.ReadInt(), package.ReadString());
        }

        private static ZPackage ServerPackage(ServerMessage kind, List<SpawnerRecord> records)
        {
            var package = new ZPackage();
            package.Write((int) kind);
            package.Write(records.Count);
            // Layout: message kind, record count, then one formatted string per record;
            // ReadRecords reads them in the same order.
            foreach (var record in records) package.Write(SpawnerRecords.Format(record));
            return package;
        }

        private static List<SpawnerRecord> ReadRecords(ZPackage package)
        {
            var count = package.ReadInt();
            var records = new List<SpawnerRecord>(count);
            for (var i = 0; i < count; i++)
            {
                // Unparseable strings are still read, so later records stay aligned, but they are
                // left out of the result.
                if (SpawnerRecords.Parse(package.ReadString()) is { } record) records.Add(record);
            }
            return records;
        }

        private static bool IsServer() => ZNet.instance && ZNet.instance.IsServer();

        private static bool IsValidatedPeer(long sender, out ZNetPeer peer)
        {
            peer = ZNet.instance.GetPeer(sender);
            // A peer counts only if it is connected and passed the version check in RpcHandlers.
            return peer != null && RpcHandlers.ValidatedPeers.Contains(peer.m_rpc);
        }

        /// <summary>
        /// Admin status comes from matching the peer's host name against ZNet's admin list.
        /// </summary>
        private static bool IsAdmin(ZNetPeer peer) => ZNet.instance.ListContainsId(ZNet.instance.m_adminList, peer.m_rpc.GetPeerHostName());
    }
}
