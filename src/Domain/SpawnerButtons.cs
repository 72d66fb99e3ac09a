/*
 * Drives a slide-out panel of two buttons beside the inventory's player panel for the closest
 * spawner in reach. Update finds that spawner and builds the panel through Create the first time
 * one is needed. It then eases the shared _shown value toward 1 or 0, positions the panel with
 * Place and refreshes each button's cross and tooltip through SetState. Clicks go to OnProtect and
 * OnHighlight, which act on the remembered _closest. All state lives in static fields, and
 * ClearSession destroys the panel and resets them so the next Update builds it afresh.
 */
using System;
using LanleRel.ProtectSpawnerFarms.Settings;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace LanleRel.ProtectSpawnerFarms.Domain;

// Client only. A small panel beside the inventory's player panel, holding the
// protect and the highlight buttons stacked at its middle. It slides in while
// a spawner is within reach and slides out when there is none.
internal static class SpawnerButtons
{
    // Sprite name used for the panel background, also looked for among the
    // repair panel's images.
    private const string FlapSprite = "woodpanel_flik";
    private const float ButtonSize = 52f;
    private const float ButtonGap = 8f;
    private const float Padding = 12f;
    private const float PanelGap = 2f; // gap to the player panel when shown
    private const float IconPadding = 7f;
    private const float SlideSeconds = 0.18f; // unscaled
    private const float CrossThickness = 4f;
    private const float CrossInset = 13f;
    private static readonly Color FallbackPanelTint = new Color(0.45f, 0.38f, 0.34f, 1f); // when no flap image is found
    private static readonly Color CrossColor = new Color(0.9f, 0.15f, 0.1f, 1f);
    private static readonly Color CrossEdge = new Color(0.1f, 0.05f, 0.03f, 0.85f);
    /// <summary>
    /// Scratch array that Place reuses for GetWorldCorners, so positioning allocates nothing; the
    /// corner order is bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    private static RectTransform _root;
    private static RectTransform _anchorPanel;
    private static SpawnerButton _protect;
    private static SpawnerButton _highlight;
    /// <summary>
    /// Last spawner found in reach, kept after it leaves reach so the panel keeps its tooltips and
    /// click target while sliding out.
    /// </summary>
    private static SpawnerRegistry.Spawner _closest;
    private static float _shown; // 0 hidden far right, 1 in place

    internal static void Update(InventoryGui gui)
    {
        Player player = Player.m_localPlayer;
        // Null when there is no local player or the inventory is closed, which sends the panel
        // toward hidden.
        SpawnerRegistry.Spawner closest = player && InventoryGui.IsVisible()
            ? SpawnerRegistry.Closest(player.transform.position, PluginConfig.ActionDistance.Value)
            : null;

        // Only a found spawner replaces _closest; a null keeps the previous one for the slide-out.
        if (closest != null) _closest = closest;

        if (!_root)
        {
            // The panel is built lazily the first time a spawner is in reach; if the player panel
            // can't be found, Create leaves _root null and the next call tries again.
            if (closest == null) return;
            Create(gui);
            if (!_root) return;
        }

        float target = closest != null ? 1f : 0f;
        // Steps by unscaled frame time over 0.18 s, so a full slide takes 0.18 s whatever the time
        // scale; at 60 frames per second each step is about 0.093.
        _shown = Mathf.MoveTowards(_shown, target, Time.unscaledDeltaTime / SlideSeconds);

        bool visible = _shown > 0f;
        // Activity changes only on a change of state: the panel stays active for the whole
        // slide-out and deactivates once _shown reaches exactly 0.
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
        if (!visible) return;

        Place();

        // Positioning runs even without a live spawner; only the button states wait for one.
        if (_closest == null || !_closest.IsAlive) return;

        // Rounded to whole units; with no local player the spawner's own position is used on both
        // sides, giving "0".
        string distance = Vector3.Distance(player ? player.transform.position : _closest.Position,
            _closest.Position).ToString("0");

        // The tooltip offers the opposite of the current state, e.g. unprotect while protected.
        bool protectedSpawner = SpawnerData.IsProtected(_closest.View.GetZDO());
        SetState(_protect, protectedSpawner, ButtonIcons.Shield,
            protectedSpawner ? Constants.Messages.UnprotectTooltipTopic : Constants.Messages.ProtectTooltipTopic,
            string.Format(protectedSpawner ? Constants.Messages.UnprotectTooltip : Constants.Messages.ProtectTooltip, _closest.Name, distance));

        bool highlighting = SpawnerHighlight.IsEnabled;
        SetState(_highlight, highlighting, ButtonIcons.Eye,
            highlighting ? Constants.Messages.StopHighlightTooltipTopic : Constants.Messages.HighlightTooltipTopic,
            string.Format(highlighting ? Constants.Messages.StopHighlightTooltip : Constants.Messages.HighlightTooltip, _closest.Name, distance));
    }

    private static void SetState(SpawnerButton button, bool on, Func<Sprite> icon, string topic, string text)
    {
        // The icon sprite is fetched once, the first time the button has none.
        if (!button.Icon.sprite) button.Icon.sprite = icon();
        // The cross shows exactly when on is false; this flips it only when it is in the wrong
        // state.
        if (button.Cross.activeSelf == on) button.Cross.SetActive(!on);

        // A button built without a tooltip prefab has a null Tooltip and skips this; unchanged
        // text isn't rewritten.
        if (!button.Tooltip || (button.Tooltip.m_topic == topic && button.Tooltip.m_text == text)) return;
        button.Tooltip.m_topic = topic;
        button.Tooltip.m_text = text;
    }

    // Eases the panel between just left of the player panel's left edge
    // (shown) and one panel width to the right of that edge (hidden).
    private static void Place()
    {
        if (!_anchorPanel) return;
        _anchorPanel.GetWorldCorners(Corners);
        // Midpoint of the anchor's left edge, from its bottom-left and top-left corners.
        Vector3 center = (Corners[0] + Corners[1]) / 2f;
        Vector3 local = _root.parent.InverseTransformPoint(center);

        // Smoothstep easing: _shown 0.25 gives 0.0625 × 2.5 ≈ 0.156 and 0.5 gives 0.5, so the
        // slide starts and ends slowly.
        float eased = _shown * _shown * (3f - 2f * _shown);
        // With the pivot on the panel's right edge, hidden puts the whole panel right of the
        // anchor's left edge, behind the player panel; open puts its right edge 2 units left of
        // that edge.
        float hidden = local.x + _root.rect.width;
        float open = local.x - PanelGap;
        _root.localPosition = new Vector3(Mathf.Lerp(hidden, open, eased), local.y, 0f);
    }

    private static void OnProtect()
    {
        // Checks again that the remembered spawner still exists, since a click can come while the
        // panel slides out with no spawner in reach.
        if (_closest != null && _closest.IsAlive) SpawnerProtection.Toggle(_closest);
    }

    private static void OnHighlight() => SpawnerHighlight.Toggle();

    private static void Create(InventoryGui gui)
    {
        _anchorPanel = PlayerPanel(gui);
        if (!_anchorPanel) return;

        GameObject holder = new GameObject("ProtectSpawnerFarms_Buttons", typeof(RectTransform));
        holder.transform.SetParent(_anchorPanel.parent, false);
        // Taking the anchor's sibling index moves the player panel one place later, so the new
        // panel draws underneath it and hides behind it when slid in.
        holder.transform.SetSiblingIndex(_anchorPanel.GetSiblingIndex());

        _root = (RectTransform)holder.transform;
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        // A right-middle pivot makes localPosition the panel's right edge, as Place expects.
        _root.pivot = new Vector2(1f, 0.5f);
        // 52 + 2 × 12 = 76 wide and 2 × 52 + 8 + 2 × 12 = 136 tall.
        _root.sizeDelta = new Vector2(ButtonSize + Padding * 2, ButtonSize * 2 + ButtonGap + Padding * 2);
        _root.localScale = Vector3.one;

        CreateBackground(gui, _root);

        // Button centres sit at +30 and −30; each is 52 tall, leaving the 8-unit gap between them
        // and 12 units of padding above and below.
        float step = (ButtonSize + ButtonGap) / 2f;
        _protect = CreateButton(gui, _root, "Protect", step, OnProtect);
        _highlight = CreateButton(gui, _root, "Highlight", -step, OnHighlight);

        _shown = 0f;
        // Starts hidden and inactive; Update reveals it over its next calls.
        holder.SetActive(false);
    }

    // The panel holding the player's name: the name text's ancestor that is a
    // direct child of the inventory root.
    private static RectTransform PlayerPanel(InventoryGui gui)
    {
        if (!gui.m_playerName) return null;

        Transform panel = gui.m_playerName.transform;
        while (panel.parent && panel.parent != gui.m_inventoryRoot) panel = panel.parent;

        // A null parent means the walk never reached the inventory root, so there is no panel.
        return panel.parent ? panel as RectTransform : null;
    }

    // A mirrored background behind the buttons, using the flap sprite and,
    // when found, the look of the repair panel's flap image.
    private static void CreateBackground(InventoryGui gui, RectTransform root)
    {
        RectTransform background = Child(root, "Background", 0f);
        // A negative x scale mirrors the flap sprite horizontally.
        background.localScale = new Vector3(-1f, 1f, 1f);
        Image image = background.gameObject.AddComponent<Image>();
        image.raycastTarget = true;

        Image flap = null;
        if (gui.m_repairPanel)
        {
            Image[] images = gui.m_repairPanel.GetComponentsInChildren<Image>(true);
            foreach (Image candidate in images)
            {
                // A prefix match here, while FindSprite needs the exact name.
                if (candidate.sprite && candidate.sprite.name.StartsWith(FlapSprite, StringComparison.Ordinal))
                {
                    flap = candidate;
                    break;
                }
            }
        }

        // Prefer the sprite found by name; fall back to the repair panel's flap.
        image.sprite = FindSprite(FlapSprite) ?? flap?.sprite;
        // Sliced only when the sprite defines borders, so it stretches to the panel without
        // distorting its edges.
        image.type = image.sprite && image.sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        image.color = flap ? flap.color : FallbackPanelTint;
        if (flap) image.material = flap.material;
    }

    private static Sprite FindSprite(string name)
    {
        Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        // Searches every loaded sprite, including ones not placed in the scene; the first exact
        // match wins.
        foreach (Sprite sprite in sprites) if (sprite.name == name) return sprite;
        return null;
    }

    private static SpawnerButton CreateButton(InventoryGui gui, RectTransform panel, string name,
        float y, UnityAction onClick)
    {
        GameObject holder;
        if (gui.m_tabCraft)
        {
            // A copy of the game's craft tab button, stripped of its children
            // and gamepad hints.
            holder = UnityEngine.Object.Instantiate(gui.m_tabCraft.gameObject, panel);
            // Destroy takes effect at the end of the frame, so removing children while looping
            // over them doesn't disturb the loop.
            foreach (Transform child in holder.transform) UnityEngine.Object.Destroy(child.gameObject);
            foreach (UIGamePad pad in holder.GetComponentsInChildren<UIGamePad>(true))
                UnityEngine.Object.Destroy(pad);
        }
        else
        {
            holder = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            holder.transform.SetParent(panel, false);
            holder.GetComponent<Image>().color = new Color(0.15f, 0.12f, 0.1f, 0.9f);
        }

        holder.name = name;
        // The copied tab may be inactive, so it is switched on.
        holder.SetActive(true);
        RectTransform rect = (RectTransform)holder.transform;

        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(ButtonSize, ButtonSize);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.localScale = Vector3.one;
        rect.localRotation = Quaternion.identity;

        Button button = holder.GetComponent<Button>();
        // Adds an Image only when the holder lacks one, copying the craft tab's target graphic
        // when there is one.
        if (!holder.TryGetComponent(out Image image))
        {
            image = holder.AddComponent<Image>();
            if (gui.m_tabCraft
                && gui.m_tabCraft.targetGraphic is Image source && source)
            {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
            }
            else
            {
                image.color = new Color(0.15f, 0.12f, 0.1f, 0.9f);
            }
        }

        button.targetGraphic = image;
        // A fresh event replaces any listeners copied with the craft tab, so a click runs only
        // onClick.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);
        button.interactable = true;

        // The icon layer, ignoring raycasts.
        RectTransform icon = Child(holder.transform, "Icon", IconPadding);
        Image iconImage = icon.gameObject.AddComponent<Image>();
        iconImage.preserveAspect = true;
        iconImage.raycastTarget = false;

        GameObject cross = CreateCross(holder.transform);

        // Borrows the craft button's tooltip prefab; without one the button
        // has no tooltip.
        if (!holder.TryGetComponent(out UITooltip tooltip)) tooltip = holder.AddComponent<UITooltip>();
        UITooltip craftTip = gui.m_craftButton ? gui.m_craftButton.GetComponent<UITooltip>() : null;
        // Keeps a prefab the copy already had and fills one in from the craft button only when
        // missing.
        if (craftTip && !tooltip.m_tooltipPrefab) tooltip.m_tooltipPrefab = craftTip.m_tooltipPrefab;

        // A tooltip without a prefab is passed as null, which SetState treats as no tooltip.
        return new SpawnerButton(iconImage, cross, tooltip.m_tooltipPrefab ? tooltip : null);
    }

    // A red X over the icon: two diagonal red bars, each drawn over a wider
    // dark bar as its outline.
    private static GameObject CreateCross(Transform button)
    {
        // An inset of 13 leaves a 26-unit square inside the 52-unit button.
        RectTransform cross = Child(button, "Cross", CrossInset);

        const float baseLength = 36.66f;
        foreach (float angle in new float[] { 45f, -45f })
            Bar(cross, angle, baseLength + 3f, CrossThickness + 3f, CrossEdge);
        foreach (float angle in new float[] { 45f, -45f })
            Bar(cross, angle, baseLength, CrossThickness, CrossColor);

        return cross.gameObject;
    }

    private static void Bar(RectTransform parent, float angle, float length, float thickness, Color color)
    {
        GameObject holder = new GameObject("Bar", typeof(RectTransform), typeof(Image));
        holder.transform.SetParent(parent, false);

        RectTransform rect = (RectTransform)holder.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(length, thickness);
        rect.localRotation = Quaternion.Euler(0f, 0f, angle);

        Image image = holder.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    // A stretching layer covering its parent by the given inset.
    private static RectTransform Child(Transform parent, string name, float inset)
    {
        GameObject holder = new GameObject(name, typeof(RectTransform));
        holder.transform.SetParent(parent, false);

        RectTransform rect = (RectTransform)holder.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Positive min and negative max offsets shrink the stretched rect by the inset on every
        // side.
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
        return rect;
    }

    internal static void ClearSession()
    {
        // Destroying the root also destroys the buttons, background and crosses beneath it.
        if (_root) UnityEngine.Object.Destroy(_root.gameObject);
        _root = null;
        _anchorPanel = null;
        _protect = null;
        _highlight = null;
        _closest = null;
        // Resetting _shown makes the next build slide in from hidden.
        _shown = 0f;
    }

    // One button's parts: the icon, and a red cross (two diagonal bars) over it
    // shown while that icon's feature is off.
    private sealed class SpawnerButton
    {
        public SpawnerButton(Image icon, GameObject cross, UITooltip tooltip)
        {
            Icon = icon;
            Cross = cross;
            Tooltip = tooltip;
        }

        internal Image Icon { get; }
        internal GameObject Cross { get; }
        internal UITooltip Tooltip { get; }
    }
}
