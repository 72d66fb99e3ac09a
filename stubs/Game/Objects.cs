// Stand-in for the game's breakable objects and their texts: Destructible (a hit goes to the owner,
// which lowers the ZDO's health and breaks the object at 0), HitData, DamageText, SpawnArea, HoverText
// and Localization.
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class HitData
{
    public float m_damage;
    public Vector3 m_point;

    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_damage);
        pkg.Write(m_point);
    }

    internal static HitData Deserialize(ZPackage pkg) => new() { m_damage = pkg.ReadSingle(), m_point = pkg.ReadVector3() };
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] private bool m_destroyed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    /// <summary>A hit is sent to the object's owner, who applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview || !m_nview.IsOwner() || m_destroyed) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage;
        zdo.Set(ZDOVars.s_health, health);
        if (DamageText.instance) DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, hit.m_damage);
        if (health <= 0f) Destroy();
    }

    private void Destroy()
    {
        m_destroyed = true;
        Console.WriteLine($"[destroyed] {Utils.GetPrefabName(gameObject)} at {Utils.Show(transform.position)}");
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public static DamageText instance;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        string text = type == TextType.Normal ? dmg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : type.ToString();
        Console.WriteLine($"[damage text] {text} at {Utils.Show(pos)}");
    }
}

/// <summary>Marks a spawner; the creatures it would spawn are not part of this stand-in.</summary>
public class SpawnArea : MonoBehaviour
{
}

public class HoverText : MonoBehaviour
{
    public string m_text = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_text);
}

public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_words = new()
    {
        ["piece_spawner_greydwarfnest"] = "Greydwarf nest",
        ["piece_spawner_bonepile"] = "Bone pile"
    };

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>Replaces each $word with its text; a word it doesn't know shows as [word].</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$([\w]+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : $"[{match.Groups[1].Value}]");
}
