using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Domain
{
  // Icons taken from the game's item data rather than hand-made. The first name that resolves
  // wins, in order.
  internal static class Icons
  {
    /// <summary>
    /// Order is preference: the first item found supplies the icon.
    /// </summary>
    internal static readonly string[] Shield = { "ShieldWood", "ShieldBronzeBuckler", "ShieldWoodTower" };
    internal static readonly string[] Eye = { "GreydwarfEye", "SurtlingCore" };

    internal static Sprite Find(string[] itemNames)
    {
      // Null until the item database exists; callers retry later.
      if (!ObjectDB.instance)
      {
        return null;
      }

      foreach (var name in itemNames)
      {
        var item = ObjectDB.instance.GetItemPrefab(name);
        var component = item ? item.GetComponent<ItemDrop>() : null;
        var icon = component ? component.m_itemData.GetIcon() : null;
        if (icon)
        {
          return icon;
        }
      }

      return null;
    }
  }
}
