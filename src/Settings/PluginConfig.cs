/*
 * Binds every setting from Constants and exposes the entries as static fields for the rest of the
 * mod. The fields are null until Build runs, so Build must come before any read. Build first hands
 * the file and sync object to ConfigOptions, which throws if that step is skipped, then binds each
 * ConfigInfo in turn.
 */
using BepInEx.Configuration;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using ServerSync;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Settings;

internal static class PluginConfig
{
    internal static ConfigEntry<float> BoostedHealth = null!;
    internal static ConfigEntry<float> ProtectionRange = null!;
    internal static ConfigEntry<ProtectionPermission> WhoCanChange = null!;
    internal static ConfigEntry<float> ActionDistance = null!;

    internal static ConfigEntry<Toggle> ShowShieldBubble = null!;
    internal static ConfigEntry<Color> ShieldBubbleColor = null!;
    internal static ConfigEntry<float> ShieldBubbleOpacity = null!;
    internal static ConfigEntry<Color> HighlightColor = null!;
    internal static ConfigEntry<Toggle> ShowProtectingStatus = null!;
    internal static ConfigEntry<Toggle> ShowMessages = null!;

    internal static void Build(ConfigFile config, ConfigSync configSync)
    {
        ConfigOptions.Initialize(config, configSync);

        // Call order within a group sets the Order values: here BoostedHealth gets 1000,
        // ProtectionRange 999 and WhoCanChange 998, so reordering these lines reorders them in
        // ConfigurationManager.
        BoostedHealth = ConfigOptions.Config(Constants.Groups.Protection.BoostedHealth);
        ProtectionRange = ConfigOptions.Config(Constants.Groups.Protection.ProtectionRange);
        WhoCanChange = ConfigOptions.Config(Constants.Groups.Protection.WhoCanChange);

        ActionDistance = ConfigOptions.Config(Constants.Groups.Controls.ActionDistance);

        // Display starts again at 1000 because the counters are kept per group.
        ShowShieldBubble = ConfigOptions.Config(Constants.Groups.Display.ShowShieldBubble);
        ShieldBubbleColor = ConfigOptions.Config(Constants.Groups.Display.ShieldBubbleColor);
        ShieldBubbleOpacity = ConfigOptions.Config(Constants.Groups.Display.ShieldBubbleOpacity);
        HighlightColor = ConfigOptions.Config(Constants.Groups.Display.HighlightColor);
        ShowProtectingStatus = ConfigOptions.Config(Constants.Groups.Display.ShowProtectingStatus);
        ShowMessages = ConfigOptions.Config(Constants.Groups.Display.ShowMessages);
    }
}
