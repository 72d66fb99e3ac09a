/*
 * Turns one text line at a time into an action in the running game. Some commands act as a player
 * would: spawn, move, hit, open the inventory or click a button. Others print what the game would
 * show: objects, hover text, buttons, compendium topics, map pins, status effects, camera draws or
 * an object tree, each as tagged console lines. Run splits the line, dispatches on its first word,
 * and reports missing arguments, bad numbers and failed lookups as one printed line. Only "quit"
 * makes Run return false. The only shared state is the deadline set by "wait", which Waiting
 * checks against the caller's clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GameHost;

/// <summary>The host's commands: what a player would do, and what the game would show.</summary>
public sealed class Commands
{
    private readonly Options m_options;
    /// <summary>
    /// Deadline in the caller's clock seconds before which Waiting is true. It starts at 0, so
    /// nothing waits until a wait command has run.
    /// </summary>
    private double m_waitUntil;

    public Commands(Options options) => m_options = options;

    public bool Waiting(double now) => now < m_waitUntil;

    /// <summary>Runs one command; false means quit.</summary>
    public bool Run(string line, double now)
    {
        // Runs of spaces count as one separator because empty entries are dropped, e.g. "goto  1 2
        // 3" still gives four words.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines, and lines whose first word starts with #, are comments and keep the host
        // running.
        if (words.Length == 0 || words[0].StartsWith('#')) return true;
        try
        {
            switch (words[0])
            {
                // spawn needs a name and three numbers. Too few words index past the array, and
                // the catch below reports that as an IndexOutOfRangeException.
                case "spawn": Spawn(words[1], Position(words, 2)); break;
                case "goto": LocalPlayer().transform.position = Position(words, 1); break;
                case "objects": Objects(); break;
                // With no argument, the hit deals 50.
                case "hit": Hit(words.Length > 1 ? Number(words[1]) : 50f); break;
                case "hover": Hover(); break;
                case "inventory": Inventory(words[1]); break;
                case "buttons": Buttons(); break;
                // click and topic take the whole line rather than the split words, so names that
                // contain spaces survive.
                case "click": Click(line); break;
                case "compendium": Compendium(); break;
                // Everything after the first space, trimmed. With no space, IndexOf gives -1, so
                // the bare line "topic" becomes the name "topic".
                case "topic": Topic(line.Substring(line.IndexOf(' ') + 1).Trim()); break;
                case "map": Map(); break;
                case "status": Status(); break;
                case "camera": CameraDraws(); break;
                // The tree starts at the nearest live networked object of any kind that is not a
                // player.
                case "tree": Tree(Nearest<ZNetView>(v => true).transform, 0); break;
                // Sets an absolute deadline, e.g. at now 12.5, "wait 2" keeps Waiting true until
                // 14.5.
                case "wait": m_waitUntil = now + Number(words[1]); break;
                case "disconnect": Disconnect(); break;
                case "quit": return false;
                default: Console.WriteLine($"[host] unknown command {words[0]}"); break;
            }
        }
        catch (Exception error) when (error is IndexOutOfRangeException or FormatException or InvalidOperationException)
        {
            // Only these three exception kinds are printed here; any other exception leaves Run
            // and reaches the caller.
            Console.WriteLine($"[host] {line}: {error.Message}");
        }
        return true;
    }

    /// <summary>
    /// The invariant culture makes the dot the decimal mark on every machine.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads three numbers starting at words[first] as x, y, z, e.g. "spawn Boar 1 2 3" with first
    /// 2 gives (1, 2, 3).
    /// </summary>
    private static Vector3 Position(string[] words, int first) => new(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));

    /// <summary>
    /// Unity's bool test on an object treats a destroyed player as missing too, so this throws
    /// rather than return a dead player.
    /// </summary>
    private static Player LocalPlayer() => Player.m_localPlayer ? Player.m_localPlayer : throw new InvalidOperationException("no local player");

    private static void Spawn(string prefabName, Vector3 position)
    {
        // With no ZNetScene, prefab stays null and the next line reports it just like an unknown
        // name.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (!prefab) throw new InvalidOperationException($"no prefab {prefabName}");
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        // When GetZDO gives null, the id prints as empty.
        Console.WriteLine($"[host] spawned {prefabName} {spawned.GetComponent<ZNetView>().GetZDO()?.m_uid} at {Utils.Show(position)}");
    }

    /// <summary>Who owns what: this peer, the players whose characters are known, or the server.</summary>
    private static string OwnerName(long uid)
    {
        // This check comes first, so this peer's own id is labelled even when it also owns a
        // player character.
        if (uid == ZDOMan.GetSessionID()) return $"{Self()} (this peer)";
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            // A ZDO with a nonzero player id is a player character. The first such ZDO owned by
            // uid supplies the owner's name. Every call scans all ZDOs.
            if (zdo.GetOwner() == uid && zdo.GetLong(ZDOVars.s_playerID) != 0L) return zdo.GetString(ZDOVars.s_playerName);
        }
        // Otherwise the server peer is labelled "server" and any other owner is shown as its raw
        // id in invariant digits.
        return uid == ZRoutedRpc.instance.GetServerPeerID() ? "server" : uid.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A dedicated server has no player profile, so it names itself "server".
    /// </summary>
    private static string Self() => ZNet.instance.IsDedicated() ? "server" : Game.instance.GetPlayerProfile().GetName();

    private static void Objects()
    {
        if (ZDOMan.instance == null) throw new InvalidOperationException("not in a world");
        // Sorting by the uid's user part and then its counter lists objects in the same order on
        // every dump.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.OrderBy(z => z.m_uid.UserID).ThenBy(z => z.m_uid.ID))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // Health is shown only when the prefab has a Destructible. A ZDO with no stored health
            // falls back to the prefab's m_health, formatted with up to two decimals, e.g. 40
            // prints "40" and 12.5 prints "12.5".
            string health = prefab && prefab.TryGetComponent(out Destructible destructible)
                ? zdo.GetFloat(ZDOVars.s_health, destructible.m_health).ToString("0.##", CultureInfo.InvariantCulture)
                : "-";
            Console.WriteLine($"[object] {zdo.m_uid} {(prefab ? prefab.name : "?")} at {Utils.Show(zdo.GetPosition())} health {health} owner {OwnerName(zdo.GetOwner())}");
        }
    }

    /// <summary>The nearest live networked object (to the local player) with the component.</summary>
    private static T Nearest<T>(Func<T, bool> filter) where T : Component
    {
        Vector3 from = LocalPlayer().transform.position;
        // FindObjectsOfTypeAll also returns inactive objects, so only active-in-hierarchy
        // components are kept. Each must also have a ZNetView that reports valid and must not sit
        // on a Player. Equal distances keep the order FindObjectsOfTypeAll gave.
        return Resources.FindObjectsOfTypeAll<T>()
            .Where(c => c.gameObject.activeInHierarchy && c.GetComponent<ZNetView>() is { } view && view.IsValid() && !c.GetComponent<Player>() && filter(c))
            .OrderBy(c => Vector3.Distance(from, c.transform.position))
            .FirstOrDefault() ?? throw new InvalidOperationException($"no {typeof(T).Name} nearby");
    }

    private static void Hit(float damage)
    {
        Destructible target = Nearest<Destructible>(d => true);
        Console.WriteLine($"[host] hitting {Utils.GetPrefabName(target.gameObject)} at {Utils.Show(target.transform.position)} for {damage}");
        // The hit point is set one unit above the target's origin.
        target.Damage(new HitData { m_damage = damage, m_point = target.transform.position + Vector3.up });
    }

    private static void Hover()
    {
        HoverText hover = Nearest<HoverText>(h => true);
        // Each newline gets the prefix again, so every line of multi-line hover text is tagged.
        Console.WriteLine($"[hover] {hover.GetHoverText().Replace("\n", "\n[hover] ")}");
    }

    private static void Inventory(string action)
    {
        if (!InventoryGui.instance) throw new InvalidOperationException("no inventory here");
        // Any action other than "open" hides the inventory.
        if (action == "open") InventoryGui.instance.Show();
        else InventoryGui.instance.Hide();
    }

    /// <summary>
    /// Ordering by instance id keeps the Nth match the same between a buttons dump and a later
    /// click, as long as the set of active buttons does not change.
    /// </summary>
    private static List<Button> ActiveButtons() =>
        Resources.FindObjectsOfTypeAll<Button>().Where(b => b.gameObject.activeInHierarchy).OrderBy(b => b.GetInstanceID()).ToList();

    /// <summary>
    /// The text of the first TMP_Text found under the button, or empty when there is none.
    /// </summary>
    private static string Label(Button button) => button.GetComponentInChildren<TMP_Text>()?.text ?? string.Empty;

    private static void Buttons()
    {
        foreach (Button button in ActiveButtons())
        {
            UITooltip tooltip = button.GetComponent<UITooltip>();
            // Enumerating a Transform yields only its direct children, so Icon and Cross are found
            // only one level down.
            Image icon = button.transform.Cast<Transform>().FirstOrDefault(t => t.name == "Icon")?.GetComponent<Image>();
            Transform cross = button.transform.Cast<Transform>().FirstOrDefault(t => t.name == "Cross");
            Console.WriteLine($"[button] {button.name} | label \"{Label(button)}\""
                              + (tooltip ? $" | tooltip \"{tooltip.m_topic}\" \"{tooltip.m_text}\"" : string.Empty)
                              + (icon ? $" | icon {(icon.sprite ? icon.sprite.name : "none")}" : string.Empty)
                              + (cross ? $" | cross {(cross.gameObject.activeSelf ? "shown" : "hidden")}" : string.Empty));
        }
    }

    private static void Click(string line)
    {
        string rest = line.Substring(line.IndexOf(' ') + 1).Trim();
        // A trailing integer is a 1-based index into the matches, e.g. "click Craft 2" clicks the
        // second active button named or labelled Craft. Because of this, a label ending in a
        // number needs an explicit index, as in "click Slot 3 1". An index of 0 or less skips
        // nothing and so picks the first match.
        int index = 1;
        int space = rest.LastIndexOf(' ');
        if (space > 0 && int.TryParse(rest.Substring(space + 1), out int n))
        {
            index = n;
            rest = rest.Substring(0, space);
        }
        Button button = ActiveButtons().Where(b => b.name == rest || Label(b) == rest).Skip(index - 1).FirstOrDefault()
                        ?? throw new InvalidOperationException($"no active button {rest}");
        // A matching button that is not interactable is found but not clicked, and nothing is
        // printed.
        if (button.interactable) button.onClick.Invoke();
    }

    /// <summary>
    /// The compendium is the inventory's texts dialog, so it exists only where an InventoryGui
    /// does.
    /// </summary>
    private static TextsDialog Dialog() => InventoryGui.instance ? InventoryGui.instance.m_textsDialog : throw new InvalidOperationException("no compendium here");

    private static void Compendium()
    {
        TextsDialog dialog = Dialog();
        InventoryGui.instance.Show();
        // Setup fills m_texts from the local player. Topic only searches m_texts as this call last
        // left it, so compendium has to run before topic.
        dialog.Setup(LocalPlayer());
        foreach (TextsDialog.TextInfo text in dialog.m_texts) Console.WriteLine($"[topic] {text.m_topic}");
    }

    private static void Topic(string name)
    {
        TextsDialog dialog = Dialog();
        TextsDialog.TextInfo text = dialog.m_texts.FirstOrDefault(t => t.m_topic == name) ?? throw new InvalidOperationException($"no topic {name}");
        // The title and body are read back from the dialog's own text fields after ShowText. The
        // body is TMP's parsed text with rich-text tags stripped, printed one console line per
        // row.
        dialog.ShowText(text);
        Console.WriteLine($"[topic] {dialog.m_textAreaTopic.text}");
        foreach (string row in dialog.m_textArea.GetParsedText().Split('\n')) Console.WriteLine($"[text] {row}");
    }

    private static void Map()
    {
        if (!Minimap.instance) throw new InvalidOperationException("no map here");
        foreach (Minimap.PinData pin in Minimap.instance.m_pins) Console.WriteLine($"[pin] {pin.m_type} \"{pin.m_name}\" at {Utils.Show(pin.m_pos)}");
    }

    private static void Status()
    {
        foreach (StatusEffect effect in LocalPlayer().GetSEMan().GetStatusEffects())
        {
            // Icon size is the sprite rect in pixels.
            string icon = effect.m_icon ? $"{effect.m_icon.name} {effect.m_icon.rect.width}x{effect.m_icon.rect.height}" : "none";
            Console.WriteLine($"[status] {effect.name} | \"{effect.m_name}\" | \"{effect.m_tooltip}\" | icon {icon}");
        }
    }

    private static void CameraDraws()
    {
        Camera camera = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : throw new InvalidOperationException("no camera here");
        // Every CameraEvent is queried, so command buffers attached at any stage are listed.
        foreach (CameraEvent evt in Enum.GetValues<CameraEvent>())
        {
            foreach (CommandBuffer buffer in camera.GetCommandBuffers(evt))
            {
                Console.WriteLine($"[camera] {evt} buffer \"{buffer.name}\" with {buffer.Draws.Count} draws");
                foreach (CommandBuffer.DrawCall draw in buffer.Draws)
                {
                    Console.WriteLine($"[draw] {draw.Renderer.name} submesh {draw.SubmeshIndex} colour {draw.Color}");
                }
            }
        }
    }

    /// <summary>
    /// Prints the node and then its children depth first, indented two spaces per level. The state
    /// shown is the node's own activeSelf flag, so a child of an inactive parent can still print as
    /// active.
    /// </summary>
    private static void Tree(Transform node, int depth)
    {
        // Every GameObject has a Transform, so it is left out of the list.
        string components = string.Join(", ", node.gameObject.GetComponents<Component>().Where(c => c is not Transform).Select(c => c.GetType().Name));
        // The material is shown only for a Renderer on this node itself that has a shared
        // material.
        string colour = node.TryGetComponent(out Renderer renderer) && renderer.sharedMaterial
            ? $" material {renderer.sharedMaterial.name} {renderer.sharedMaterial.color}"
            : string.Empty;
        Console.WriteLine($"[tree] {new string(' ', depth * 2)}{node.name} [{(node.gameObject.activeSelf ? "active" : "inactive")}] "
                          + $"({components}) scale {node.localScale} rotation {Utils.Show(node.localRotation.eulerAngles)}{colour}");
        foreach (Transform child in node) Tree(child, depth + 1);
    }

    private void Disconnect()
    {
        // Logout goes through Game.instance, so it needs a loaded world.
        if (!Game.instance) throw new InvalidOperationException("not in a world");
        Game.instance.Logout();
    }
}
