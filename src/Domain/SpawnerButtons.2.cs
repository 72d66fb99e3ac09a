/*
 * Shows a small panel of two buttons that slides out from behind the inventory's player panel
 * while a spawner is within action distance, and slides back when none is. Update is the per-frame
 * entry: it finds the closest spawner, builds the panel once through Create, moves the slide
 * progress, positions the panel with Place and refreshes each button with SetState. The protect
 * button hands the remembered spawner to SpawnerProtection.Toggle and the other button toggles
 * SpawnerHighlight. ClearSession destroys the panel so the next Update in range builds it again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using LanleRel.ProtectSpawnerFarms.Settings;

using Color = UnityEngine.Color;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// Two square buttons on a small panel that slides out beside the player panel of the
/// inventory, one to protect or unprotect the closest spawner, one to toggle the
/// highlight. The panel is made the first time a spawner is in range while the inventory
/// is shown.
/// </summary>
internal static class SpawnerButtons
{
    private const float ButtonSize = 52;
    private const float ButtonGap = 8;
    private const float Padding = 12;
    private const float PanelGap = 2;
    private const string FlapSprite = "woodpanel_flik";
    private const float IconPadding = 7;
    private const float SlideSeconds = 0.18f;
    private const float CrossThickness = 4;
    private const float CrossInset = 13;
    private static readonly Color FallbackPanelTint = new(0.45f, 0.38f, 0.34f, 1);
    private static readonly Color CrossColor = new(0.9f, 0.15f, 0.1f, 1);
    private static readonly Color CrossEdge = new(0.1f, 0.05f, 0.03f, 0.85f);
    /// <summary>
    /// Reused buffer for GetWorldCorners, so Place allocates no array each frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static RectTransform _root;
    private static RectTransform _anchorPanel;
    private static SpawnerButton _protect;
    private static SpawnerButton _highlight;
    /// <summary>
    /// Last spawner found in range; it is kept while the panel slides shut, so the labels and
    /// clicks still refer to it.
    /// </summary>
    private static SpawnerRegistry.Spawner _closest;
    /// <summary>
    /// Slide progress from 0 (hidden) to 1 (fully out).
    /// </summary>
    private static float _shown;

    internal static void Update(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        SpawnerRegistry.Spawner closest = player && InventoryGui.IsVisible()
            ? SpawnerRegistry.Closest(player.transform.position,
                PluginConfig.ActionDistance.Value)
            : null;
        // A null result leaves the old spawner in place, which is what keeps the buttons usable
        // during the slide back.
        if (closest is not null) _closest = closest;
        if (!_root)
        {
            // The panel is only built once something is in range; if the player panel cannot be
            // found, Create leaves _root unset and the next frame tries again.
            if (closest is null) return;
            Create(gui);
            if (!_root) return;
        }
        float target = closest is not null ? 1 : 0;
        // The progress moves by 1/SlideSeconds per second, so a full slide takes 0.18 s; at 60 fps
        // each frame moves it by about 0.093.
        _shown = Mathf.MoveTowards(_shown, target, Time.unscaledDeltaTime / SlideSeconds);
        bool visible = _shown > 0;
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
        if (!visible) return;
        Place();
        if (_closest is null || !_closest.IsAlive) return;
        // Without a player the distance falls back to the spawner's own position, giving 0 m.
        string distance = Vector3.Distance(player ? player.transform.position
            : _closest.Position, _closest.Position).ToString("0");
        bool protectedNow = ProtectionStore.IsProtected(_closest.Key);
        SetState(_protect, protectedNow, Icons.Shield,
            protectedNow ? "Unprotect spawner" : "Protect spawner",
            $"{_closest.Name}, {distance} m away");
        bool highlighted = SpawnerHighlight.IsEnabled;
        SetState(_highlight, highlighted, Icons.Eye,
            highlighted ? "Stop highlighting" : "Highlight nearest spawner",
            $"{_closest.Name}, {distance} m away");
    }

    private static void SetState(SpawnerButton button, bool on, string[] iconItems,
        string topic, string text)
    {
        // The icon is looked up only while the image has no sprite, so the search runs at most
        // until one is found.
        if (!button.Icon.sprite) button.Icon.sprite = Icons.Find(iconItems);
        if (button.Cross.activeSelf != on) button.Cross.SetActive(on);
        // The tooltip is written only when its text changed, and skipped when the button has no
        // tooltip.
        if (!button.Tooltip || (button.Tooltip.m_topic == topic
            && button.Tooltip.m_text == text))
        {
            return;
        }
        button.Tooltip.m_topic = topic;
        button.Tooltip.m_text = text;
    }

    private static void Place()
    {
        if (!_anchorPanel) return;
        // Corners come back as bottom-left, top-left, top-right, bottom-right, so the first two
        // average to the middle of the player panel's left edge.
        _anchorPanel.GetWorldCorners(Corners);
        Vector3 left = (Corners[0] + Corners[1]) / 2;
        Vector3 inRoot = _root.parent.InverseTransformPoint(left);
        // Smoothstep easing 3t²−2t³: a progress of 0.25 places the panel at about 0.156 of the
        // way, 0.5 at exactly 0.5.
        float progress = _shown * _shown * (3 - 2 * _shown);
        // The pivot is the panel's right edge, so when shut the panel's left edge lines up with
        // the player panel's left edge and it sits behind it; when open its right edge is PanelGap
        // to the left of that edge.
        float shut = inRoot.x + _root.rect.width;
        float open = inRoot.x - PanelGap;
        _root.localPosition = new Vector3(Mathf.Lerp(shut, open, progress), inRoot.y, 0);
    }

    private static void OnProtect()
    {
        if (_closest is not null && _closest.IsAlive) SpawnerProtection.Toggle(_closest);
    }

    private static void OnHighlight() => SpawnerHighlight.Toggle();

    private static void Create(InventoryGui gui)
    {
        // Every failure here returns before _root is set, so Update retries on a later frame.
        _anchorPanel = PlayerPanel(gui);
        if (!_anchorPanel) return;
        GameObject go = new("ProtectSpawnerFarms_Buttons", typeof(RectTransform));
        go.transform.SetParent(_anchorPanel.parent, false);
        // Taking the player panel's sibling index puts this panel before it in drawing order, so
        // the player panel covers it while shut.
        go.transform.SetSiblingIndex(_anchorPanel.GetSiblingIndex());
        _root = (RectTransform)go.transform;
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        _root.pivot = new Vector2(1, 0.5f);
        // 52 + 2×12 gives a width of 76, and 2×52 + 8 + 2×12 a height of 136.
        _root.sizeDelta = new(ButtonSize + Padding * 2, ButtonSize * 2 + ButtonGap
            + Padding * 2);
        _root.localScale = Vector3.one;
        CreateBackground(gui, _root);
        // Buttons sit at y = +30 and −30; being 52 tall, that leaves the 8 gap between them and 12
        // padding above and below.
        float offset = (ButtonSize + ButtonGap) / 2;
        _protect = CreateButton(gui, _root, "Protect", offset, OnProtect);
        _highlight = CreateButton(gui, _root, "Highlight", -offset, OnHighlight);
        _shown = 0;
        go.SetActive(false);
    }

    private static RectTransform PlayerPanel(InventoryGui gui)
    {
        if (!gui.m_playerName) return null;
        Transform panel = gui.m_playerName.transform;
        while (panel.parent && panel.parent != gui.m_inventoryRoot) panel = panel.parent;
        if (!panel.parent) return null;
        return panel as RectTransform;
    }

    private static void CreateBackground(InventoryGui gui, RectTransform root)
    {
        RectTransform bg = Child(root, "Background", 0);
        // The background is mirrored horizontally so the borrowed flap sprite faces the other way.
        bg.localScale = new Vector3(-1, 1, 1);
        Image image = bg.gameObject.AddComponent<Image>();
        image.raycastTarget = true;
        Image tab = null;
        if (gui.m_repairPanel)
        {
            // A repair panel image whose sprite name starts with the flap name supplies the color
            // and material, and its sprite is the fallback when no loaded sprite has the exact
            // name.
            foreach (Image candidate in gui.m_repairPanel
                .GetComponentsInChildren<Image>(true))
            {
                if (!candidate.sprite
                    || !candidate.sprite.name.StartsWith(FlapSprite,
                    StringComparison.Ordinal))
                {
                    continue;
                }
                tab = candidate;
                break;
            }
        }
        image.sprite = FindSprite(FlapSprite) ?? tab?.sprite;
        // Sliced drawing is used only when the sprite has borders, so its edges stay unstretched
        // when the size changes.
        image.type = image.sprite && image.sprite.border != Vector4.zero
            ? Image.Type.Sliced : Image.Type.Simple;
        image.color = tab ? tab.color : FallbackPanelTint;
        if (tab) image.material = tab.material;
    }

    private static Sprite FindSprite(string name)
    {
        // Scans every loaded sprite, not only those in the scene; the first exact name match wins.
        foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite.name == name) return sprite;
        }
        return null;
    }

    private static SpawnerButton CreateButton(InventoryGui gui, RectTransform panel,
        string name, float y, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go;
        // The crafting tab is copied for its look, with its children and gamepad hints
        // removed; a plain button is the fallback.
        if (gui.m_tabCraft)
        {
            // Destroy takes effect at the end of the frame, so looping over the children while
            // destroying them does not disturb the loop.
            go = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, panel);
            foreach (Transform part in go.transform)
            {
                UnityEngine.Object.Destroy(part.gameObject);
            }
            foreach (UIGamePad gamePad in go.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.Destroy(gamePad);
            }
        }
        else
        {
            go = new(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(panel, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.12f, 0.1f, 0.9f);
        }
        go.name = name;
        go.SetActive(true);
        RectTransform rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax
            = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new(ButtonSize, ButtonSize);
        rect.anchoredPosition = new(0, y);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;
        Button button = go.GetComponent<Button>();
        // When the copy has no Image, one is added for the button to tint, styled from the
        // crafting tab's graphic when there is one.
        if (!go.TryGetComponent(out Image tint))
        {
            tint = go.AddComponent<Image>();
            if (gui.m_tabCraft
                && gui.m_tabCraft.targetGraphic is Image tabImage
                && tabImage)
            {
                tint.sprite = tabImage.sprite;
                tint.type = tabImage.type;
                tint.color = tabImage.color;
            }
            else tint.color = new(0.15f, 0.12f, 0.1f, 0.9f);
        }
        button.targetGraphic = tint;
        // A fresh click event drops any listeners that came with the copied tab, so only this
        // button's action runs.
        button.onClick = new();
        button.onClick.AddListener(onClick);
        button.interactable = true;
        Image icon = Child(go.transform, "Icon", IconPadding).gameObject
            .AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        GameObject cross = CreateCross(go.transform);
        if (!go.TryGetComponent(out UITooltip tooltip)) tooltip = go.AddComponent<UITooltip>();
        UITooltip prefab = gui.m_craftButton
            ? gui.m_craftButton.GetComponent<UITooltip>() : null;
        if (prefab && !tooltip.m_tooltipPrefab) tooltip.m_tooltipPrefab = prefab.m_tooltipPrefab;
        // A tooltip with no prefab is passed as null, which makes SetState skip it.
        return new(icon, cross, tooltip.m_tooltipPrefab ? tooltip : null);
    }

    private static GameObject CreateCross(Transform button)
    {
        // An inset of 13 on each side leaves a 26 by 26 square for the cross inside the 52 button.
        RectTransform cross = Child(button, "Cross", CrossInset);
        float length = 36.66f;
        foreach (float angle in new float[] { 45, -45 })
        {
            // The dark bars, 3 units longer and thicker, are made first so the red bars made after
            // them draw on top, leaving a 1.5 unit outline.
            Bar(cross, angle, length + 3, CrossThickness + 3, CrossEdge);
        }
        foreach (float angle in new float[] { 45, -45 })
        {
            Bar(cross, angle, length, CrossThickness, CrossColor);
        }
        return cross.gameObject;
    }

    private static void Bar(RectTransform parent, float angle, float length,
        float thickness, Color color)
    {
        GameObject go = new("Bar", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new(length, thickness);
        rect.localRotation = Quaternion.Euler(0, 0, angle);
        Image image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Stretches the new child over its parent, inset by the same margin on every side; an inset of
    /// 0 fills the parent.
    /// </summary>
    private static RectTransform Child(Transform parent, string name, float inset)
    {
        GameObject go = new(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new(inset, inset);
        rt.offsetMax = new(-inset, -inset);
        return rt;
    }

    internal static void ClearSession()
    {
        // Destroying the root also removes the buttons under it; resetting _root makes the next
        // Update in range build them again.
        if (_root) UnityEngine.Object.Destroy(_root.gameObject);
        _root = null;
        _anchorPanel = null;
        _protect = _highlight = null;
        _closest = null;
        _shown = 0;
    }

    private sealed class SpawnerButton(Image icon, GameObject cross, UITooltip tooltip)
    {
        internal Image Icon { get; } = icon;
        internal GameObject Cross { get; } = cross;
        internal UITooltip Tooltip { get; } = tooltip;
    }
}
