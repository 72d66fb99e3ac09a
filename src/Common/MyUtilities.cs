/*
 * Small helpers shared across the plugin. PatchGuard keeps the names of features that have failed,
 * logging each failure only the first time, so callers can check IsDisabled before running that
 * feature again. PlayerMessages shows centre-screen text to the local player: Center respects the
 * ShowMessages setting, while Warning is always shown. The toggle extensions turn the Toggle enum
 * and its config entry into booleans.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using LanleRel.ProtectSpawnerFarms.Settings;
namespace LanleRel.ProtectSpawnerFarms.Common
{
  /// <summary>
  /// Stops one feature after an unexpected error, without silently disabling the rest.
  /// </summary>
  internal static class PatchGuard
  {
    private static readonly HashSet<string> Disabled = new HashSet<string>();

    internal static bool IsDisabled(string feature) => Disabled.Contains(feature);

    internal static void Fail(string feature, Exception exception)
    {
      // Add returns false for a name that is already present, so repeated failures of one feature
      // write only one error.
      if (Disabled.Add(feature))
      {
        Plugin.ModLogger.LogError($"{feature} disabled after an unexpected error. Please report it with this log.\n{exception}");
      }
    }
  }

  /// <summary>
  /// Shows a message in the middle of the screen to the local player.
  /// </summary>
  internal static class PlayerMessages
  {
    internal static void Center(string message)
    {
      if (Player.m_localPlayer && PluginConfig.ShowMessages.IsOn())
      {
        ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center, message);
      }
    }

    internal static void Warning(string message)
    {
      if (Player.m_localPlayer) ((Character)Player.m_localPlayer).Message(MessageHud.MessageType.Center, message);
    }
  }

  internal static class ToggleExtensions
  {
    internal static Toggle Not(this Toggle toggle)
    {
      return toggle switch
      {
        Toggle.On => Toggle.Off,
        Toggle.Off => Toggle.On,
        _ => throw new ArgumentOutOfRangeException(nameof(toggle))
      };
    }

    internal static bool IsOn(this Toggle toggle) => toggle == Toggle.On;

    internal static bool IsOn(this BepInEx.Configuration.ConfigEntry<Toggle> toggleConfig)
    {
      return IsOn(toggleConfig.Value);
    }
  }
}
