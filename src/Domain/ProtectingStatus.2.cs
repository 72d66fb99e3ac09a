using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
  // The local player's HUD status row while a protected spawner is near. Each effect is created
  // once and kept in a static field.
  internal static class ProtectingStatus
  {
    private static StatusEffect _protecting;
    private static StatusEffect _serverProtected;

    /// Shows one of two effects, depending on whether the server or this client protects the
    /// spawner, and drops the other.
    internal static void Set(Player player, bool active, bool serverProtects)
    {
      if (!player)
      {
        return;
      }

      var seMan = player.GetSEMan();
      var want = serverProtects
        ? Effect(ref _serverProtected, "SE_ProtectSpawnerFarms_ServerProtected", "Protected spawner nearby", "The server keeps this spawner safe from all damage.")
        : Effect(ref _protecting, "SE_ProtectSpawnerFarms_Protecting", "Protecting spawner", "A protected spawner is near. Damage to it is blocked while you stay close.");
      // Only one of the two effects may be shown; the other kind is removed first.
      var drop = serverProtects ? _protecting : _serverProtected;
      if (drop && seMan.HaveStatusEffect(drop.NameHash()))
      {
        seMan.RemoveStatusEffect(drop.NameHash(), true);
      }

      var has = seMan.HaveStatusEffect(want.NameHash());
      if (active == has)
      {
        return;
      }

      if (active)
      {
        // A ttl of 0 keeps the effect until it is removed here.
        seMan.AddStatusEffect(want, false, 0, 0f, (short)-1); // indefinite
      }
      else
      {
        seMan.RemoveStatusEffect(want.NameHash(), true);
      }
    }

    private static StatusEffect Effect(ref StatusEffect effect, string name, string displayName, string tooltip)
    {
      if (!effect)
      {
        effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = name;
        effect.m_name = displayName;
        effect.m_tooltip = tooltip;
        effect.m_ttl = 0f;
        // Kept out of scenes and saves so the shared instance survives scene loads.
        effect.hideFlags = HideFlags.HideAndDontSave;
      }

      // Retried on every call, since the icon can't be found before the item database loads.
      if (!effect.m_icon)
      {
        effect.m_icon = Icons.Find(Icons.Shield);
      }

      return effect;
    }
  }
}
