// Replacement for the rest of the ServerSync library (ConfigSync, CustomSyncedValueBase), compiled into
// the plugin beside src/ServerSync/. The server, or a world's host, is the source of truth: it sends a
// player who joins the values of its synchronized entries, and later changes of them. A client keeps
// its own value in LocalBaseValue while it shows the server's, puts the server's value back when a
// synchronized entry is changed locally while locked, sends the change to the server when it is not
// locked, and gets its own values back when it leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync
{
    internal class ConfigSync
    {
        internal static readonly List<ConfigSync> configSyncs = new();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");

        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        private bool lockedConfig;
        private bool processingServerChange;
        private readonly List<OwnConfigEntryBase> allConfigs = new();
        /// <summary>The value the server gave each entry, put back when a locked entry is changed locally.</summary>
        private readonly Dictionary<OwnConfigEntryBase, string> serverValues = new();

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public bool IsLocked
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => lockedConfig;
            set => lockedConfig = value;
        }

        public bool IsSourceOfTruth { get; private set; } = true;

        internal event Action<bool>? SourceOfTruthChanged;

        private string RpcName => Name + " ConfigSync";

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var syncedEntry = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(syncedEntry);
            configEntry.SettingChanged += (_, _) => OnLocalChange(syncedEntry);
            return syncedEntry;
        }

        private void OnLocalChange(OwnConfigEntryBase entry)
        {
            if (processingServerChange || !entry.SynchronizedConfig || !ZNet.instance || ZRoutedRpc.instance == null) return;

            if (IsSourceOfTruth)
            {
                if (ZNet.instance.IsServer())
                {
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.m_uid != 0L)) Send(peer.m_uid, new[] { entry });
                }
                return;
            }

            if (!IsLocked)
            {
                Send(ZRoutedRpc.instance.GetServerPeerID(), new[] { entry });
                return;
            }

            // Locked: the player's value is kept for later, the server's value stays in force.
            entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
            if (serverValues.TryGetValue(entry, out string? serverValue)) Apply(entry, serverValue);
        }

        private void Send(long target, IEnumerable<OwnConfigEntryBase> entries)
        {
            var package = new ZPackage();
            List<OwnConfigEntryBase> list = entries.ToList();
            package.Write(list.Count);
            foreach (OwnConfigEntryBase entry in list)
            {
                package.Write(entry.BaseConfig.Definition.Section);
                package.Write(entry.BaseConfig.Definition.Key);
                package.Write(entry.BaseConfig.GetSerializedValue());
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName, package);
        }

        private IEnumerable<(OwnConfigEntryBase entry, string value)> Read(ZPackage package)
        {
            var changes = new List<(OwnConfigEntryBase, string)>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                OwnConfigEntryBase? entry = allConfigs.FirstOrDefault(e => e.BaseConfig.Definition.Equals(definition));
                if (entry is { SynchronizedConfig: true }) changes.Add((entry, value));
            }
            return changes;
        }

        private void Apply(OwnConfigEntryBase entry, string value)
        {
            ConfigFile file = entry.BaseConfig.ConfigFile;
            bool save = file.SaveOnConfigSet;
            processingServerChange = true;
            file.SaveOnConfigSet = false;
            try
            {
                entry.BaseConfig.SetSerializedValue(value);
            }
            finally
            {
                file.SaveOnConfigSet = save;
                processingServerChange = false;
            }
        }

        /// <summary>On a client: the server's values.</summary>
        internal void RPC_FromServerConfigSync(long sender, ZPackage package)
        {
            if (ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            SetSourceOfTruth(false);
            int received = 0;
            foreach ((OwnConfigEntryBase entry, string value) in Read(package))
            {
                entry.LocalBaseValue ??= entry.BaseConfig.BoxedValue;
                serverValues[entry] = value;
                Apply(entry, value);
                received++;
            }
            Log.LogInfo($"Received {received} configs from the server for {DisplayName ?? Name}");
        }

        /// <summary>On the server: a change sent by a client that may change settings, applied and passed on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_FromOtherClientConfigSync(long sender, ZPackage package)
        {
            if (!ZNet.instance.IsServer()) return;
            List<(OwnConfigEntryBase entry, string value)> changes = Read(package).ToList();
            foreach ((OwnConfigEntryBase entry, string value) in changes) Apply(entry, value);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => p.m_uid != 0L && p.m_uid != sender))
            {
                Send(peer.m_uid, changes.Select(c => c.entry));
            }
        }

        private void SetSourceOfTruth(bool value)
        {
            if (IsSourceOfTruth == value) return;
            IsSourceOfTruth = value;
            SourceOfTruthChanged?.Invoke(value);
        }

        /// <summary>Leaving a server: every entry gets the player's own value back.</summary>
        private void ResetToLocal()
        {
            List<OwnConfigEntryBase> restored = allConfigs.Where(e => e.LocalBaseValue != null).ToList();
            foreach (OwnConfigEntryBase entry in restored)
            {
                Apply(entry, TomlTypeConverter.ConvertToString(entry.LocalBaseValue, entry.BaseConfig.SettingType));
                entry.LocalBaseValue = null;
            }
            if (restored.Count > 0) Log.LogInfo($"Restored {restored.Count} local configs for {DisplayName ?? Name}");
            serverValues.Clear();
            SetSourceOfTruth(true);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class RegisterRpc
        {
            private static void Postfix(ZNet __instance)
            {
                foreach (ConfigSync configSync in configSyncs)
                {
                    ZRoutedRpc.instance.Register<ZPackage>(configSync.RpcName,
                        __instance.IsServer() ? configSync.RPC_FromOtherClientConfigSync : configSync.RPC_FromServerConfigSync);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        private static class SendConfigsToNewPeer
        {
            private static void Postfix(ZNet __instance, ZRpc rpc)
            {
                if (!__instance.IsServer() || __instance.GetPeer(rpc) is not { m_uid: not 0L } peer) return;
                foreach (ConfigSync configSync in configSyncs) configSync.Send(peer.m_uid, configSync.allConfigs.Where(e => e.SynchronizedConfig));
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class ResetOnLeave
        {
            private static void Postfix()
            {
                foreach (ConfigSync configSync in configSyncs) configSync.ResetToLocal();
            }
        }
    }

    internal abstract class CustomSyncedValueBase
    {
        public object? LocalBaseValue;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
        {
            localIsOwner = configSync.IsSourceOfTruth;
            configSync.SourceOfTruthChanged += truth => localIsOwner = truth;
        }

        /// <summary>Whether this side is the source of truth, so its own value counts.</summary>
        protected bool localIsOwner;

        public object BoxedValue { get; set; } = null!;
    }
}
