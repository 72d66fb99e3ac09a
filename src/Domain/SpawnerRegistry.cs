/*
 * Tracks loaded spawners as Destructible components, keyed by instance. Each entry holds
 * per-client state: network view, key, display name, bubble visuals, and the claim and note
 * timers. A second cache maps prefab hashes to spawner prefabs once per ZNetScene instance, so
 * key, name and default health can be derived from a ZDO alone. A spawner is any Destructible with
 * a SpawnArea anywhere beneath it, inactive children included. TryAdd adds entries, Prune drops
 * dead ones, and Clear empties both maps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
    internal static class SpawnerRegistry
    {
        internal sealed class Spawner
        {
            internal readonly Destructible Destructible;
            internal readonly ZNetView View;

            /// <summary>
            /// Derived from the prefab name and the ZDO's stored position when the entry is
            /// created.
            /// </summary>
            internal readonly string Key;
            internal readonly string Name;

            internal GameObject Bubble;
            internal Color BubbleColor;
            internal float BubbleOpacity;

            /// <summary>When this client last asked for ownership.</summary>
            internal float ClaimedAt;

            /// <summary>
            /// Owners seen contesting the claim, whom this client leaves the spawner to.
            /// </summary>
            internal readonly HashSet<long> OtherProtectors = new HashSet<long>();

            /// <summary>When this client next notes that it is guarding the spawner.</summary>
            internal float NextGuardNote;

            /// <summary>When this client next notes that it blocked an attack.</summary>
            internal float NextBlockNote;

            internal Spawner(Destructible destructible, ZNetView view, string key, string name)
            {
                Destructible = destructible;
                View = view;
                Key = key;
                Name = name;
            }

            /// <summary>
            /// Unity's overloaded truth test makes this false once either component is destroyed,
            /// and an invalid view also counts as dead.
            /// </summary>
            internal bool IsAlive => Destructible && View && View.IsValid();

            internal Vector3 Position => Destructible.transform.position;
        }

        private static readonly Dictionary<Destructible, Spawner> Spawners = new Dictionary<Destructible, Spawner>();
        private static readonly List<Destructible> Removed = new List<Destructible>();

        /// <summary>
        /// Prefab hash to its Destructible, found once per scene.
        /// </summary>
        private static readonly Dictionary<int, Destructible> Prefabs = new Dictionary<int, Destructible>();

        private static ZNetScene _prefabsFrom;

        internal static IEnumerable<Spawner> All => Spawners.Values;

        internal static void TryAdd(Destructible destructible)
        {
            // The true argument includes inactive children, so a disabled SpawnArea still
            // qualifies.
            if (!destructible.GetComponentInChildren<SpawnArea>(true))
            {
                return;
            }

            ZNetView view = destructible.GetComponent<ZNetView>();
            if (!view || view.GetZDO() == null)
            {
                return;
            }

            string prefab = view.GetPrefabName();
            // Adding the same Destructible again replaces its entry, which resets its timers and
            // claim state.
            Spawners[destructible] = new Spawner(destructible, view, KeyOf(prefab, view.GetZDO()), DisplayName(destructible, prefab));
        }

        private static string KeyOf(string prefab, ZDO zdo)
        {
            // Uses the ZDO's position rather than the transform, as KeyOf(ZDO) does for spawners
            // that are not loaded.
            Vector3 position = zdo.GetPosition();
            return SpawnerKey.For(prefab, position.x, position.y, position.z);
        }

        /// <summary>Whether this object is a spawner, from its prefab and nothing else.</summary>
        internal static bool IsSpawner(ZDO zdo)
        {
            return Prefab(zdo.GetPrefab()) != null;
        }

        /// <summary>
        /// Its key from its prefab and position. Works on a spawner nobody has in memory.
        /// </summary>
        internal static string KeyOf(ZDO zdo)
        {
            Destructible prefab = Prefab(zdo.GetPrefab());
            return prefab ? KeyOf(prefab.name, zdo) : null;
        }

        /// <summary>The health a spawner of this kind starts with, or 0 if it is not one.</summary>
        internal static float DefaultHealth(int prefabHash)
        {
            Destructible prefab = Prefab(prefabHash);
            return prefab ? DefaultHealth(prefab) : 0f;
        }

        private static Destructible Prefab(int prefabHash)
        {
            if (!ZNetScene.instance)
            {
                return null;
            }

            // The cache is rebuilt whenever ZNetScene is a different instance, so prefabs from an
            // earlier scene are never reused.
            if (_prefabsFrom != ZNetScene.instance)
            {
                _prefabsFrom = ZNetScene.instance;
                Prefabs.Clear();

                foreach (KeyValuePair<int, GameObject> entry in ZNetScene.instance.m_namedPrefabs)
                {
                    if (entry.Value && entry.Value.TryGetComponent(out Destructible destructible) && entry.Value.GetComponentInChildren<SpawnArea>(true))
                    {
                        Prefabs[entry.Key] = destructible;
                    }
                }
            }

            return Prefabs.TryGetValue(prefabHash, out Destructible value) ? value : null;
        }

        internal static bool TryGet(Destructible destructible, out Spawner spawner)
        {
            return Spawners.TryGetValue(destructible, out spawner) && spawner.IsAlive;
        }

        internal static void Prune()
        {
            // Dead entries are gathered first because a dictionary cannot change while it is being
            // enumerated. The reused list is cleared afterwards.
            foreach (KeyValuePair<Destructible, Spawner> entry in Spawners)
            {
                if (!entry.Value.IsAlive)
                {
                    Removed.Add(entry.Key);
                }
            }

            foreach (Destructible destructible in Removed)
            {
                Spawners.Remove(destructible);
            }

            Removed.Clear();
        }

        /// <summary>
        /// Compares squared distances to avoid square roots, so a maxDistance of 5 becomes 25. The
        /// bound is inclusive, a tie goes to the later spawner, and the result is null if no live
        /// spawner is in range.
        /// </summary>
        internal static Spawner Closest(Vector3 position, float maxDistance)
        {
            Spawner found = null;
            float best = maxDistance * maxDistance;
            foreach (Spawner spawner in Spawners.Values)
            {
                if (!spawner.IsAlive)
                {
                    continue;
                }

                float distance = (spawner.Position - position).sqrMagnitude;
                if (distance <= best)
                {
                    best = distance;
                    found = spawner;
                }
            }

            return found;
        }

        internal static void Clear()
        {
            Spawners.Clear();
            Prefabs.Clear();
            _prefabsFrom = null;
        }

        /// <summary>
        /// What this destructible starts with in this world, scaled by the world level.
        /// </summary>
        internal static float DefaultHealth(Destructible destructible)
        {
            // Example: base health 100 at world level 2 with a multiplier of 0.5 gives 100 + 2 ×
            // 100 × 0.5 = 200. Without a Game instance the base value is returned.
            float health = destructible.m_health;
            return Game.instance ? health + Game.m_worldLevel * health * Game.instance.m_worldLevelMineHPMultiplier : health;
        }

        internal static string NameOf(string prefab)
        {
            GameObject gameObject = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            Destructible destructible = gameObject ? gameObject.GetComponent<Destructible>() : null;
            // Without the prefab, the name is derived from its text: Spawner_ is dropped and
            // underscores become spaces, so Spawner_Stone_pile reads Stone pile.
            return destructible ? DisplayName(destructible, prefab) : prefab.Replace("Spawner_", "").Replace('_', ' ');
        }

        private static string DisplayName(Destructible destructible, string prefab)
        {
            HoverText hover = destructible.GetComponent<HoverText>();
            // Prefers the localized hover text and otherwise falls back to the same text cleanup
            // as NameOf.
            if (hover && !string.IsNullOrEmpty(hover.m_text) && Localization.instance != null)
            {
                return Localization.instance.Localize(hover.m_text);
            }

            return prefab.Replace("Spawner_", "").Replace('_', ' ');
        }
    }
}
