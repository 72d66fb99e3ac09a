using System;
using System.Collections.Generic;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;
using UnityEngine.Rendering;
namespace LanleRel.ProtectSpawnerFarms.Domain;

// Client only. Highlights the closest spawner within reach until toggled off,
// pulsing, one at a time. Draws the spawner's renderers again through a
// command buffer on the game camera, with a material that ignores depth, so
// the highlight shows through whatever stands in front of the spawner.
internal static class SpawnerHighlight
{
    private const string Feature = "Spawner highlight";
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private const CameraEvent RenderEvent = CameraEvent.AfterForwardAlpha;
    private const float PulseSpeed = 3.5f;
    private const float MinAlpha = 0.55f;
    private const float MaxAlpha = 0.95f;
    private const float RendererRefreshInterval = 1f;
    /// <summary>
    /// Both lists are reused; Found is scratch for GetComponentsInChildren and is emptied after
    /// each pass.
    /// </summary>
    private static readonly List<Renderer> Renderers = new List<Renderer>();
    private static readonly List<Renderer> Found = new List<Renderer>();

    private static bool _enabled;
    private static SpawnerRegistry.Spawner _target;
    private static CommandBuffer _buffer;
    private static Camera _camera;
    private static Material _material;
    private static bool _shaderMissing;
    private static bool _hooked;
    private static float _nextRefresh;

    internal static bool IsEnabled => _enabled;

    internal static void Toggle()
    {
        _enabled = !_enabled;
        // The hook is added once and stays until Dispose; while off, Draw only clears the buffer.
        if (_enabled && !_hooked)
        {
            Camera.onPreRender += OnPreRender;
            _hooked = true;
        }

        if (!_enabled) Stop();
        else Update();

        // Reads _enabled after Update, which may already have turned it off.
        PlayerMessages.Center(_enabled ? Constants.Messages.HighlightOn : Constants.Messages.HighlightOff);
    }

    // Follows the closest spawner within reach; stops when there is none.
    internal static void Update()
    {
        if (!_enabled) return;

        Player player = Player.m_localPlayer;
        SpawnerRegistry.Spawner closest = player
            ? SpawnerRegistry.Closest(player.transform.position, PluginConfig.ActionDistance.Value)
            : null;

        if (closest == null)
        {
            // Nothing in reach anymore (or no player at all): stop instead of
            // highlighting nothing.
            Stop();
            PlayerMessages.Center(Constants.Messages.HighlightOff);
            return;
        }

        SetTarget(closest);
        HighlightingStatus.Set(player, true);
    }

    internal static void Stop()
    {
        _enabled = false;
        SetTarget(null);
        HighlightingStatus.Set(Player.m_localPlayer, false);
    }

    // A new target drops the collected renderers; no target also clears the
    // buffer right away.
    private static void SetTarget(SpawnerRegistry.Spawner spawner)
    {
        // The same target keeps its collected renderers and refresh time.
        if (spawner == _target) return;

        _target = spawner;
        // Zero forces a collection on the next draw.
        _nextRefresh = 0f;
        Renderers.Clear();
        // For a new target, the next Draw clears and rebuilds the buffer.
        if (spawner == null) _buffer?.Clear();
    }

    // Removes the hook, buffer and material.
    internal static void Dispose()
    {
        Stop();
        if (_hooked) Camera.onPreRender -= OnPreRender;
        _hooked = false;

        // Detached before Release, so the camera holds no released buffer.
        if (_camera && _buffer != null) _camera.RemoveCommandBuffer(RenderEvent, _buffer);
        _camera = null;

        _buffer?.Release();
        _buffer = null;

        if (_material) UnityEngine.Object.Destroy(_material);
        _material = null;
    }

    // Guarded: a failure clears the buffer and disables this feature only
    // (PatchGuard.Fail).
    private static void OnPreRender(Camera camera)
    {
        if (PatchGuard.IsDisabled(Feature)) return;
        try { Draw(camera); }
        catch (Exception exception)
        {
            _buffer?.Clear();
            PatchGuard.Fail(Feature, exception);
        }
    }

    // Rebuilds the buffer on each pre-render of the game camera, so it always
    // follows the spawner's current renderers.
    private static void Draw(Camera camera)
    {
        GameCamera gameCamera = GameCamera.instance;
        // onPreRender fires for every camera; only the game camera draws the highlight.
        if (!gameCamera || camera.gameObject != gameCamera.gameObject) return;

        // The single buffer moves to a new game camera instead of being rebuilt.
        if (camera != _camera)
        {
            if (_camera && _buffer != null) _camera.RemoveCommandBuffer(RenderEvent, _buffer);
            _buffer ??= new CommandBuffer { name = "ProtectSpawnerFarms Highlight" };
            camera.AddCommandBuffer(RenderEvent, _buffer);
            _camera = camera;
        }

        _buffer.Clear();

        if (_target == null || !_target.IsAlive || !EnsureMaterial()) return;

        // Renderers are collected again at most once a second of unscaled time.
        if (Time.unscaledTime >= _nextRefresh) CollectRenderers(_target.Destructible.gameObject);

        // The pulse runs from 0 to 1 on game time, so it halts while paused; its period is 2π/3.5
        // ≈ 1.8 s. Alpha then spans 0.55 to 0.95, reaching 0.75 at mid-pulse.
        float pulse = (Mathf.Sin(Time.time * PulseSpeed) + 1f) / 2f;
        Color color = PluginConfig.HighlightColor.Value;
        color.a = Mathf.Lerp(MinAlpha, MaxAlpha, pulse);
        _material.SetColor(ColorId, color);

        foreach (Renderer renderer in Renderers)
        {
            if (!renderer || !renderer.enabled || !renderer.isVisible || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Every submesh is drawn, so meshes with several materials are covered whole; a
            // renderer with no mesh found counts 0 and draws nothing.
            int submeshes = renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh
                ? skinned.sharedMesh.subMeshCount
                : renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh
                    ? filter.sharedMesh.subMeshCount
                    : 0;

            for (int submesh = 0; submesh < submeshes; ++submesh)
            {
                _buffer.DrawRenderer(renderer, _material, submesh);
            }
        }
    }

    // Every mesh renderer of the spawner, but none of the mod's own visuals
    // hanging on it.
    private static void CollectRenderers(GameObject target)
    {
        _nextRefresh = Time.unscaledTime + RendererRefreshInterval;
        Renderers.Clear();

        // Includes inactive children; Draw skips them while they stay inactive.
        target.GetComponentsInChildren(true, Found);
        foreach (Renderer renderer in Found)
        {
            // Other renderer kinds, such as particles, are skipped.
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer) continue;
            if (ProtectedMarker.IsModVisual(renderer.transform, target.transform)) continue;
            Renderers.Add(renderer);
        }

        Found.Clear();
    }

    // A semi-transparent fill from UI/Default, with its stencil and depth
    // tests set to always pass so nothing in front of the spawner hides it.
    private static bool EnsureMaterial()
    {
        if (_material) return true;
        // After one failed lookup, the shader is not searched for again.
        if (_shaderMissing) return false;

        Shader shader = Shader.Find("UI/Default");
        if (!shader)
        {
            _shaderMissing = true;
            Plugin.ModLogger.LogWarning("UI/Default shader not found, spawner highlight is disabled.");
            return false;
        }

        // Hidden and kept across scene loads; only Dispose destroys it.
        _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        _material.SetFloat("_StencilComp", (float)CompareFunction.Always);
        // 15 writes all four channels (R, G, B, A).
        _material.SetFloat("_ColorMask", 15f);
        _material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
        return true;
    }
}
