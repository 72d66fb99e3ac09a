/*
 * Draws a pulsing outline over the spawner nearest the local player, for the game camera only.
 * Toggle turns the feature on and subscribes OnPreRender to Camera.onPreRender once. Update then
 * re-picks the target from SpawnerRegistry within ActionDistance, and stops the feature when
 * nothing is in range. Before each render of the game camera, Draw refills one shared
 * CommandBuffer with a DrawRenderer call for every submesh of the target's visible renderers,
 * using a lazily built overlay material. Stop clears the target, while Dispose also unhooks the
 * callback and frees the buffer and material; all state is static.
 */
using System;
using System.Collections.Generic;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
///     Outlines the spawner nearest to the local player.
///     The outline is drawn for the game camera only, by re-drawing the renderers with
///     an unlit overlay material.
/// </summary>
internal static class SpawnerHighlight
{
    private const string Feature = "Spawner highlight";
    private const CameraEvent RenderEvent = CameraEvent.AfterForwardAlpha;
    private const float PulseSpeed = 3.5f;
    private const float MinAlpha = 0.55f;
    private const float MaxAlpha = 0.95f;
    /// <summary>
    /// Seconds of unscaled time between rescans of the target's renderers, so parts added to or
    /// removed from the object are picked up within about a second.
    /// </summary>
    private const float RendererRefreshInterval = 1f;

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    /// <summary>
    /// Renderers of the current target that get outlined; Found below is only a scratch list for
    /// GetComponentsInChildren and is emptied after each scan.
    /// </summary>
    private static readonly List<Renderer> Renderers = new();
    private static readonly List<Renderer> Found = new();

    private static bool _enabled;
    private static SpawnerRegistry.Spawner? _target;
    private static CommandBuffer? _buffer;
    private static Camera? _camera;
    private static Material? _material;
    private static bool _shaderMissing;
    private static bool _hooked;
    private static float _nextRefresh;

    internal static bool IsEnabled => _enabled;

    internal static void Toggle()
    {
        _enabled = !_enabled;
        if (_enabled && !_hooked)
        {
            // The hook stays until Dispose; while the feature is off, Draw still runs but only
            // empties the buffer.
            Camera.onPreRender += OnPreRender;
            _hooked = true;
        }

        if (!_enabled)
            SetTarget(null);
        else
            Update();
        PlayerMessages.Center(_enabled ? "Highlighting the nearest spawner" : "Stopped highlighting spawners");
    }

    internal static void Update()
    {
        if (!_enabled)
            return;
        var player = Player.m_localPlayer;
        var spawner = player ? SpawnerRegistry.Closest(player.transform.position, PluginConfig.ActionDistance.Value) : null;
        if (spawner == null)
        {
            Stop();
            PlayerMessages.Center("Stopped highlighting spawners");
            return;
        }

        SetTarget(spawner);
    }

    internal static void Stop()
    {
        _enabled = false;
        SetTarget(null);
    }

    private static void SetTarget(SpawnerRegistry.Spawner? spawner)
    {
        // The same target keeps its cached renderers; a new one sets _nextRefresh to 0 so the next
        // Draw rescans at once.
        if (spawner == _target)
            return;
        _target = spawner;
        _nextRefresh = 0;
        Renderers.Clear();
        // The buffer stays attached to the camera and would keep replaying the last outline, so it
        // is emptied here.
        if (spawner == null)
            _buffer?.Clear();
    }

    internal static void Dispose()
    {
        Stop();
        if (_hooked)
            Camera.onPreRender -= OnPreRender;
        _hooked = false;
        if (_camera && _buffer != null)
            _camera.RemoveCommandBuffer(RenderEvent, _buffer);
        _camera = null;
        _buffer?.Release();
        _buffer = null;
        // The material uses HideAndDontSave, so Unity does not free it with the scene; it has to
        // be destroyed explicitly.
        if (_material)
            UnityEngine.Object.Destroy(_material);
        _material = null;
    }

    // Runs before the camera renders a frame, so the outline is never a frame late.
    private static void OnPreRender(Camera camera)
    {
        if (PatchGuard.IsDisabled(Feature))
            return;
        try
        {
            Draw(camera);
        }
        catch (Exception e)
        {
            // Drops any half-recorded commands so a failing frame draws nothing.
            _buffer?.Clear();
            PatchGuard.Fail(Feature, e);
        }
    }

    // Other cameras are skipped, so the outline is confined to the one game camera.
    private static void Draw(Camera camera)
    {
        var gameCamera = GameCamera.instance;
        if (!gameCamera || camera.gameObject != gameCamera.gameObject)
            return;
        // When the game camera changes, the single buffer is detached from the old camera and
        // attached to the new one.
        if (camera != _camera)
        {
            if (_camera && _buffer != null)
                _camera.RemoveCommandBuffer(RenderEvent, _buffer);
            _buffer ??= new CommandBuffer { name = "ProtectSpawnerFarms Highlight" };
            camera.AddCommandBuffer(RenderEvent, _buffer);
            _camera = camera;
        }

        // Commands are recorded afresh every frame, so a missing or dead target leaves an empty
        // buffer that draws nothing.
        _buffer.Clear();
        if (_target == null || !_target.IsAlive || !EnsureMaterial())
            return;
        if (Time.unscaledTime >= _nextRefresh)
            CollectRenderers(_target.Destructible.gameObject);

        // The sine is mapped to 0..1 and drives alpha between 0.55 and 0.95; a pulse of 0.5 gives
        // 0.75. One cycle takes 2π/3.5, about 1.8 s of game time.
        var pulse = (Mathf.Sin(Time.time * PulseSpeed) + 1f) / 2f;
        var color = PluginConfig.HighlightColor.Value;
        color.a = Mathf.Lerp(MinAlpha, MaxAlpha, pulse);
        _material!.SetColor(ColorId, color);

        foreach (var renderer in Renderers)
            if (renderer && renderer.enabled && renderer.isVisible && renderer.gameObject.activeInHierarchy)
            {
                // An object is not always one mesh: each submesh is drawn on its own.
                var submeshes = renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh
                    ? skinned.sharedMesh.subMeshCount
                    : renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh
                        ? filter.sharedMesh.subMeshCount
                        : 0;
                // A renderer with no shared mesh gets 0 here and draws nothing.
                for (var slot = 0; slot < submeshes; slot++)
                    _buffer.DrawRenderer(renderer, _material, slot);
            }
    }

    private static void CollectRenderers(GameObject target)
    {
        _nextRefresh = Time.unscaledTime + RendererRefreshInterval;
        Renderers.Clear();
        // Inactive children are included; whether each one is drawn is decided per frame in Draw.
        target.GetComponentsInChildren(true, Found);
        foreach (var renderer in Found)
            if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) &&
                !ProtectedMarker.IsModVisual(renderer.transform, target.transform))
                Renderers.Add(renderer);
        Found.Clear();
    }

    private static bool EnsureMaterial()
    {
        if (_material)
            return true;
        // A failed lookup is remembered, so the search and the warning happen only once.
        if (_shaderMissing)
            return false;
        var shader = Shader.Find("UI/Default"); // Unlit with the ZTest and ColorMask the overlay needs.
        if (!shader)
        {
            _shaderMissing = true;
            Plugin.ModLogger.LogWarning("UI/Default shader not found, spawner highlight is disabled.");
            return false;
        }

        _material = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The stencil test always passes and the ZTest is Always, so the overlay shows through
        // whatever sits in front of the spawner.
        _material.SetFloat("_StencilComp", (float)CompareFunction.Always);
        _material.SetFloat("_ColorMask", (float)ColorWriteMask.All);
        _material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
        return true;
    }
}
