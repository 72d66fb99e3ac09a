// Stand-in for the game's player side: Character and Player (the local player, messages, status
// effects), SEMan, StatusEffect, Game (the player profile, world level, spawning the local player once
// the world is ready) and PlayerProfile.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = string.Empty;
    public string m_tooltip = string.Empty;
    public Sprite m_icon;
    /// <summary>Seconds the effect lasts; 0 lasts until it is removed.</summary>
    public float m_ttl;

    [NonSerialized] private float m_time;
    [NonSerialized] private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    internal StatusEffect Clone()
    {
        StatusEffect clone = CreateInstance<StatusEffect>();
        clone.name = name;
        clone.m_name = m_name;
        clone.m_tooltip = m_tooltip;
        clone.m_icon = m_icon;
        clone.m_ttl = m_ttl;
        return clone;
    }

    internal void ResetTime() => m_time = 0f;

    internal bool Update(float dt)
    {
        m_time += dt;
        return m_ttl <= 0f || m_time < m_ttl;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new();

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(e => e.NameHash() == nameHash);

    /// <summary>
    /// Here itemLevel, skillLevel and variant are ignored, and the clone keeps the template's
    /// values. The game's SEMan applies the item and skill levels to the effect it adds.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect existing = m_statusEffects.FirstOrDefault(e => e.NameHash() == statusEffect.NameHash());
        if (existing)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect added = statusEffect.Clone();
        m_statusEffects.Add(added);
        return added;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(e => e.NameHash() == nameHash) > 0;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    internal void Update(float dt) => m_statusEffects.RemoveAll(e => !e.Update(dt));
}

public class Character : MonoBehaviour
{
    [NonSerialized] private SEMan m_seman = new();

    public SEMan GetSEMan() => m_seman;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void Update()
    {
        if (this == m_localPlayer) GetSEMan().Update(Time.deltaTime);
    }

    public void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class PlayerProfile
{
    private readonly string m_playerName;

    public PlayerProfile(string playerName) => m_playerName = playerName;

    public string GetName() => m_playerName;

    /// <summary>The character's id; this stand-in derives it from the name, so a character keeps it between runs.</summary>
    public long GetPlayerID() => Math.Abs((long)("player:" + m_playerName).GetStableHashCode()) + 1;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    internal static string s_playerName = "Player";

    public float m_worldLevelMineHPMultiplier = 1f;

    [NonSerialized] private PlayerProfile m_playerProfile;
    [NonSerialized] private bool m_spawned;

    public void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(s_playerName);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Leaves the world for the main menu.</summary>
    public void Logout() => ZNet.instance.Leave();

    /// <summary>Spawns the local player at the origin once the world is ready; a dedicated server has none.</summary>
    public void Update()
    {
        if (m_spawned || !ZNet.instance || ZNet.instance.IsDedicated() || !ZNet.instance.IsReady()) return;
        m_spawned = true;

        GameObject spawned = Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
        Player.m_localPlayer = spawned.GetComponent<Player>();
        ZDO zdo = spawned.GetComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, m_playerProfile.GetPlayerID());
        zdo.Set(ZDOVars.s_playerName, m_playerProfile.GetName());
        ZNet.instance.SetCharacterID(zdo.m_uid);
        Console.WriteLine($"[game] {m_playerProfile.GetName()} spawned at {Utils.Show(Vector3.zero)}");
    }
}
