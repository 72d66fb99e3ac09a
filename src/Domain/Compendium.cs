using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// A Compendium topic that lists the protected spawners with their stats and a button
/// under each one that marks the spot on the map. The button is a copy of the inventory's
/// craft button, placed over an invisible link in the text, whose position and size are
/// read out of the laid out text geometry on every update.
internal static class Compendium
{
    /// <summary>
    /// UpdateButtons compares the dialog's topic text with this string to decide whether buttons
    /// belong on screen.
    /// </summary>
    internal static string Topic => Constants.Messages.CompendiumTopic;

    /// <summary>
    /// Link ids are this prefix plus an index into Targets. The same index picks the button in
    /// Buttons.
    /// </summary>
    private const string LinkPrefix = "psf:";

    // Colours for the parts of each row, set through rich text tags.
    private const string NameColor = "#ffd27f";
    private const string DateColor = "#9fd8ff";
    private const string FadedColor = "#a0a0a0";
    private const string PlaceColor = "#e8d9b0";

    private static readonly Vector2 ButtonPadding = new Vector2(28, 10);
    private static readonly Vector2 ButtonOffset = new Vector2(18, -8);

    private static readonly List<MapTarget> Targets = new List<MapTarget>();
    private static readonly List<GameObject> Buttons = new List<GameObject>();
    private static readonly List<(int index, Vector2 min, Vector2 max)> Spots = new List<(int, Vector2, Vector2)>();
    /// <summary>
    /// Set on click and consumed by Update once the inventory is hidden.
    /// </summary>
    private static MapTarget? _pending;

    private readonly struct MapTarget
    {
        public MapTarget(Vector3 position, string name, string label)
        {
            Position = position;
            Name = name;
            Label = label;
        }

        internal Vector3 Position { get; }
        internal string Name { get; }

        /// What the button says, so you always know whose spot it opens.
        internal string Label { get; }
    }

    internal static string BuildText()
    {
        // Clearing restarts link numbering at 0, so the ids match this text only.
        Targets.Clear();
        var text = new StringBuilder(1024);
        text.Append("<color=#c8c8c8>").Append(SharingLine()).Append("</color>\n\n");

        var player = Player.m_localPlayer ? (Vector3?)Player.m_localPlayer.transform.position : null;
        // Keys that don't parse become default with a null record and are dropped. Without a
        // player every distance is 0, and the stable sort keeps the list order.
        var protectedSpawners = ProtectedSpawners.All
            .Select(record => SpawnerKey.TryParse(record.Key, out var prefab, out var x, out var y, out var z)
                ? (record, key: prefab, place: new Vector3(x, y, z))
                : default)
            .Where(entry => entry.record != null)
            .OrderBy(entry => player.HasValue ? Vector3.Distance(player.Value, entry.place) : 0f)
            .ToList();

        if (protectedSpawners.Count == 0)
        {
            text.Append(Constants.Messages.CompendiumEmpty);
            return text.ToString();
        }

        text.Append(string.Format(Constants.Messages.CompendiumCount, protectedSpawners.Count)).Append("\n\n");
        foreach (var (record, key, place) in protectedSpawners)
        {
            var name = SpawnerRegistry.NameOf(key);
            text.Append("<color=orange>").Append(name).Append("</color>");
            if (player.HasValue)
                text.Append(string.Format(Constants.Messages.CompendiumDistance,
                    Colored(PlaceColor, Vector3.Distance(player.Value, place).ToString("0") + " m")));
            text.Append('\n');
            text.Append(string.Format(Constants.Messages.CompendiumProtectedBy, Who(record.ProtectedBy), When(record.ProtectedAt))).Append('\n');
            text.Append(record.LastGuarded > 0
                ? string.Format(Constants.Messages.CompendiumLastGuarded, When(record.LastGuarded), Who(record.GuardedBy))
                : Constants.Messages.CompendiumNeverGuarded).Append('\n');
            text.Append(record.LastBlocked > 0
                ? string.Format(Constants.Messages.CompendiumLastBlocked, When(record.LastBlocked))
                : Constants.Messages.CompendiumNeverBlocked).Append('\n');

            // One invisible link per row, holding the button's label, so the button can be
            // laid over the spot the text keeps for it. The label names the rounded
            // coordinates, so the button always names the spot it opens.
            var label = string.Format(CultureInfo.InvariantCulture, Constants.Messages.CompendiumShowOnMap, place.x, place.z);
            // The id is read before the Add below, so it equals the index of this row's target.
            text.Append("<size=120%><link=\"").Append(LinkPrefix).Append(Targets.Count)
                .Append("\"><alpha=#00>   ").Append(label)
                .Append("   </link><alpha=#FF></size>\n\n"); // keep the next row below the button
            Targets.Add(new MapTarget(place, name, label));
        }

        // Dialog text is a bounded ScrollRect, so without this the last row stops short
        // of the bottom of the page.
        text.Append("<alpha=#00>.<alpha=#FF>");
        return text.ToString();
    }

    private static string SharingLine()
    {
        switch (ProtectedSpawners.Mode)
        {
            case ShareMode.Server:
                return Constants.Messages.CompendiumSharedByServer;
            case ShareMode.Players:
                return Constants.Messages.CompendiumSeenNearby;
            case ShareMode.Host:
                // The join hint only shows when others can actually be connected: a dedicated
                // server, existing peers, or an open server.
                return ZNet.instance && (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0 || ZNet.m_openServer)
                    ? Constants.Messages.CompendiumHosted
                    : Constants.Messages.CompendiumLocal;
            default:
                return Constants.Messages.CompendiumLocal;
        }
    }

    private static string Who(string name)
    {
        return string.IsNullOrEmpty(name) ? Colored(FadedColor, Constants.Messages.CompendiumUnknownPlayer) : Colored(NameColor, name);
    }

    private static string When(long ticks)
    {
        // Ticks of zero or less count as unknown.
        return ticks > 0 ? Colored(DateColor, TimeAgo.Format(ticks, DateTime.UtcNow.Ticks)) : Colored(FadedColor, Constants.Messages.CompendiumUnknownTime);
    }

    private static string Colored(string color, string text)
    {
        return $"<color={color}>{text}</color>";
    }

    internal static void UpdateButtons(TextsDialog dialog)
    {
        var area = dialog.m_textArea;
        var topic = dialog.m_textAreaTopic;
        if (!area || !topic)
            return;

        // On another topic, destroy the buttons so none stay over that text.
        if (topic.text != Topic)
        {
            if (Buttons.Count > 0)
                ClearButtons();
            return;
        }

        var info = area.textInfo;
        Spots.Clear();
        // Every button gets the widest link's width so they line up.
        var width = 0f;
        for (var linkIndex = 0; info != null && linkIndex < info.linkCount; linkIndex++)
        {
            var link = info.linkInfo[linkIndex];
            var id = link.GetLinkID();
            // Skips foreign links and indexes that no longer match Targets.
            if (id == null || !id.StartsWith(LinkPrefix, StringComparison.Ordinal) ||
                !int.TryParse(id.Substring(LinkPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out var index) || index < 0 || index >= Targets.Count)
                continue;

            // The text geometry is in the text's local space, and the button is a child of
            // the text, so its rect takes the same units.
            if (!TryGetBounds(info, link, out var min, out var max))
                continue;
            Spots.Add((index, min, max));
            width = Math.Max(width, max.x - min.x);
        }

        var used = 0;
        foreach (var (index, min, max) in Spots)
        {
            // Buttons are created on demand up to the needed index. Without the craft button, this
            // update stops and the next one tries again.
            while (Buttons.Count <= index)
            {
                var created = CreateButton(area, Buttons.Count);
                if (!created)
                    return;
                Buttons.Add(created);
            }
            Place(Buttons[index], min, new Vector2(min.x + width, max.y), Targets[index].Label);
            // Buttons past the highest placed index are hidden, not destroyed, and get reused.
            used = Math.Max(used, index + 1);
        }

        for (var index = 0; index < Buttons.Count; index++)
            if (index >= used && Buttons[index] && Buttons[index].activeSelf)
                Buttons[index].SetActive(false);
    }

    /// The bounds of the link's characters in the text's local space.
    private static bool TryGetBounds(TMP_TextInfo info, TMP_LinkInfo link, out Vector2 min, out Vector2 max)
    {
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        // Clamps the range to the laid out characters.
        var end = Math.Min(link.linkTextfirstCharacterIndex + link.linkTextLength, info.characterCount);
        for (var i = Math.Max(0, link.linkTextfirstCharacterIndex); i < end; i++)
        {
            var glyph = info.characterInfo[i];
            min = Vector2.Min(min, new Vector2(glyph.origin, glyph.descender));
            max = Vector2.Max(max, new Vector2(glyph.xAdvance, glyph.ascender));
        }
        // With no glyphs in range, min stays at MaxValue and this is false.
        return max.x > min.x && max.y > min.y;
    }

    private static void Place(GameObject button, Vector2 min, Vector2 max, string label)
    {
        var text = button.GetComponentInChildren<TMP_Text>();
        // This runs every update, so values are written only when they differ.
        if (text && text.text != label)
            text.text = label;

        // The rect covers the given area plus padding, nudged by the offset.
        var rect = (RectTransform)button.transform;
        var size = max - min + ButtonPadding;
        // For min (0,0) and max (100,20), the size is (128,30) and the centre is (50,10) + (18,-8)
        // = (68,2).
        var position = (Vector3)((min + max) / 2f + ButtonOffset);
        if (rect.sizeDelta != size) rect.sizeDelta = size;
        if (rect.localPosition != position) rect.localPosition = position;
        if (!button.activeSelf) button.SetActive(true);
    }

    private static GameObject CreateButton(TMP_Text area, int index)
    {
        var source = InventoryGui.instance ? InventoryGui.instance.m_craftButton : null;
        if (!source)
            return null;

        var button = UnityEngine.Object.Instantiate(source.gameObject, area.transform);
        button.name = "ProtectSpawnerFarms_ShowOnMap";
        foreach (var pad in button.GetComponentsInChildren<UIGamePad>(true))
            UnityEngine.Object.Destroy(pad);
        foreach (var tooltip in button.GetComponentsInChildren<UITooltip>(true))
            UnityEngine.Object.Destroy(tooltip);

        var rect = (RectTransform)button.transform;
        // A centred pivot and anchors make localPosition the rect's centre, which is what Place
        // sets.
        var pivot = new Vector2(0.5f, 0.5f);
        rect.pivot = pivot;
        rect.anchorMin = rect.anchorMax = pivot;
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;

        var texts = button.GetComponentsInChildren<TMP_Text>(true);
        for (var i = 0; i < texts.Length; i++)
        {
            // Only the first text is kept, for the label. Any other texts are hidden.
            if (i > 0)
            {
                texts[i].gameObject.SetActive(false);
                continue;
            }
            // Let the label fit the row instead of clipping the coordinates.
            texts[0].enableAutoSizing = true;
            texts[0].fontSizeMin = 10f;
            texts[0].fontSizeMax = area.fontSize;
        }

        var clickable = button.GetComponent<Button>();
        // A fresh event drops every listener copied from the craft button.
        clickable.onClick = new Button.ButtonClickedEvent();
        // The index is captured per button and looked up in Targets on click.
        clickable.onClick.AddListener(() => ShowOnMap(index));
        clickable.interactable = true;
        button.SetActive(false);
        return button;
    }

    private static void ClearButtons()
    {
        foreach (var button in Buttons)
            if (button)
                UnityEngine.Object.Destroy(button);
        Buttons.Clear();
    }

    private static void ShowOnMap(int index)
    {
        if (index < 0 || index >= Targets.Count)
            return;

        // The inventory closes first. The pin is placed in Update after it is gone.
        _pending = Targets[index];
        if (InventoryGui.instance)
            InventoryGui.instance.Hide();
    }

    /// Runs once the inventory is closed, and marks the chosen spot on the map and shows it there.
    internal static void Update()
    {
        if (!_pending.HasValue || InventoryGui.IsVisible())
            return;

        var target = _pending.Value;
        // Cleared before placing, so this runs once. Without a map or a player, the target is
        // dropped.
        _pending = null;
        if (Minimap.instance && Player.m_localPlayer)
            Minimap.instance.DiscoverLocation(target.Position, Minimap.PinType.Icon3, target.Name, true);
    }

    internal static void ClearSession()
    {
        Targets.Clear();
        ClearButtons();
        _pending = null;
    }
}
