using System;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
///     Keeps protected spawners near the local player owned by a protector and their
///     health raised.
///     ZNetView.ClaimOwnership is last-writer-wins, so when ownership is taken back soon
///     after a claim, the new owner is taken as another protector and yielded to.
/// </summary>
internal static class SpawnerProtection
{
    private const string Feature = "Spawner protection";
    private const float TickInterval = 0.5f;
    /// <summary>
    /// Seconds after a claim within which losing ownership counts as a contest by another
    /// protector.
    /// </summary>
    private const float ClaimContestWindow = 10f;
    private const float GuardNoteInterval = 300f; // 5 minutes between "guarded" notes.
    private const float BlockNoteInterval = 30f;

    private static float _nextTick;
    private static int _seenRevision = -1;

    internal static bool IsNearLocalPlayer(SpawnerRegistry.Spawner spawner)
    {
        var player = Player.m_localPlayer;
        return player &&
               Vector3.Distance(player.transform.position, spawner.Position) <= PluginConfig.ProtectionRange.Value;
    }

    /// <summary>
    ///     True when damage against a protected spawner in range was blocked.
    /// </summary>
    internal static bool TryBlockDamage(Destructible destructible)
    {
        if (!SpawnerRegistry.TryGet(destructible, out var spawner))
            return false;
        if (!ProtectionStore.IsProtected(spawner.Key) || !IsNearLocalPlayer(spawner))
            return false;
        // Notes are rate-limited per spawner, but the damage is blocked every time.
        var now = Time.time;
        if (now >= spawner.NextBlockNote)
        {
            spawner.NextBlockNote = now + BlockNoteInterval;
            ProtectionSync.Touch(spawner.Key, TouchKind.Blocked);
        }

        return true;
    }

    internal static void Update()
    {
        if (PatchGuard.IsDisabled(Feature))
            return;
        if (!ZNet.instance || ZNet.instance.IsDedicated())
            return;
        try
        {
            SpawnerHighlight.Update();
            Compendium.Update();
            var now = Time.time;
            ProtectionSync.Update(now);
            // Ticks every half second, or at once when the store's revision has changed since the
            // last tick.
            if (now < _nextTick && ProtectionStore.Revision == _seenRevision)
                return;
            _nextTick = now + TickInterval;
            _seenRevision = ProtectionStore.Revision;
            Tick(now);
        }
        catch (Exception e)
        {
            PatchGuard.Fail(Feature, e);
        }
    }

    internal static void Toggle(SpawnerRegistry.Spawner spawner)
    {
        var on = !ProtectionStore.IsProtected(spawner.Key);
        if (!ProtectionSync.RequestSet(spawner.Key, on))
            return;
        if (on)
            spawner.NextGuardNote = 0;
        if (!on)
        {
            RestoreHealth(spawner);
        }
        else if (spawner.View.IsOwner() || TryClaim(spawner, Time.time))
        {
            RaiseHealth(spawner);
        }

        // Only an actual toggle reaches here. The player must see this go through,
        // unlike the housekeeping in Update().
        PlayerMessages.Center(
            (on ? $"{spawner.Name} is now protected" : $"{spawner.Name} is no longer protected") +
            (ProtectionStore.Mode switch
            {
                ShareMode.Server => " for everyone with the mod",
                ShareMode.Players => ", shared with other players who have the mod",
                _ => string.Empty,
            }));
    }

    private static void Tick(float now)
    {
        SpawnerRegistry.Prune();
        var player = Player.m_localPlayer;
        var anyNear = false;
        var serverProtects = ProtectionStore.ServerProtects;
        foreach (var spawner in SpawnerRegistry.All)
        {
            var protect = ProtectionStore.IsProtected(spawner.Key);
            ProtectedMarker.Update(spawner, protect);
            if (!protect)
                continue;
            if (spawner.View.IsOwner())
                RaiseHealth(spawner);
            if (!player || !IsNearLocalPlayer(spawner))
                continue;
            anyNear = true;
            // When the server protects, ownership is not contested by clients.
            if (!serverProtects && !spawner.View.IsOwner())
                KeepOwnership(spawner, now);
            if (now >= spawner.NextGuardNote)
            {
                spawner.NextGuardNote = now + GuardNoteInterval;
                ProtectionSync.Touch(spawner.Key, TouchKind.Guarded);
            }
        }

        ProtectingStatus.Set(player, anyNear && PluginConfig.ShowProtectingStatus.IsOn(), serverProtects);
    }

    private static void KeepOwnership(SpawnerRegistry.Spawner spawner, float now)
    {
        var owner = spawner.View.GetZDO().GetOwner();
        // Yield to known other protectors.
        if (spawner.OtherProtectors.Contains(owner))
            return;
        if (spawner.ClaimedAt > 0 && now - spawner.ClaimedAt < ClaimContestWindow)
        {
            // Took ownership back soon after a claim: another protector. Yield.
            spawner.OtherProtectors.Add(owner);
            // Reset so the next loss of ownership isn't taken as a contest again.
            spawner.ClaimedAt = 0;
            return;
        }

        if (TryClaim(spawner, now))
            RaiseHealth(spawner);
    }

    // True when this client ended up owning the object.
    private static bool TryClaim(SpawnerRegistry.Spawner spawner, float now)
    {
        spawner.View.ClaimOwnership();
        spawner.ClaimedAt = now;
        // The claim may not take effect at once, so the result is read back rather than assumed.
        return spawner.View.IsOwner();
    }

    private static void RaiseHealth(SpawnerRegistry.Spawner spawner)
    {
        var boosted = PluginConfig.BoostedHealth.Value;
        // Zero or below turns the health boost off.
        if (boosted <= 0)
            return;
        var zdo = spawner.View.GetZDO();
        // Health is only raised, never lowered, so damage below the boost is refilled but higher
        // health stays.
        if (zdo.GetFloat(ZDOVars.s_health, SpawnerRegistry.DefaultHealth(spawner.Destructible)) < boosted)
            zdo.Set(ZDOVars.s_health, boosted);
    }

    private static void RestoreHealth(SpawnerRegistry.Spawner spawner)
    {
        // The object may be owned by another client. Take it so that health above max
        // is removed too.
        if (!spawner.View.IsOwner() && !TryClaim(spawner, Time.time))
            return;
        var zdo = spawner.View.GetZDO();
        var defaultHealth = SpawnerRegistry.DefaultHealth(spawner.Destructible);
        if (zdo.GetFloat(ZDOVars.s_health, defaultHealth) > defaultHealth)
            zdo.Set(ZDOVars.s_health, defaultHealth);
    }

    internal static void ClearSession()
    {
        _nextTick = 0;
        // -1 never matches a store revision, so the first Update after a new session ticks at
        // once.
        _seenRevision = -1;
    }
}
