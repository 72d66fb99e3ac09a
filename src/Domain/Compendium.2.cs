/*
 * Builds the rich-text "Protected spawners" page and keeps clickable buttons lined up over its
 * invisible link spans. BuildText refills _targets, and each entry's link id is "psf:" plus that
 * entry's index in _targets. UpdateButtons reads the laid-out link geometry from the dialog's text
 * area and maps each id back to _targets. It places the button with the same index over that link.
 * A click stores the target in _pending and hides the inventory, and Update pins it on the minimap
 * once the inventory is gone, so buttons only line up with the page when BuildText ran for the
 * text being shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
  // The "Protected spawners" page of the texts dialog: one entry per protected spawner, nearest
  // first, each with a "Show on map" button laid over an invisible link in the page's text.
  internal static class Compendium
  {
    /// <summary>
    /// UpdateButtons accepts only link ids starting with this prefix and parses the remainder as an
    /// index into _targets.
    /// </summary>
    private const string LinkPrefix = "psf:";
    private const string NameColor = "#ffd27f";
    private const string DateColor = "#9fd8ff";
    private const string FadedColor = "#a0a0a0";
    private const string PlaceColor = "#e8d9b0";

    /// <summary>
    /// Added to the link's size, so a 200 by 20 link gets a 228 by 30 button.
    /// </summary>
    private static readonly Vector2 ButtonPadding = new Vector2(28f, 10f);
    /// <summary>
    /// Shifts the button's centre from the link's centre, here 18 right and 8 down in the text
    /// area's local space.
    /// </summary>
    private static readonly Vector2 ButtonOffset = new Vector2(18f, -8f);
    /// <summary>
    /// Filled in page order by BuildText, so a target's index is both its link number and its
    /// button's index in _buttons.
    /// </summary>
    private static readonly List<MapTarget> _targets = new List<MapTarget>();
    private static readonly List<GameObject> _buttons = new List<GameObject>();
    /// <summary>
    /// Cleared and refilled on every UpdateButtons call with each accepted link's target index and
    /// local bounds.
    /// </summary>
    private static readonly List<(int target, Vector2 min, Vector2 max)> _spots = new List<(int target, Vector2 min, Vector2 max)>();
    /// <summary>
    /// Set by ShowOnMap and consumed once by Update.
    /// </summary>
    private static MapTarget? _pending;

    internal static string Topic => "Protected spawners";

    internal static string BuildText()
    {
      // Clearing first makes link numbers start at 0 again, matching the indices the new entries
      // get.
      _targets.Clear();
      var text = new StringBuilder(1024);
      text.Append("<color=#c8c8c8>").Append(SharingLine()).Append("</color>\n\n");

      // Null without a local player; distances are then left out and every entry sorts with key 0,
      // so the store's order is kept.
      var me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : (Vector3?)null;
      var shown = ProtectionStore.Current.Protected
        .Select(record =>
        {
          // Records whose key does not parse become a default tuple with a null record, which the
          // Where below drops.
          if (!SpawnerKey.TryParse(record.Key, out var prefab, out var x, out var y, out var z))
          {
            return default((SpawnerRecord record, string prefab, Vector3 position));
          }

          return (record, prefab, position: new Vector3(x, y, z));
        })
        .Where(entry => entry.record is not null)
        .OrderBy(entry => me.HasValue ? Vector3.Distance(me.Value, entry.position) : 0f)
        .ToList();

      if (shown.Count == 0)
      {
        text.Append("No spawners are protected in this world yet. Open your inventory next to a spawner and click the shield.");
        return text.ToString();
      }

      text.Append(string.Format("{0} protected, nearest first.", shown.Count)).Append("\n\n");
      foreach (var entry in shown)
      {
        var record = entry.record;
        var name = SpawnerRegistry.NameOf(entry.prefab);
        text.Append("<color=orange>").Append(name).Append("</color>");
        if (me.HasValue)
        {
          // Distance is rounded to whole metres, so 12.6 shows as "13 m".
          text.Append("  -  " + Colored(PlaceColor, Vector3.Distance(me.Value, entry.position).ToString("0") + " m") + " away");
        }

        text.Append('\n');
        text.Append(string.Format("Protected by {0} {1}", Who(record.ProtectedBy), When(record.ProtectedAt))).Append('\n');
        // A non-positive timestamp is treated as never having happened.
        text.Append(record.LastGuarded > 0
          ? string.Format("Last guarded {0} by {1}", When(record.LastGuarded), Who(record.GuardedBy))
          : "Not guarded yet").Append('\n');
        text.Append(record.LastBlocked > 0
          ? string.Format("Last blocked a hit {0}", When(record.LastBlocked))
          : "No hits blocked yet").Append('\n');

        // Invariant culture keeps the label's digits independent of the user's locale; the
        // coordinates are x and z, the horizontal plane.
        var label = string.Format(CultureInfo.InvariantCulture, "Show on map ({0:0}, {1:0})", entry.position.x, entry.position.z);
        // The id uses _targets.Count before the Add below, which equals this entry's index; alpha
        // #00 makes the label invisible while still laying out the glyphs that give the button its
        // bounds.
        text.Append("<size=120%><link=\"").Append(LinkPrefix).Append(_targets.Count).Append("\"><alpha=#00>   ")
          .Append(label)
          .Append("   </link><alpha=#FF></size>\n\n");
        _targets.Add(new MapTarget(entry.position, name, label));
      }

      text.Append("<alpha=#00>.<alpha=#FF>");
      return text.ToString();
    }

    // Lays a button over each "Show on map" link of the page currently shown; any other topic
    // gets none.
    internal static void UpdateButtons(TextsDialog dialog)
    {
      var area = dialog.m_textArea;
      var topic = dialog.m_textAreaTopic;
      if (!area || !topic)
      {
        return;
      }

      // Identifies the page by its topic header; switching to another topic destroys any existing
      // buttons.
      if (topic.text != Topic)
      {
        if (_buttons.Count > 0)
        {
          ClearButtons();
        }

        return;
      }

      var info = area.textInfo;
      _spots.Clear();
      var width = 0f;
      for (var index = 0; info != null && index < info.linkCount; index++)
      {
        var link = info.linkInfo[index];
        var id = link.GetLinkID();
        // Skips links that are not ours, ids that do not parse, indices outside the current
        // _targets, and links without visible extent.
        if (id is null || !id.StartsWith(LinkPrefix, StringComparison.Ordinal) ||
            !int.TryParse(id.Substring(LinkPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var target) ||
            target < 0 || target >= _targets.Count || !TryGetBounds(info, link, out var min, out var max))
        {
          continue;
        }

        _spots.Add((target, min, max));
        // The widest link sets one shared width, so every button starts at its own left edge and
        // spans the same width.
        width = Math.Max(width, max.x - min.x);
      }

      var used = 0;
      foreach (var (target, min, max) in _spots)
      {
        // Buttons are created lazily up to this index, and each captures its own index for its
        // click; if creation fails the call returns and later spots stay unplaced.
        while (_buttons.Count <= target)
        {
          var created = CreateButton(area, _buttons.Count);
          if (!created)
          {
            return;
          }

          _buttons.Add(created);
        }

        Place(_buttons[target], min, new Vector2(min.x + width, max.y), _targets[target].Label);
        used = Math.Max(used, target + 1);
      }

      // Buttons past the highest index placed are hidden rather than destroyed, so they can be
      // reused later.
      for (var index = 0; index < _buttons.Count; index++)
      {
        if (index >= used && _buttons[index] && _buttons[index].activeSelf)
        {
          _buttons[index].SetActive(false);
        }
      }
    }

    private static bool TryGetBounds(TMP_TextInfo info, TMP_LinkInfo link, out Vector2 min, out Vector2 max)
    {
      // Starting inverted lets the first character set both corners.
      min = new Vector2(float.MaxValue, float.MaxValue);
      max = new Vector2(float.MinValue, float.MinValue);
      // Clamped to the laid-out characters, so a link running past characterCount only measures
      // what exists.
      var last = Math.Min(link.linkTextfirstCharacterIndex + link.linkTextLength, info.characterCount);
      for (var index = Math.Max(0, link.linkTextfirstCharacterIndex); index < last; index++)
      {
        var character = info.characterInfo[index];
        // Horizontal extent comes from origin to xAdvance and vertical extent from descender to
        // ascender.
        min = Vector2.Min(min, new Vector2(character.origin, character.descender));
        max = Vector2.Max(max, new Vector2(character.xAdvance, character.ascender));
      }

      // False for an empty range or a span with no area.
      return max.x > min.x && max.y > min.y;
    }

    private static void Place(GameObject button, Vector2 min, Vector2 max, string label)
    {
      var text = button.GetComponentInChildren<TMP_Text>();
      if (text && text.text != label)
      {
        text.text = label;
      }

      var rect = (RectTransform)button.transform;
      var size = max - min + ButtonPadding;
      // Works as a centre only because CreateButton puts the pivot at the middle.
      var position = (Vector3)((min + max) / 2f + ButtonOffset);
      if (rect.sizeDelta != size)
      {
        rect.sizeDelta = size;
      }

      if (rect.localPosition != position)
      {
        rect.localPosition = position;
      }

      if (!button.activeSelf)
      {
        button.SetActive(true);
      }
    }

    // A copy of the inventory's craft button, so it carries the game's look.
    private static GameObject CreateButton(TMP_Text area, int index)
    {
      var craft = InventoryGui.instance ? InventoryGui.instance.m_craftButton : null;
      if (!craft)
      {
        return null;
      }

      var button = Object.Instantiate(craft.gameObject, area.transform);
      button.name = "ProtectSpawnerFarms_ShowOnMap";
      // The copy keeps the craft button's look without the gamepad and tooltip components it
      // carried.
      foreach (var gamePad in button.GetComponentsInChildren<UIGamePad>(true))
      {
        Object.Destroy(gamePad);
      }

      foreach (var tooltip in button.GetComponentsInChildren<UITooltip>(true))
      {
        Object.Destroy(tooltip);
      }

      var rect = (RectTransform)button.transform;
      // A centred pivot and anchors make localPosition the button's centre, which Place relies on.
      rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
      rect.localRotation = Quaternion.identity;
      rect.localScale = Vector3.one;
      // One visible label that shrinks to fit.
      var labels = button.GetComponentsInChildren<TMP_Text>(true);
      for (var label = 0; label < labels.Length; label++)
      {
        if (label > 0)
        {
          labels[label].gameObject.SetActive(false);
          continue;
        }

        labels[0].enableAutoSizing = true;
        labels[0].fontSizeMin = 10f;
        labels[0].fontSizeMax = area.fontSize;
      }

      var selectable = button.GetComponent<Button>();
      // A fresh event drops any listeners copied from the craft button.
      selectable.onClick = new Button.ButtonClickedEvent();
      selectable.onClick.AddListener(() => ShowOnMap(index));
      selectable.interactable = true;

      // Stays hidden until Place first activates it.
      button.SetActive(false);
      return button;
    }

    private static void ClearButtons()
    {
      foreach (var button in _buttons)
      {
        if (button)
        {
          Object.Destroy(button);
        }
      }

      _buttons.Clear();
    }

    // Remembers the clicked entry and closes the inventory; the pin is placed in Update.
    private static void ShowOnMap(int index)
    {
      // Guards against an index left over from an older page whose _targets held more entries.
      if (index < 0 || index >= _targets.Count)
      {
        return;
      }

      _pending = _targets[index];
      if (InventoryGui.instance)
      {
        InventoryGui.instance.Hide();
      }
    }

    /// Once the inventory is closed, marks the chosen spawner on the map.
    internal static void Update()
    {
      // Waits while the inventory is still visible.
      if (!_pending.HasValue || InventoryGui.IsVisible())
      {
        return;
      }

      var target = _pending.Value;
      // Cleared before pinning, so one click places at most one pin.
      _pending = null;
      if (Minimap.instance && Player.m_localPlayer)
      {
        Minimap.instance.DiscoverLocation(target.Position, Minimap.PinType.Icon3, target.Name, true);
      }
    }

    internal static void ClearSession()
    {
      _targets.Clear();
      ClearButtons();
      _pending = null;
    }

    private static string SharingLine()
    {
      // Host mode only counts as shared when the world is dedicated, has peers or is an open
      // server.
      switch (ProtectionStore.Mode)
      {
        case ShareMode.Server:
          return "Kept by the server and shared with everyone who has the mod.";
        case ShareMode.Players:
          return "Saved on this computer and shared with other players who have the mod while you play together.";
        case ShareMode.Host when ZNet.instance && (ZNet.instance.IsDedicated() || ZNet.instance.GetPeers().Count > 0 || ZNet.m_openServer):
          return "Saved with this world and shared with players who join with the mod.";
        default:
          return "Saved on this computer for this world.";
      }
    }

    private static string Who(string name)
    {
      // A null or empty protector shows as a faded "someone".
      return string.IsNullOrEmpty(name) ? Colored(FadedColor, "someone") : Colored(NameColor, name);
    }

    private static string When(long ticks)
    {
      // Non-positive ticks show as an unknown time; otherwise TimeAgo formats them against the
      // current UTC ticks.
      return ticks > 0 ? Colored(DateColor, TimeAgo.Format(ticks, DateTime.UtcNow.Ticks)) : Colored(FadedColor, "at an unknown time");
    }

    private static string Colored(string color, string text)
    {
      return "<color=" + color + ">" + text + "</color>";
    }

    /// <summary>
    /// Holds what a click needs: the pin's position and name, and the button's label.
    /// </summary>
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

      internal string Label { get; }
    }
  }
}
