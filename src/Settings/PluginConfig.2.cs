/*
 * Holds the live ConfigEntry objects that the rest of the mod reads. Build fills them once from
 * the definitions in Constants.Groups, and Plugin.Awake calls Build before applying patches, so
 * the fields are set before any patched code runs. Build initializes ConfigOptions first, because
 * every Config call throws until it has a file and a ConfigSync.
 */
using BepInEx.Configuration;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Settings
{
    internal static class PluginConfig
    {
        internal static ConfigEntry<float> BoostedHealth = null!;
        internal static ConfigEntry<float> ProtectionRange = null!;
        internal static ConfigEntry<ProtectionPermission> WhoCanChange = null!;
        internal static ConfigEntry<Toggle> ServerProtection = null!;
        internal static ConfigEntry<Toggle> ShareWithPlayers = null!;
        internal static ConfigEntry<float> ActionDistance = null!;
        internal static ConfigEntry<Toggle> ShowShieldBubble = null!;
        internal static ConfigEntry<Color> ShieldBubbleColor = null!;
        internal static ConfigEntry<float> ShieldBubbleOpacity = null!;
        internal static ConfigEntry<Color> HighlightColor = null!;
        internal static ConfigEntry<Toggle> ShowProtectingStatus = null!;
        internal static ConfigEntry<Toggle> ShowMessages = null!;

        internal static void Build(ConfigFile config, ServerSync.ConfigSync configSync)
        {
            ConfigOptions.Initialize(config, configSync);

            // Binding order sets each entry's Order attribute. In the Protection section,
            // BoostedHealth gets 1000, ProtectionRange 999, WhoCanChange 998, ServerProtection 997
            // and ShareWithPlayers 996, whatever order the definitions are declared in within
            // Constants.
            BoostedHealth = ConfigOptions.Config(Constants.Groups.Protection.BoostedHealth);
            ProtectionRange = ConfigOptions.Config(Constants.Groups.Protection.ProtectionRange);
            WhoCanChange = ConfigOptions.Config(Constants.Groups.Protection.WhoCanChange);
            ServerProtection = ConfigOptions.Config(Constants.Groups.Protection.ServerProtection);
            ShareWithPlayers = ConfigOptions.Config(Constants.Groups.Protection.ShareWithPlayers);
            ActionDistance = ConfigOptions.Config(Constants.Groups.Controls.ActionDistance);
            // Display entries count down separately from 1000, from ShowShieldBubble at 1000
            // through ShowMessages at 995.
            ShowShieldBubble = ConfigOptions.Config(Constants.Groups.Display.ShowShieldBubble);
            ShieldBubbleColor = ConfigOptions.Config(Constants.Groups.Display.ShieldBubbleColor);
            ShieldBubbleOpacity = ConfigOptions.Config(Constants.Groups.Display.ShieldBubbleOpacity);
            HighlightColor = ConfigOptions.Config(Constants.Groups.Display.HighlightColor);
            ShowProtectingStatus = ConfigOptions.Config(Constants.Groups.Display.ShowProtectingStatus);
            ShowMessages = ConfigOptions.Config(Constants.Groups.Display.ShowMessages);
        }
    }
}
