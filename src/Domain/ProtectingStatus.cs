using UnityEngine;
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
/// The status shown beside health and stamina while the local player stands
/// in range of a protected spawner. Adding the effect to the player is what
/// puts it on the HUD: hover the icon and the tooltip names what it does.
/// </summary>
/// <remarks>
/// Two effects share the slot: ordinary protection shields the spawner while
/// this player is near, and when the server protects spawners they are safe
/// no matter who is near. The wording and icon follow the mode.
/// </remarks>
internal static class ProtectingStatus
{
    private static StatusEffect _protecting;
    private static StatusEffect _serverProtected;

    internal static void Set(Player player, bool active, bool serverProtects)
    {
        if (!player)
            return;

        var manager = player.GetSEMan();
        // Each effect is created once and reused through its field.
        var wanted = serverProtects
            ? Effect(ref _serverProtected, "SE_ProtectSpawnerFarms_ServerProtected", Constants.Messages.ServerStatusName,
                Constants.Messages.ServerStatusTooltip,
                StatusIcons.ServerProtected)
            : Effect(ref _protecting, "SE_ProtectSpawnerFarms_Protecting", Constants.Messages.StatusName,
                Constants.Messages.StatusTooltip,
                StatusIcons.Protecting);

        // Dropping the other mode's effect keeps the two from showing together after the mode
        // switches.
        var other = serverProtects ? _protecting : _serverProtected;
        if (other && manager.HaveStatusEffect(other.NameHash()))
            manager.RemoveStatusEffect(other.NameHash(), true);

        var has = manager.HaveStatusEffect(wanted.NameHash());
        // Already in the wanted state, so nothing is added or removed again.
        if (active == has)
            return;

        if (active)
            manager.AddStatusEffect(wanted, false, 0, 0f, -1);
        else
            manager.RemoveStatusEffect(wanted.NameHash(), true);
    }

    /// <summary>
    /// Creates the effect on first use, without a time limit and hidden from
    /// saving, and gives it its icon once one is available.
    /// </summary>
    internal static StatusEffect Effect(ref StatusEffect effect, string name, string displayName, string tooltip, System.Func<Sprite> icon)
    {
        if (!effect)
        {
            effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name;
            effect.m_name = displayName;
            effect.m_tooltip = tooltip;
            effect.m_ttl = 0f;
            effect.hideFlags = HideFlags.HideAndDontSave;
        }

        // Retried on each call until the icon source returns a sprite.
        if (!effect.m_icon)
            effect.m_icon = icon();

        return effect;
    }
}
