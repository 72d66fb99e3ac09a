using System;
using System.Collections.Generic;
using UnityEngine;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// The protective bubble drawn around a protected spawner, and telling
/// apart our own child objects. The bubble is a copy of the Staff of
/// Protection shield effect, parented to the spawner and recolored.
/// </summary>
internal static class ProtectedMarker
{
    /// <summary>
    /// IsModVisual and Footprint recognise the mod's own objects by this prefix.
    /// </summary>
    private const string NamePrefix = "ProtectSpawnerFarms_";
    private const string BubblePrefab = "vfx_StaffShield";
    private const string SphereName = "Sphere";
    /// <summary>
    /// Scale is radius × 2 / 2.5. For example, radius 2.5 gives scale 2.
    /// </summary>
    private const float BubbleDiameter = 2.5f;
    private const float Padding = 0.5f;
    private const float MinRadius = 1.5f;
    private const float MaxRadius = 12f;

    /// <summary>How fast the bubble's sphere turns.</summary>
    private const float SpinDegreesPerSecond = 12f;

    /// <summary>
    /// Once set, no further bubble or material attempt is made for the rest of the process.
    /// </summary>
    private static bool _bubbleMissing;
    private static bool _shaderMissing;
    /// <summary>
    /// The tint is quantised to Color32 and opacity to 0–255, so nearly equal settings share one
    /// material.
    /// </summary>
    private static readonly Dictionary<(Color32 Tint, int Opacity, Texture Texture), Material> Materials = new();

    /// <summary>The shader used for the recolored bubble.</summary>
    private static Shader _shader;

    /// <summary>
    /// Shows or destroys the bubble for this spawner to match whether it is
    /// protected and the player's toggle, rebuilding it when the color or
    /// opacity setting changed.
    /// </summary>
    internal static void Update(SpawnerRegistry.Spawner spawner, bool isProtected)
    {
        var wanted = isProtected && PluginConfig.ShowShieldBubble.IsOn();

        // A changed color or opacity also destroys the bubble, so it is rebuilt below with the new
        // look.
        if (spawner.Bubble
            && (!wanted
                || spawner.BubbleColor != PluginConfig.ShieldBubbleColor.Value
                || spawner.BubbleOpacity != PluginConfig.ShieldBubbleOpacity.Value))
        {
            UnityEngine.Object.Destroy(spawner.Bubble);
            // Cleared at once, because Destroy takes effect later and the check below must see no
            // bubble.
            spawner.Bubble = null;
        }

        if (wanted && !spawner.Bubble)
            spawner.Bubble = CreateBubble(spawner);
    }

    /// <summary>Whether this object is the mod's own bubble, or sits under it.</summary>
    internal static bool IsModVisual(Transform transform, Transform spawner)
    {
        // Walks up to the spawner but does not test the spawner itself. An object that is not
        // under the spawner is checked all the way to the root.
        for (var t = transform; t && t != spawner; t = t.parent)
        {
            if (t.name.StartsWith(NamePrefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    internal static void Dispose()
    {
        foreach (var spawner in SpawnerRegistry.All)
        {
            if (spawner.Bubble)
                UnityEngine.Object.Destroy(spawner.Bubble);
        }

        foreach (var material in Materials.Values)
        {
            if (material)
                UnityEngine.Object.Destroy(material);
        }
        Materials.Clear();
    }

    /// <summary>
    /// Spawns the bubble as a child of the spawner, scaled to just cover
    /// its whole footprint.
    /// </summary>
    private static GameObject CreateBubble(SpawnerRegistry.Spawner spawner)
    {
        // A missing scene sets no flag, so creation is retried on a later update.
        if (_bubbleMissing || !ZNetScene.instance)
            return null;

        var prefab = ZNetScene.instance.GetPrefab(BubblePrefab);
        if (!prefab)
        {
            _bubbleMissing = true;
            Plugin.ModLogger.LogWarning("Staff of Protection bubble not found, protected spawners get no bubble.");
            return null;
        }

        var spawnerObject = spawner.Destructible.gameObject;
        Footprint(spawnerObject, out var center, out var radius);

        // The flag is on only for this Instantiate; finally clears it even if that throws, so
        // later spawns are unaffected.
        ZNetView.m_forceDisableInit = true;
        GameObject bubble;
        try
        {
            bubble = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }

        bubble.name = NamePrefix + "Bubble";
        // Keeps the world position, so the bubble stays on the footprint center.
        bubble.transform.SetParent(spawner.Destructible.transform, true);

        // Dividing by the parent's world scale keeps the bubble's world size. The 0.01 floor
        // avoids dividing by zero.
        var scale = radius * 2f / BubbleDiameter;
        var lossy = spawner.Destructible.transform.lossyScale;
        bubble.transform.localScale = new Vector3(
            scale / Mathf.Max(lossy.x, 0.01f),
            scale / Mathf.Max(lossy.y, 0.01f),
            scale / Mathf.Max(lossy.z, 0.01f));

        // Stored so Update can tell when the setting has changed since this bubble was built.
        spawner.BubbleColor = PluginConfig.ShieldBubbleColor.Value;
        spawner.BubbleOpacity = PluginConfig.ShieldBubbleOpacity.Value;
        Restyle(bubble, spawner.BubbleColor, spawner.BubbleOpacity);

        return bubble;
    }

    /// <summary>
    /// Gives the core sphere a tinted material and a spin, and tints the
    /// shield's lights to the same color.
    /// </summary>
    private static void Restyle(GameObject bubble, Color color, float opacity)
    {
        foreach (var mesh in bubble.GetComponentsInChildren<Renderer>(true))
        {
            // Only the sphere mesh is restyled; the other renderers keep the staff effect's look.
            if (mesh.name != SphereName || mesh is not MeshRenderer)
                continue;

            var material = CreateMaterial(mesh.sharedMaterial, color, opacity);
            if (material)
                mesh.sharedMaterial = material;

            // Each bubble is new, so each sphere gets exactly one spin component.
            mesh.gameObject.AddComponent<BubbleSpin>().DegreesPerSecond = SpinDegreesPerSecond;
        }
        foreach (var light in bubble.GetComponentsInChildren<Light>(true))
            light.color = color;
    }

    /// <summary>
    /// A per-color, per-alpha, per-texture material on the UI/Default shader,
    /// cached so bubbles with the same look share one material.
    /// </summary>
    private static Material CreateMaterial(Material original, Color color, float opacity)
    {
        if (_shaderMissing)
            return null;

        if (_shader == null)
            _shader = Shader.Find("UI/Default");
        if (!_shader)
        {
            _shaderMissing = true;
            Plugin.ModLogger.LogWarning("UI/Default shader not found, the shield bubble keeps the staff's look.");
            return null;
        }

        // Key on the original texture too, so each texture gets its own material.
        var texture = original && original.HasProperty("_MainTex") ? original.mainTexture : null;
        // Opacity is clamped before keying. For example, 0.4 becomes 102.
        var key = ((Color32) color, Mathf.RoundToInt(Mathf.Clamp01(opacity) * 255f), texture);
        // A cached material that has been destroyed is rebuilt.
        if (Materials.TryGetValue(key, out var cached) && cached)
            return cached;

        var material = new Material(_shader)
        {
            name = NamePrefix + "BubbleMaterial",
            hideFlags = HideFlags.DontSave,
        };
        if (texture)
            material.mainTexture = texture;
        color.a = Mathf.Clamp01(opacity);
        material.color = color;
        // Makes the UI shader depth-test, so nearer geometry hides the bubble.
        material.SetFloat("unity_GUIZTestMode", (float) UnityEngine.Rendering.CompareFunction.LessEqual);

        Materials[key] = material;
        return material;
    }

    /// <summary>
    /// The spawner's world-space footprint: the union of its mesh renderers
    /// and non-trigger colliders, leaving out the mod's own visuals, and a
    /// sphere sized to wrap it, clamped to a sane range.
    /// </summary>
    private static void Footprint(GameObject spawner, out Vector3 center, out float radius)
    {
        // The default bounds sit at the origin, so the first part replaces them rather than being
        // added to them.
        var bounds = default(Bounds);
        var found = false;

        void Add(Bounds part)
        {
            if (found)
                bounds.Encapsulate(part);
            else
                bounds = part;

            found = true;
        }

        // Only active children count.
        foreach (var renderer in spawner.GetComponentsInChildren<Renderer>())
        {
            // Only mesh renderers count; other renderer types are left out of the footprint.
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer))
                continue;
            if (IsModVisual(renderer.transform, spawner.transform))
                continue;

            Add(renderer.bounds);
        }

        foreach (var collider in spawner.GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger)
                continue;
            if (IsModVisual(collider.transform, spawner.transform))
                continue;

            Add(collider.bounds);
        }

        // With nothing found, the sphere sits one unit above the pivot with radius 2.
        center = found ? bounds.center : spawner.transform.position + Vector3.up;
        // Uses the largest half-extent plus padding, clamped to 1.5–12. For example, extents (1,
        // 3, 2) give radius 3.5.
        var extents = found
            ? Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z) + Padding
            : 2f;
        radius = Mathf.Clamp(extents, MinRadius, MaxRadius);
    }
}
