/*
 * Keeps the live spawners, meaning Destructibles with a SpawnArea somewhere in their children,
 * keyed by the Destructible. Each entry holds the position key, a display name and per-spawner
 * state used by protection and marker code. TryGet and Closest skip dead entries, and Prune
 * removes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
///     Tracks live spawners: Destructibles with a SpawnArea below them, such as
///     greydwarf nests.
/// </summary>
internal static class SpawnerRegistry
{
    private static readonly Dictionary<Destructible, Spawner> Spawners = new();
    private static readonly List<Destructible> Removed = new();

    internal static IEnumerable<Spawner> All => Spawners.Values;

    internal static void TryAdd(Destructible destructible)
    {
        // Inactive children count, so a spawner whose SpawnArea is switched off is still
        // registered.
        if (!destructible.GetComponentInChildren<SpawnArea>(true))
            return;
        var view = destructible.GetComponent<ZNetView>();
        if (!view || view.GetZDO() == null)
            return;
        // The key comes from the networked position rather than the transform. Re-adding the same
        // Destructible replaces its entry, which resets its claim and note state.
        var p = view.GetZDO().GetPosition();
        var prefab = view.GetPrefabName();
        var key = SpawnerKey.For(prefab, p.x, p.y, p.z);
        Spawners[destructible] = new Spawner(destructible, view, key, DisplayName(destructible, prefab));
    }

    internal static bool TryGet(Destructible destructible, out Spawner spawner)
    {
        return Spawners.TryGetValue(destructible, out spawner) && spawner.IsAlive;
    }

    internal static void Prune()
    {
        // Removal is done in a second pass because a Dictionary cannot be changed while it is
        // being enumerated.
        foreach (var kv in Spawners)
            if (!kv.Value.IsAlive)
                Removed.Add(kv.Key);
        foreach (var d in Removed)
            Spawners.Remove(d);
        Removed.Clear();
    }

    internal static Spawner? Closest(Vector3 position, float maxDistance)
    {
        Spawner? best = null;
        // Squared distances avoid a square root. For example, a maxDistance of 10 gives a limit of
        // 100, and a spawner exactly 10 away still qualifies.
        var bestDistance = maxDistance * maxDistance;
        foreach (var spawner in Spawners.Values)
        {
            if (!spawner.IsAlive)
                continue;
            var distance = (spawner.Position - position).sqrMagnitude;
            // On a tie the later spawner replaces the earlier one, because only a strictly greater
            // distance is skipped.
            if (distance > bestDistance)
                continue;
            bestDistance = distance;
            best = spawner;
        }

        return best;
    }

    internal static void Clear()
    {
        Spawners.Clear();
    }

    internal static float DefaultHealth(Destructible destructible)
    {
        // For example, 100 base health at world level 2 with a multiplier of 0.5 gives 100 +
        // 2·100·0.5 = 200. Without a Game instance, the base value is returned.
        var defaultHealth = destructible.m_health;
        return Game.instance
            ? defaultHealth + Game.m_worldLevel * defaultHealth * Game.instance.m_worldLevelMineHPMultiplier
            : defaultHealth;
    }

    internal static string NameOf(string prefab)
    {
        // Named like a live spawner of the same prefab.
        var original = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        var destructible = original ? original.GetComponent<Destructible>() : null;
        // With no prefab available, "Spawner_Greydwarf_Nest" falls back to "Greydwarf Nest".
        return destructible ? DisplayName(destructible, prefab) : prefab.Replace("Spawner_", "").Replace('_', ' ');
    }

    private static string DisplayName(Destructible destructible, string prefab)
    {
        var hover = destructible.GetComponent<HoverText>();
        return hover && !string.IsNullOrEmpty(hover.m_text) && Localization.instance != null
            ? Localization.instance.Localize(hover.m_text)
            : prefab.Replace("Spawner_", "").Replace('_', ' ');
    }

    internal sealed class Spawner(Destructible destructible, ZNetView view, string key, string name)
    {
        internal readonly string Key = key;
        internal readonly string Name = name;
        internal readonly Destructible Destructible = destructible;
        internal readonly ZNetView View = view;

        /// <summary>
        /// False once either Unity object is destroyed or the view is no longer valid.
        /// </summary>
        internal bool IsAlive => Destructible && View && View.IsValid();

        internal Vector3 Position => Destructible.transform.position;

        // Visual state, owned by ProtectedMarker.
        internal GameObject? Bubble;
        internal Color BubbleColor;
        internal float BubbleOpacity;

        // Ownership contest tracking: the owner IDs of other protectors, and when this
        // client last claimed the object.
        internal readonly HashSet<long> OtherProtectors = new();
        internal float ClaimedAt;

        // When the next "guarded" note may be sent.
        internal float NextGuardNote;

        // When the next "blocked" note may be sent.
        internal float NextBlockNote;
    }
}
