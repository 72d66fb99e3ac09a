// Stand-in for the game's networked scene: ZNetScene (the named prefabs, an object for each ZDO, kept at
// the ZDO's position or writing its position to an owned ZDO) and ZNetView (the link from an object to
// its ZDO, ownership, and calls to the object's owner). The prefabs are plain placeholders: boxes of
// the right size with placeholder meshes and materials.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>While set, an object instantiated with a ZNetView gets no ZDO and its view removes itself.</summary>
    public static bool m_forceDisableInit;

    internal static ZDO s_initZDO;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || !ZNetScene.instance)
        {
            Destroy(this);
            return;
        }

        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        s_initZDO = null;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;

    internal void ResetZDO() => m_zdo = null;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)ZRpc.ReadParameter(typeof(T), pkg));

    /// <summary>Calls the method on this object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> function)) function(data.m_senderPeerID, data.m_parameters);
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    /// <summary>Positions as the game's messages show them, "(20, 0, 5)".</summary>
    public static string Show(Vector3 v) => FormattableString.Invariant($"({v.x:0.##}, {v.y:0.##}, {v.z:0.##})");
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [NonSerialized] private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    [NonSerialized] private GameObject m_prefabRoot;

    public void Awake()
    {
        instance = this;
        m_prefabRoot = new GameObject("_NetScenePrefabs");
        m_prefabRoot.SetActive(false);
        m_prefabs.AddRange(Prefabs.Create(m_prefabRoot.transform));
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        foreach (ZNetView view in m_instances.Values.ToArray())
        {
            if (view) UnityEngine.Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
        UnityEngine.Object.Destroy(m_prefabRoot);
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    internal IEnumerable<ZNetView> Instances => m_instances.Values.Where(v => v);

    /// <summary>Destroys a networked object; its owner also destroys its ZDO for everybody.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() is { } zdo)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.Remove(zdo, out ZNetView view) || !view) return;
        view.ResetZDO();
        UnityEngine.Object.Destroy(view.gameObject);
    }

    public void Update()
    {
        if (ZDOMan.instance == null) return;
        // Every ZDO known to ZDOMan gets an object here, however far it is from the player. The
        // game's ZNetScene only creates objects for ZDOs in the active area around the reference
        // position and destroys those that fall out of it.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
        {
            if (m_instances.TryGetValue(zdo, out ZNetView view))
            {
                if (!view) continue;
                if (zdo.IsOwner()) zdo.SetPosition(view.transform.position);
                else view.transform.position = zdo.GetPosition();
                continue;
            }

            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.s_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
            ZNetView.s_initZDO = null;
        }
    }
}

/// <summary>The prefabs this stand-in knows, built as placeholders.</summary>
internal static class Prefabs
{
    internal static IEnumerable<GameObject> Create(Transform root)
    {
        yield return Spawner(root, "Spawner_GreydwarfNest", 100f, "$piece_spawner_greydwarfnest", new Vector3(2.4f, 1.8f, 2.4f));
        yield return Spawner(root, "BonePileSpawner", 200f, "$piece_spawner_bonepile", new Vector3(3f, 1.2f, 3f));

        GameObject rock = Networked(root, "Rock");
        rock.AddComponent<Destructible>().m_health = 50f;
        Body(rock, "rock", new Vector3(1.5f, 1.2f, 1.5f));
        yield return rock;

        GameObject shield = Networked(root, "vfx_StaffShield");
        var sphere = new GameObject("Sphere");
        sphere.transform.SetParent(shield.transform, false);
        sphere.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "sphere", bounds = new Bounds(Vector3.zero, Vector3.one * 2.5f) };
        var material = new Material(Shader.Find("Standard")) { name = "shield_bubble", color = new Color(0.3f, 0.6f, 1f, 0.35f) };
        material.mainTexture = new Texture2D(4, 4) { name = "shield_noise" };
        sphere.AddComponent<MeshRenderer>().sharedMaterial = material;
        var light = new GameObject("Point light");
        light.transform.SetParent(shield.transform, false);
        light.AddComponent<Light>().color = new Color(0.3f, 0.6f, 1f);
        yield return shield;

        GameObject player = Networked(root, "Player");
        player.AddComponent<Player>();
        yield return player;
    }

    private static GameObject Networked(Transform root, string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(root, false);
        prefab.AddComponent<ZNetView>();
        return prefab;
    }

    private static GameObject Spawner(Transform root, string name, float health, string hoverText, Vector3 size)
    {
        GameObject spawner = Networked(root, name);
        spawner.AddComponent<Destructible>().m_health = health;
        spawner.AddComponent<HoverText>().m_text = hoverText;
        Body(spawner, name.ToLowerInvariant(), size);
        var area = new GameObject("SpawnArea");
        area.transform.SetParent(spawner.transform, false);
        area.AddComponent<SpawnArea>();
        return spawner;
    }

    /// <summary>A placeholder mesh, material and box collider of the given size, resting on the ground.</summary>
    private static BoxCollider Body(GameObject target, string meshName, Vector3 size)
    {
        var center = new Vector3(0f, size.y / 2f, 0f);
        target.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = meshName, bounds = new Bounds(center, size) };
        target.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = meshName, color = new Color(0.5f, 0.4f, 0.3f) };
        BoxCollider collider = target.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
        return collider;
    }
}
