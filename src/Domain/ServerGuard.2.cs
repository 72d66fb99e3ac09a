using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// On a server with protection switched on, keeps every protected spawner's health at its
/// default or the boosted health, whichever is higher, by restoring it after damage.
/// </summary>
internal static class ServerGuard
{
    private const string Feature = "Server protection";
    /// <summary>Shortest gap between checks started by incoming data.</summary>
    private const float MinCheckInterval = 0.1f;
    private const float CheckInterval = 1f;
    /// <summary>
    /// Seconds between lookups when a protected spawner has no zdo on the server.
    /// </summary>
    private const float MissingRetry = 10f;
    /// <summary>
    /// Added to the zdo's data revision each time the health is restored, so the restored
    /// value wins over the copies the clients hold.
    /// </summary>
    private const uint RevisionLead = 100;
    /// <summary>
    /// Protected key to the zdo found at that key's position, filled by the rebuild.
    /// </summary>
    private static readonly Dictionary<string, ZDOID> Index = [];
    /// <summary>Every protected key the index was last built for.</summary>
    private static readonly HashSet<string> IndexedKeys = [];
    /// <summary>Cached default health by prefab hash.</summary>
    private static readonly Dictionary<int, float> DefaultHealthByPrefab = [];
    /// <summary>Protected spawner keys by the prefab hash in their key, rebuilt with the
    /// index.</summary>
    private static readonly Dictionary<int, List<string>> Wanted = [];
    /// <summary>When keys without a zdo are looked up again.</summary>
    private static float _nextRetry;
    /// <summary>Time of the last check, <c>-1</c> before the first one.</summary>
    private static float _lastCheck = -1f;

    private static bool Active => ZNet.instance && ZNet.instance.IsServer() &&
        PluginConfig.ServerProtection.IsOn() && ZDOMan.instance is not null && ZNetScene.instance;

    internal static void Update()
    {
        // Full checks run at most once a second from the frame update.
        if (Time.time - _lastCheck >= CheckInterval) Run();
    }

    /// <summary>
    /// Called when data comes in, so damage is repaired soon after it lands.
    /// </summary>
    internal static void OnDataReceived()
    {
        if (Time.time - _lastCheck >= MinCheckInterval) Run();
    }

    internal static void ClearSession()
    {
        Index.Clear();
        IndexedKeys.Clear();
        DefaultHealthByPrefab.Clear();
        _lastCheck = -1;
        _nextRetry = 0;
    }

    private static void Run()
    {
        if (PatchGuard.IsDisabled(Feature) || !Active) return;
        _lastCheck = Time.time;
        try
        {
            Check();
        }
        catch (Exception exception)
        {
            PatchGuard.Fail(Feature, exception);
        }
    }

    private static void Check()
    {
        bool dirty = false;
        foreach (SpawnerRecord record in ProtectionStore.Current.Protected)
        {
            // A rebuild is needed for a key that has no zdo and was never looked for, or was
            // looked for but the retry time has passed.
            if (!Index.ContainsKey(record.Key) && (!IndexedKeys.Contains(record.Key) || Time.time >= _nextRetry))
            {
                dirty = true;
            }
        }
        if (dirty) RebuildIndex();
        foreach (SpawnerRecord record in ProtectionStore.Current.Protected)
        {
            if (!Index.TryGetValue(record.Key, out ZDOID id)) continue;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo is null)
            {
                // The zdo is gone, so the key is dropped and the next check searches for it again.
                Index.Remove(record.Key);
                continue;
            }
            float health = DefaultHealth(zdo.GetPrefab());
            // The boosted health only raises the target; a spawner whose default is higher keeps
            // its default.
            float wanted = Mathf.Max(PluginConfig.BoostedHealth.Value, health);
            // Zero or less means no default was found and no boost is set, so there is nothing to
            // restore.
            if (wanted <= 0) continue;
            // Health only goes up here; anything at or above the target is left as it is.
            if (zdo.GetFloat(ZDOVars.s_health, health) >= wanted) continue;
            zdo.Set(ZDOVars.s_health, wanted);
            zdo.DataRevision += RevisionLead;
        }
    }

    private static void RebuildIndex()
    {
        // Set first, so keys still missing after this pass wait ten seconds before the next full
        // scan.
        _nextRetry = Time.time + MissingRetry;
        Index.Clear();
        IndexedKeys.Clear();
        Wanted.Clear();
        foreach (SpawnerRecord record in ProtectionStore.Current.Protected)
        {
            IndexedKeys.Add(record.Key);
            // Keys that do not parse still count as indexed, so they do not cause a rebuild on
            // every check.
            if (!SpawnerKey.TryParse(record.Key, out string prefab, out _, out _, out _)) continue;
            int hash = prefab.GetStableHashCode();
            if (!Wanted.TryGetValue(hash, out List<string> keys)) Wanted[hash] = keys = [];
            keys.Add(record.Key);
        }
        if (Wanted.Count == 0) return;
        // One pass over the loaded zdos, matched against the prefab hashes of the
        // protected spawners.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (!Wanted.TryGetValue(zdo.GetPrefab(), out List<string> keys)) continue;
            Vector3 position = zdo.GetPosition();
            foreach (string key in keys)
            {
                SpawnerKey.TryParse(key, out string keyPrefab, out _, out _, out _);
                // The key is rebuilt from the zdo's position and compared as text, so a match
                // needs the same rounding as the stored key.
                if (SpawnerKey.For(keyPrefab, position.x, position.y, position.z) == key) Index[key] = zdo.m_uid;
            }
        }
    }

    private static float DefaultHealth(int prefabHash)
    {
        if (DefaultHealthByPrefab.TryGetValue(prefabHash, out float cached)) return cached;
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
        Destructible destructible = prefab ? prefab.GetComponent<Destructible>() : null;
        float value = destructible ? SpawnerRegistry.DefaultHealth(destructible) : 0;
        // A prefab without a destructible caches 0, so the lookup is not repeated.
        DefaultHealthByPrefab[prefabHash] = value;
        return value;
    }
}
