using System;
using System.Collections.Generic;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
  // A copy of the Staff of Protection's bubble around protected spawners. The copy is spawned
  // while ZNetView initialisation is disabled, so it doesn't become a network object, and is
  // parented to the spawner.
  internal static class ProtectedMarker
  {
    private const string BubblePrefab = "vfx_StaffShield";
    private const string SphereName = "Sphere";
    // The bubble prefab's diameter at scale 1.
    private const float BubbleDiameter = 2.5f;
    private const float Padding = 0.5f;
    private const float MinRadius = 1.5f;
    private const float MaxRadius = 12f;
    private const float SpinDegreesPerSecond = 12f;

    private static bool _bubbleMissing;
    private static bool _shaderMissing;
    private static Shader _shader;

    private const string NamePrefix = "ProtectSpawnerFarms_";

    // Bubble materials shared by every bubble with the same color, opacity and texture.
    private static readonly Dictionary<(Color32 Color, int Alpha, Texture Texture), Material> Materials
      = new Dictionary<(Color32, int, Texture), Material>();

    internal static void Update(SpawnerRegistry.Spawner spawner, bool isProtected)
    {
      // Also false when the setting is off, which removes any existing bubble.
      var wanted = isProtected && PluginConfig.ShowShieldBubble.IsOn();

      // A change of color or opacity rebuilds the bubble.
      if (spawner.Bubble && (!wanted
        || spawner.BubbleColor != PluginConfig.ShieldBubbleColor.Value
        || spawner.BubbleOpacity != PluginConfig.ShieldBubbleOpacity.Value))
      {
        UnityEngine.Object.Destroy(spawner.Bubble);
        spawner.Bubble = null;
      }

      if (wanted && !spawner.Bubble)
      {
        spawner.Bubble = CreateBubble(spawner);
      }
    }

    /// True for anything that belongs to the shield (the bubble and the lights riding on it),
    /// so a renderer or collider walk over the spawner can skip ours and only measure the
    /// spawner itself.
    internal static bool IsModVisual(Transform transform, Transform spawner)
    {
      for (var current = transform; current && current != spawner; current = current.parent)
      {
        if (current.name.StartsWith(NamePrefix, StringComparison.Ordinal))
        {
          return true;
        }
      }

      return false;
    }

    internal static void Dispose()
    {
      foreach (var spawner in SpawnerRegistry.All)
      {
        if (spawner.Bubble)
        {
          UnityEngine.Object.Destroy(spawner.Bubble);
        }
      }

      foreach (var material in Materials.Values)
      {
        if (material)
        {
          UnityEngine.Object.Destroy(material);
        }
      }

      Materials.Clear();
    }

    private static GameObject CreateBubble(SpawnerRegistry.Spawner spawner)
    {
      // After one failed lookup of the prefab the search is never tried again this session.
      if (_bubbleMissing || !ZNetScene.instance)
      {
        return null;
      }

      var prefab = ZNetScene.instance.GetPrefab(BubblePrefab);
      if (!prefab)
      {
        _bubbleMissing = true;
        Plugin.ModLogger.LogWarning("Staff of Protection bubble not found, protected spawners get no bubble.");
        return null;
      }

      Footprint(spawner.Destructible.gameObject, out var center, out var radius);

      GameObject bubble;
      // Reset in finally so a failing Instantiate can't leave network init disabled for the whole
      // game.
      ZNetView.m_forceDisableInit = true;
      try
      {
        bubble = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
      }
      finally
      {
        ZNetView.m_forceDisableInit = false;
      }

      bubble.name = "ProtectSpawnerFarms_Bubble";
      // The world position is kept so the bubble stays centred on the footprint.
      bubble.transform.SetParent(spawner.Destructible.transform, true);

      // The local scale is divided by the parent's world scale.
      var diameter = radius * 2f / BubbleDiameter;
      var scale = spawner.Destructible.transform.lossyScale;
      bubble.transform.localScale = new Vector3(diameter / Mathf.Max(scale.x, 0.01f), diameter / Mathf.Max(scale.y, 0.01f), diameter / Mathf.Max(scale.z, 0.01f));

      spawner.BubbleColor = PluginConfig.ShieldBubbleColor.Value;
      spawner.BubbleOpacity = PluginConfig.ShieldBubbleOpacity.Value;
      Restyle(bubble, spawner.BubbleColor, spawner.BubbleOpacity);
      return bubble;
    }

    /// Recolors the copied bubble: its sphere gets a tinted material and a slow spin, and the
    /// bubble's lights take the color.
    private static void Restyle(GameObject bubble, Color color, float opacity)
    {
      foreach (var renderer in bubble.GetComponentsInChildren<Renderer>(true))
      {
        if (renderer.name != SphereName || !(renderer is MeshRenderer))
        {
          continue;
        }

        var material = CreateMaterial(renderer.sharedMaterial, color, opacity);
        if (material)
        {
          renderer.sharedMaterial = material;
        }

        // A spin component is added each time; bubbles are rebuilt from the prefab, not restyled
        // in place.
        renderer.gameObject.AddComponent<BubbleSpin>().DegreesPerSecond = SpinDegreesPerSecond;
      }

      foreach (var light in bubble.GetComponentsInChildren<Light>(true))
      {
        light.color = color;
      }
    }

    /// A UI/Default material with the original's texture; opacity goes in the tint.
    private static Material CreateMaterial(Material original, Color color, float opacity)
    {
      if (_shaderMissing)
      {
        return null;
      }

      if (_shader is null)
      {
        _shader = Shader.Find("UI/Default");
      }

      if (!_shader)
      {
        _shaderMissing = true;
        Plugin.ModLogger.LogWarning("UI/Default shader not found, the shield bubble keeps the staff's look.");
        return null;
      }

      var texture = original && original.HasProperty("_MainTex") ? original.mainTexture : null;
      // The key uses 8-bit color and rounded opacity, so near-equal settings share one material.
      var key = ((Color32) color, Mathf.RoundToInt(Mathf.Clamp01(opacity) * 255f), texture);
      if (Materials.TryGetValue(key, out var cached) && cached)
      {
        return cached;
      }

      var material = new Material(_shader)
      {
        name = NamePrefix + "BubbleMaterial",
        hideFlags = HideFlags.DontSave
      };
      if (texture)
      {
        material.mainTexture = texture;
      }

      color.a = Mathf.Clamp01(opacity);
      material.color = color;
      // Makes the UI shader depth-test against the world so the bubble is hidden behind geometry.
      material.SetFloat("unity_GUIZTestMode", 4f); // CompareFunction.LessEqual
      Materials[key] = material;
      return material;
    }

    /// Smallest centred sphere around the spawner's own renderers and solid colliders, leaving
    /// out our own visuals, clamped between a minimum and a maximum radius.
    private static void Footprint(GameObject spawner, out Vector3 center, out float radius)
    {
      var bounds = new Bounds();
      var found = false;
      void Add(Bounds part)
      {
        if (!found) bounds = part; else bounds.Encapsulate(part);
        found = true;
      }

      foreach (var renderer in spawner.GetComponentsInChildren<Renderer>())
      {
        // Only mesh renderers count; particles and other renderers would inflate the bounds.
        if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
          && !IsModVisual(renderer.transform, spawner.transform))
        {
          Add(renderer.bounds);
        }
      }

      foreach (var collider in spawner.GetComponentsInChildren<Collider>())
      {
        if (!collider.isTrigger && !IsModVisual(collider.transform, spawner.transform))
        {
          Add(collider.bounds);
        }
      }

      // With nothing measured, it falls back to 1 m above the pivot with radius 2.
      center = found ? bounds.center : spawner.transform.position + Vector3.up;
      // Example: extents (1, 2.2, 0.8) give 2.2 + 0.5 = 2.7, inside the 1.5 to 12 range.
      var half = found ? Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z) + Padding : 2f;
      radius = Mathf.Clamp(half, MinRadius, MaxRadius);
    }
  }

  // Spins the bubble slowly around its own vertical axis.
  internal sealed class BubbleSpin : MonoBehaviour
  {
    internal float DegreesPerSecond;

    private void Update()
    {
      transform.Rotate(0f, DegreesPerSecond * Time.deltaTime, 0f, Space.Self);
    }
  }
}
