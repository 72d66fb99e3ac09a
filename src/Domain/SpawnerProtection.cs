/*
 * Keeps protected spawners protected on each client that is not a dedicated server. Each frame
 * Update refreshes highlights and the compendium, then at most every half second, or at once when
 * the protected set's revision changes, walks every registered spawner. For each protected
 * spawner, the owner lifts its stored health, other clients may claim ownership, and a nearby
 * player sends a rate-limited guarded note. Toggle flips protection through a sync request, and
 * ClearSession resets the shared timing.
 */
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain.Networking;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
    internal static class SpawnerProtection
    {
        private const string Feature = "Spawner protection";
        private const float TickInterval = 0.5f;
        /// <summary>
        /// Seconds after this client's own claim during which finding another owner counts as that
        /// client contesting the claim.
        /// </summary>
        private const float ClaimContestWindow = 10f;
        private const float GuardNoteInterval = 5f * 60f;
        private const float BlockNoteInterval = 30f;

        private static float _nextTick;

        /// <summary>
        /// True only when a local player exists and is within the configured range of the spawner,
        /// inclusive.
        /// </summary>
        internal static bool IsNearLocalPlayer(SpawnerRegistry.Spawner spawner)
        {
            Player player = Player.m_localPlayer;
            return player && Vector3.Distance(player.transform.position, spawner.Position) <= PluginConfig.ProtectionRange.Value;
        }

        /// <summary>
        /// Returns true, meaning the hit is stopped, only for a live registered spawner whose ZDO
        /// is marked protected. A blocked note goes out at most once per 30 seconds per spawner, so
        /// a flurry of hits sends only one.
        /// </summary>
        internal static bool TryBlockDamage(Destructible destructible)
        {
            if (!SpawnerRegistry.TryGet(destructible, out SpawnerRegistry.Spawner spawner) || !SpawnerData.IsProtected(spawner.View.GetZDO()))
            {
                return false;
            }

            float now = Time.time;
            if (now >= spawner.NextBlockNote)
            {
                spawner.NextBlockNote = now + BlockNoteInterval;
                ProtectionSync.Touch(spawner, TouchKind.Blocked);
            }

            return true;
        }

        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            // A dedicated server has no local player to act for, so it skips the whole loop.
            if (!ZNet.instance || ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                SpawnerHighlight.Update();
                Compendium.Update();
                float now = Time.time;
                // Ticks at most every TickInterval, but a new revision of the protected set forces
                // an immediate tick. The first call always ticks because _nextTick starts at 0.
                if (now < _nextTick && ProtectedSpawners.Revision == _seenRevision)
                {
                    return;
                }

                _nextTick = now + TickInterval;
                _seenRevision = ProtectedSpawners.Revision;
                Tick(now);
            }
            catch (System.Exception e)
            {
                // An exception hands the feature to PatchGuard instead of escaping into the game's
                // update.
                PatchGuard.Fail(Feature, e);
            }
        }

        /// <summary>
        /// Requests the opposite of the current state. If the sync layer declines, nothing changes
        /// and no message is shown.
        /// </summary>
        internal static void Toggle(SpawnerRegistry.Spawner spawner)
        {
            ZDO zdo = spawner.View.GetZDO();
            bool makeProtected = !SpawnerData.IsProtected(zdo);
            if (!ProtectionSync.RequestSet(spawner, makeProtected))
            {
                return;
            }

            if (makeProtected)
            {
                // A new protection gets a fresh note, even right after an old one.
                spawner.NextGuardNote = 0f;
            }

            // Outside server mode the owning client applies the health change at once, without
            // waiting for the next tick.
            if (ProtectedSpawners.Mode != ShareMode.Server && spawner.View.IsOwner())
            {
                if (makeProtected)
                {
                    RaiseHealth(zdo);
                }
                else
                {
                    RestoreHealth(zdo);
                }
            }

            PlayerMessages.Center(string.Format(
                makeProtected ? Constants.Messages.Protected : Constants.Messages.Unprotected,
                spawner.Name));
        }

        private static int _seenRevision = -1;

        private static void Tick(float now)
        {
            SpawnerRegistry.Prune();

            Player player = Player.m_localPlayer;
            bool guarding = false;
            // When true, clients that do not own a protected spawner leave its ownership alone
            // instead of claiming it.
            bool needsToKeepOwnership = ProtectedSpawners.ServerProtects;
            bool dealsOutOwners = ProtectedSpawners.Mode != ShareMode.Server;

            foreach (SpawnerRegistry.Spawner spawner in SpawnerRegistry.All)
            {
                ZDO zdo = spawner.View.GetZDO();
                if (dealsOutOwners)
                {
                    // Outside server mode every registered spawner, protected or not, is reported
                    // with its key.
                    ProtectedSpawners.Note(zdo, spawner.Key);
                }

                bool isProtected = SpawnerData.IsProtected(zdo);
                ProtectedMarker.Update(spawner, isProtected);

                if (!isProtected)
                {
                    continue;
                }

                // The owner raises health on every tick, so a value that drops below the boosted
                // level is lifted again within half a second.
                if (spawner.View.IsOwner())
                {
                    RaiseHealth(zdo);
                }
                else if (!needsToKeepOwnership)
                {
                    KeepOwnership(spawner, now);
                }

                if (player && IsNearLocalPlayer(spawner))
                {
                    guarding = true;
                    // Guarded notes repeat at most every five minutes per spawner while the player
                    // stays in range. Toggle zeroes this timer for a new protection.
                    if (now >= spawner.NextGuardNote)
                    {
                        spawner.NextGuardNote = now + GuardNoteInterval;
                        ProtectionSync.Touch(spawner, TouchKind.Guarded);
                    }
                }
            }

            // The status shows only while at least one protected spawner is in range and the
            // setting is on.
            ProtectingStatus.Set(
                player,
                guarding && PluginConfig.ShowProtectingStatus.IsOn(),
                needsToKeepOwnership);
        }

        /// <summary>
        /// Example: this client claims at t=100. If the tick at t=100.5 still finds another owner,
        /// that owner is taken as a rival protector, recorded, and not contested again for this
        /// spawner.
        /// </summary>
        private static void KeepOwnership(SpawnerRegistry.Spawner spawner, float now)
        {
            long owner = spawner.View.GetZDO().GetOwner();
            if (spawner.OtherProtectors.Contains(owner))
            {
                // Leave it, or two protectors would trade ownership forever.
                return;
            }

            // A ClaimedAt of 0 means no claim is pending, so the contest check applies only after
            // this client's own claim.
            if (spawner.ClaimedAt > 0f && now - spawner.ClaimedAt < ClaimContestWindow)
            {
                spawner.OtherProtectors.Add(owner);
                spawner.ClaimedAt = 0f;
                return;
            }

            spawner.View.ClaimOwnership();
            spawner.ClaimedAt = now;

            // Ownership can take effect at once; if it did, health is raised in the same tick.
            if (spawner.View.IsOwner())
            {
                RaiseHealth(spawner.View.GetZDO());
            }
        }

        /// <summary>
        /// Only ever raises health. A boosted value of 0 or less turns this off, and health at or
        /// above it is left alone. Missing health reads as the prefab's scaled default.
        /// </summary>
        internal static void RaiseHealth(ZDO zdo)
        {
            float boosted = PluginConfig.BoostedHealth.Value;
            if (boosted <= 0f || zdo.GetFloat(ZDOVars.s_health, SpawnerRegistry.DefaultHealth(zdo.GetPrefab())) >= boosted)
            {
                return;
            }

            zdo.Set(ZDOVars.s_health, boosted);
            SpawnerData.Written(zdo);
        }

        /// <summary>
        /// Only lowers health back to the default. A prefab the registry does not know gives 0 and
        /// is skipped, as is health already at or below the default.
        /// </summary>
        internal static void RestoreHealth(ZDO zdo)
        {
            float normal = SpawnerRegistry.DefaultHealth(zdo.GetPrefab());
            if (normal <= 0f || zdo.GetFloat(ZDOVars.s_health, normal) <= normal)
            {
                return;
            }

            zdo.Set(ZDOVars.s_health, normal);
            SpawnerData.Written(zdo);
        }

        /// <summary>
        /// Resets the tick timing so a new session starts with a fresh tick.
        /// </summary>
        internal static void ClearSession()
        {
            _nextTick = 0f;
            _seenRevision = -1;
        }
    }
}
