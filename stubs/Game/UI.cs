// Stand-in for the game's screens: the main menu (FejdStartup: starting or joining a world, leaving it,
// and the connect-failed panel), MessageHud, DamageText's sibling HUDs, InventoryGui (the inventory's
// UI tree: player panel, crafting panel with its craft tab, craft button and repair panel), TextsDialog
// (the compendium), Minimap, GameCamera, UITooltip and UIGamePad. What they would show is printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Console.WriteLine($"[message {type}] {text}");
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = string.Empty;
    public string m_text = string.Empty;
    public GameObject m_tooltipPrefab;
}

/// <summary>The gamepad key hint shown on a button.</summary>
public class UIGamePad : MonoBehaviour
{
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
    }

    public static Minimap instance;

    public readonly List<PinData> m_pins = new();

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Pins the spot unless a pin of that kind is already there, and opens the map on it.</summary>
    public bool DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        bool added = !m_pins.Any(p => p.m_type == type && Vector3.Distance(p.m_pos, pos) < 1f);
        if (added)
        {
            m_pins.Add(new PinData { m_name = name, m_type = type, m_pos = pos });
            Console.WriteLine($"[map pin] {type} \"{name}\" at {Utils.Show(pos)}");
        }
        if (showMap) Console.WriteLine($"[map] opened at {Utils.Show(pos)}");
        return added;
    }
}

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public TMP_Text m_textAreaTopic;
    public TMP_Text m_textArea;
    public List<TextInfo> m_texts = new();

    /// <summary>
    /// The player argument is ignored and the list is the same three fixed entries every time. The
    /// game's TextsDialog lists the texts the player has learned.
    /// </summary>
    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
        if (m_texts.Count > 0) ShowText(m_texts[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        m_texts.Add(new TextInfo("Welcome", "Gather wood and stone, build a shelter, and rest by the fire."));
        m_texts.Add(new TextInfo("Crafting", "Stand near a workbench to craft tools and weapons from what you gather."));
        m_texts.Add(new TextInfo("Building", "Equip a hammer to place pieces; a roof keeps the rain off."));
    }

    public void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = text.m_topic;
        m_textArea.text = text.m_text;
    }

    /// <summary>The dialog belongs to the inventory and closes with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!InventoryGui.IsVisible()) gameObject.SetActive(false);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public TMP_Text m_playerName;
    public RectTransform m_repairPanel;
    public Button m_craftButton;
    public Button m_tabCraft;
    public TextsDialog m_textsDialog;

    public void Awake()
    {
        instance = this;
        var canvas = (RectTransform)transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);

        m_inventoryRoot = Panel("root", canvas, Vector2.zero, Vector2.zero);
        m_inventoryRoot.anchorMin = Vector2.zero;
        m_inventoryRoot.anchorMax = Vector2.one;
        m_inventoryRoot.sizeDelta = Vector2.zero;

        RectTransform player = Panel("Player", m_inventoryRoot, new Vector2(560f, 520f), new Vector2(-320f, 120f));
        player.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.16f, 0.12f, 0.9f);
        m_playerName = Label("PlayerName", player, new Vector2(0f, 230f), string.Empty);

        RectTransform crafting = Panel("Crafting", m_inventoryRoot, new Vector2(600f, 600f), new Vector2(340f, 80f));
        crafting.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.16f, 0.12f, 0.9f);
        var tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform), typeof(Image));
        tooltipPrefab.transform.SetParent(transform, false);
        tooltipPrefab.SetActive(false);
        m_tabCraft = Button("Craft", crafting, new Vector2(-240f, 320f), "Craft");
        m_craftButton = Button("CraftButton", crafting, new Vector2(180f, -250f), "Craft");
        m_craftButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;

        m_repairPanel = Panel("RepairSimple", crafting, new Vector2(90f, 90f), new Vector2(-250f, -250f));
        var flap = new Texture2D(64, 64) { name = "woodpanel_flik" };
        Image flapImage = Panel("Flap", m_repairPanel, new Vector2(90f, 90f), Vector2.zero).gameObject.AddComponent<Image>();
        flapImage.sprite = Sprite.Create(flap, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, new Vector4(12f, 12f, 12f, 12f));
        flapImage.sprite.name = "woodpanel_flik";
        flapImage.color = new Color(0.85f, 0.78f, 0.7f, 1f);
        flapImage.type = Image.Type.Sliced;

        RectTransform texts = Panel("Texts", canvas, new Vector2(1000f, 800f), Vector2.zero);
        m_textsDialog = texts.gameObject.AddComponent<TextsDialog>();
        m_textsDialog.m_textAreaTopic = Label("Topic", texts, new Vector2(0f, 360f), string.Empty);
        m_textsDialog.m_textArea = Label("TextArea", texts, new Vector2(0f, -20f), string.Empty);
        ((RectTransform)m_textsDialog.m_textArea.transform).sizeDelta = new Vector2(900f, 680f);
        texts.gameObject.SetActive(false);
        m_inventoryRoot.gameObject.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private static RectTransform Panel(string name, Transform parent, Vector2 size, Vector2 position)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private static TMP_Text Label(string name, Transform parent, Vector2 position, string text)
    {
        TMP_Text label = Panel(name, parent, new Vector2(300f, 40f), position).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static Button Button(string name, Transform parent, Vector2 position, string text)
    {
        RectTransform rect = Panel(name, parent, new Vector2(160f, 46f), position);
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = new Color(0.35f, 0.3f, 0.25f, 1f);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        Label("Text", rect, Vector2.zero, text);
        Panel("gamepad_hint", rect, new Vector2(30f, 30f), new Vector2(70f, 0f)).gameObject.AddComponent<UIGamePad>();
        return button;
    }

    public static bool IsVisible() => instance && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show()
    {
        if (Game.instance) m_playerName.text = Game.instance.GetPlayerProfile().GetName();
        m_inventoryRoot.gameObject.SetActive(true);
    }

    public void Hide()
    {
        m_inventoryRoot.gameObject.SetActive(false);
        m_textsDialog.gameObject.SetActive(false);
    }

    /// <summary>The inventory closes when there is no player to show it for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsVisible() && !Player.m_localPlayer) Hide();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    [NonSerialized] private GameObject m_scene;
    [NonSerialized] private bool m_returning;
    [NonSerialized] private bool m_errorPrinted;

    public void Awake()
    {
        instance = this;
        m_connectionFailedPanel = new GameObject("ConnectionFailed", typeof(RectTransform));
        m_connectionFailedPanel.transform.SetParent(transform, false);
        m_connectionFailedError = new GameObject("Error", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        m_connectionFailedError.transform.SetParent(m_connectionFailedPanel.transform, false);
        m_connectionFailedPanel.SetActive(false);
    }

    /// <summary>Hosts a world: alone, or with players joining on 127.0.0.1:port, with or without a local player.</summary>
    public void StartWorld(string worldName, int port, bool dedicated, string accountName, IEnumerable<string> admins)
    {
        ZNet.s_isServer = true;
        ZNet.s_worldName = worldName;
        ZNet.s_port = port;
        ZNet.s_dedicated = dedicated;
        ZNet.s_admins = admins.ToArray();
        LoadMainScene(accountName);
    }

    public void JoinServer(string address, string accountName)
    {
        ZNet.s_isServer = false;
        ZNet.s_dedicated = false;
        ZNet.s_port = 0;
        ZNet.s_connectHost = address;
        LoadMainScene(accountName);
    }

    private void LoadMainScene(string accountName)
    {
        ZNet.s_accountName = accountName;
        Game.s_playerName = accountName;
        m_connectionFailedPanel.SetActive(false);
        m_scene = new GameObject("_GameMain");
        m_scene.AddComponent<ZNet>();
        if (!m_scene) return;
        m_scene.AddComponent<ZNetScene>();
        m_scene.AddComponent<Game>();
        if (ZNet.s_dedicated) return;

        foreach (Type hud in new[] { typeof(DamageText), typeof(MessageHud), typeof(Minimap) })
        {
            var holder = new GameObject(hud.Name);
            holder.transform.SetParent(m_scene.transform, false);
            holder.AddComponent(hud);
        }
        var inventory = new GameObject("InventoryGui", typeof(RectTransform));
        inventory.transform.SetParent(m_scene.transform, false);
        inventory.AddComponent<InventoryGui>();
        var camera = new GameObject("Main Camera");
        camera.transform.SetParent(m_scene.transform, false);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();
    }

    /// <summary>Back to the main menu: the world and everything in it is unloaded at the end of the frame.</summary>
    public void LeaveWorld()
    {
        if (!m_scene) return;
        Destroy(m_scene);
        m_scene = null;
        m_returning = true;
    }

    public bool InWorld => m_scene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        string error = ZNet.GetConnectionStatus() switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorDisconnected => "Disconnected",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            _ => null
        };
        if (error == null) return;
        m_connectionFailedError.text = error;
        m_errorPrinted = false;
        m_connectionFailedPanel.SetActive(true);
    }

    public void Update()
    {
        if (m_returning && !ZNet.instance)
        {
            m_returning = false;
            Console.WriteLine("[menu] back at the main menu");
            ShowConnectError();
        }
        if (m_connectionFailedPanel.activeSelf && !m_errorPrinted)
        {
            m_errorPrinted = true;
            Console.WriteLine($"[connect failed] {m_connectionFailedError.text}");
        }
    }
}
