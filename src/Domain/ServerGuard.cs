/*
 * On the server, protected spawners are kept from being destroyed and their health is held up.
 * Update runs a check at most once per CheckInterval, and OnDataReceived can run one sooner, but
 * not within MinCheckInterval of the last. FilterDestroy handles broadcast DestroyZDO requests: it
 * splits the IDs into kept and destroyed, restores the kept spawners, and either drops the request
 * or rewrites it. Exceptions go to PatchGuard.Fail, and both paths stop once PatchGuard reports
 * the feature disabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Server-side protection: keeps protected spawners out of destroy requests
/// and raises their health back to the target whenever it drops below it.
/// </summary>
internal static class ServerGuard
{
    internal static readonly int DestroyMethod = StringExtensionMethods.GetStableHashCode("DestroyZDO");
    private const string Feature = "Server protection";
    private const float MinCheckInterval = 0.1f;
    private const float CheckInterval = 1f;
    /// <summary>
    /// Starting at minus one interval lets the first Update run at once.
    /// </summary>
    private static float _lastCheck = -CheckInterval;
    /// <summary>
    /// Scratch lists are shared between calls; they are cleared on entry and again in finally.
    /// </summary>
    private static readonly List<ZDOID> Kept = new();
    private static readonly List<ZDOID> Destroyed = new();

    private static bool Active =>
        ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance != null && ZNetScene.instance;

    internal static void Update()
    {
        // Checking once a second is enough.
        if (Time.time - _lastCheck >= CheckInterval)
            Run();
    }

    /// <summary>Runs immediately after the server accepts compendium state.</summary>
    internal static void OnDataReceived()
    {
        // Example: with the last check at 5.0 seconds, data arriving at 5.05 is skipped and data
        // arriving at 5.2 runs a check.
        if (Time.time - _lastCheck >= MinCheckInterval)
            Run();
    }

    internal static void ClearSession()
    {
        // After the reset, the next session's first Update checks at once.
        _lastCheck = -CheckInterval;
    }

    /// <summary>
    /// Removes protected spawners from a destroy request and lets the rest go
    /// through. A request holding only protected spawners is dropped.
    /// </summary>
    internal static bool FilterDestroy(ZRoutedRpc.RoutedRPCData data)
    {
        // Only broadcast destroy requests are filtered; anything else returns true and goes on
        // unchanged.
        if (data.m_methodHash != DestroyMethod
            || !data.m_targetZDO.IsNone()
            || PatchGuard.IsDisabled(Feature)
            || !Active)
            return true;

        try
        {
            // The position is rewound after reading too, so a request passed on unchanged is read
            // from its start.
            data.m_parameters.SetPos(0);
            var package = data.m_parameters.ReadPackage();
            data.m_parameters.SetPos(0);

            Kept.Clear();
            Destroyed.Clear();
            var count = package.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var id = package.ReadZDOID();
                if (SpawnerData.IsProtected(ZDOMan.instance.GetZDO(id)))
                    Kept.Add(id);
                else
                    Destroyed.Add(id);
            }

            // When nothing is protected, the original payload is left untouched.
            if (Kept.Count == 0)
                return true;

            // Restore raises health and advances the data revision of every refused spawner.
            foreach (var id in Kept)
                Restore(ZDOMan.instance.GetZDO(id));

            Plugin.ModLogger.LogInfo(
                $"Refused to destroy {Kept.Count} protected spawner(s), from player {data.m_senderPeerID}.");

            if (Destroyed.Count == 0)
                return false;

            // The rebuilt request keeps the original shape: a count, then the IDs, wrapped in an
            // outer package. Example: three IDs with one protected go out with a count of 2.
            var rebuilt = new ZPackage();
            rebuilt.Write(Destroyed.Count);
            foreach (var id in Destroyed)
                rebuilt.Write(id);

            var parameters = new ZPackage();
            parameters.Write(rebuilt);
            parameters.SetPos(0);
            data.m_parameters = parameters;
            return true;
        }
        catch (Exception exception)
        {
            // On failure the original request goes through, rewound, so a fault never blocks
            // destruction.
            PatchGuard.Fail(Feature, exception);
            data.m_parameters.SetPos(0);
            return true;
        }
        finally
        {
            Kept.Clear();
            Destroyed.Clear();
        }
    }

    private static void Run()
    {
        if (PatchGuard.IsDisabled(Feature) || !Active)
            return;

        // The time is stamped before the check, so a check that throws still waits a full
        // interval.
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

    /// <summary>
    /// Walks the tracked protected spawners and raises any whose health is
    /// below the target.
    /// </summary>
    private static void Check()
    {
        foreach (var id in ProtectedSpawners.TrackedIds)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !SpawnerData.IsProtected(zdo))
                continue;

            var target = TargetHealth(zdo);
            if (target <= 0f)
                continue;

            // A spawner with no stored health counts as having its prefab's default.
            var health = zdo.GetFloat(ZDOVars.s_health, SpawnerRegistry.DefaultHealth(zdo.GetPrefab()));
            if (health >= target)
                continue;

            zdo.Set(ZDOVars.s_health, target);
            SpawnerData.Written(zdo);
        }
    }

    private static void Restore(ZDO zdo)
    {
        var target = TargetHealth(zdo);
        var health = zdo.GetFloat(ZDOVars.s_health, SpawnerRegistry.DefaultHealth(zdo.GetPrefab()));
        if (target > 0f && health < target)
            zdo.Set(ZDOVars.s_health, target);
        zdo.DataRevision += SpawnerData.ServerRevisionLead;
    }

    private static float TargetHealth(ZDO zdo)
    {
        // The target never falls below the prefab default, so a low BoostedHealth setting can only
        // leave health as it is.
        return Mathf.Max(
            PluginConfig.BoostedHealth.Value,
            SpawnerRegistry.DefaultHealth(zdo.GetPrefab()));
    }
}
