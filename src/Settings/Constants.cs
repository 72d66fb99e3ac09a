/*
 * Gathers the mod's fixed values: the definition of every setting, the names of its network calls,
 * its identity strings, and its player and log texts. Settings are ConfigInfo objects grouped by
 * config section, and the synchronized flag chosen here decides whether the server's value
 * overrides each player's own. Text constants containing {0} and {1} are composite format strings,
 * filled the way HoverTextPatch fills HoverProtectedBy.
 */
using BepInEx.Configuration;
using LanleRel.ProtectSpawnerFarms.Common;
using LanleRel.ProtectSpawnerFarms.Domain;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms.Settings;

internal static class Constants
{
    internal static class Groups
    {
        internal static class Protection
        {
            /// <summary>
            /// The number prefix keeps the sections in this order wherever sections are sorted by
            /// name.
            /// </summary>
            internal const string Group = "1 - Protection";

            /// <summary>
            /// Accepted from 0 to 1,000,000, default 100,000. It is synchronized by default, so a
            /// server with the mod sets one value for everyone.
            /// </summary>
            internal static readonly ConfigInfo<float> BoostedHealth = new(Group, "Boosted Health",
                new ConfigDescription(
                    "Health a protected spawner is raised to, so players without the mod don't destroy it by accident. "
                    + "Set to 0 to keep normal health. Unprotecting a spawner puts its health back to normal.",
                    new AcceptableValueRange<float>(0f, 1_000_000f)),
                100000f);

            /// <summary>
            /// Accepted from 5 to 100 meters, 20 by default. Because it is synchronized, players
            /// under a server with the mod share one range.
            /// </summary>
            internal static readonly ConfigInfo<float> ProtectionRange = new(Group, "Protection Range",
                new ConfigDescription(
                    "While you are within this many meters of a protected spawner, you get the Protecting spawner status. "
                    + "Protection itself doesn't depend on it: damage to a protected spawner is always blocked.",
                    new AcceptableValueRange<float>(5f, 100f)),
                20f);

            /// <summary>
            /// No acceptable-value list is given, because the enum type itself limits what
            /// ConfigurationManager offers. Synchronization makes the server's choice win where the
            /// server has the mod.
            /// </summary>
            internal static readonly ConfigInfo<ProtectionPermission> WhoCanChange = new(Group, "Who Can Change Protection",
                "Who may protect and unprotect spawners. Anyone: every player with the mod. "
                + "AdminsOnly: only server admins. ProtectorOrAdmin: anyone can protect, but only the player who "
                + "protected a spawner (or an admin) can remove its protection. On a server with the mod the server "
                + "decides; without it, each player's own setting applies to their own changes.",
                ProtectionPermission.Anyone);
        }

        internal static class Controls
        {
            internal const string Group = "2 - Controls";

            /// <summary>
            /// Accepted from 1 to 50 meters, default 20. synchronized false keeps each player's own
            /// value, and ConfigOptions labels the setting [Not Synced with Server].
            /// </summary>
            internal static readonly ConfigInfo<float> ActionDistance = new(Group, "Action Distance",
                new ConfigDescription(
                    "The spawner buttons show in the inventory screen when a spawner is within this many meters. "
                    + "They act on the closest one.",
                    new AcceptableValueRange<float>(1f, 50f)),
                20f, synchronized: false);
        }

        internal static class Display
        {
            /// <summary>
            /// Every display setting here is unsynchronized, so each player picks how protected
            /// spawners look on their own screen.
            /// </summary>
            internal const string Group = "3 - Display";

            internal static readonly ConfigInfo<Toggle> ShowShieldBubble = new(Group, "Show Shield Bubble",
                "Show a shield bubble, like the Staff of Protection's, around protected spawners.",
                Toggle.On, synchronized: false);

            /// <summary>
            /// Unity's Color takes red, green, blue and alpha from 0 to 1, and here alpha is 1.
            /// </summary>
            internal static readonly ConfigInfo<Color> ShieldBubbleColor = new(Group, "Shield Bubble Color",
                "Color of the shield bubble around protected spawners.",
                new Color(0.20f, 0.55f, 1f, 1f), synchronized: false);

            /// <summary>
            /// Accepted from 0.01 up to 1; the default of 0.1 sits near the low end.
            /// </summary>
            internal static readonly ConfigInfo<float> ShieldBubbleOpacity = new(Group, "Shield Bubble Opacity",
                new ConfigDescription(
                    "How solid the shield bubble looks: 0 is invisible, 1 is fully solid.",
                    new AcceptableValueRange<float>(0.01f, 1f)),
                0.1f, synchronized: false);

            internal static readonly ConfigInfo<Color> HighlightColor = new(Group, "Highlight Color",
                "Color a highlighted spawner is painted in. It pulses and shows through walls.",
                new Color(1f, 0.75f, 0.20f, 1f), synchronized: false);

            internal static readonly ConfigInfo<Toggle> ShowProtectingStatus = new(Group, "Show Protecting Status",
                "Show the Protecting spawner status while you are near a protected spawner.",
                Toggle.On, synchronized: false);

            internal static readonly ConfigInfo<Toggle> ShowMessages = new(Group, "Show Messages",
                "Show a message when a spawner is protected, unprotected or highlighted.",
                Toggle.On, synchronized: false);
        }
    }

    /// <summary>
    /// Names of the mod's routed network calls. Each is prefixed with the mod name so it does not
    /// collide with another mod's call. Sender and receiver must register the same string for a
    /// call to be understood.
    /// </summary>
    internal static class Rpcs
    {
        internal const string RequestList = "ProtectSpawnerFarms_RequestList";
        internal const string SetProtected = "ProtectSpawnerFarms_SetProtected";
        internal const string Touch = "ProtectSpawnerFarms_Touch";
        internal const string ProtectedList = "ProtectSpawnerFarms_ProtectedList";
        internal const string Refused = "ProtectSpawnerFarms_Refused";
    }

    /// <summary>
    /// Identity strings of the mod. ConfigFileName and VersionCheckRpc are built from ModGUID and
    /// ModName, so changing either one also renames the settings file and the version check call.
    /// </summary>
    internal static class Plugin
    {
        internal const string ModName = "ProtectSpawnerFarms";
        internal const string ModVersion = "2.1.1";
        internal const string Author = "LanleRel";
        internal const string ModGUID = "LanleRel.ProtectSpawnerFarms";
        internal const string Description = "Protect the spawners your farms are built around: no damage while you're near, raised health, a shield bubble, and a Compendium list shared with your friends.";
        internal const string Copyright = "Copyright ©  2026";
        internal const string Guid = "53b674a6-219f-461c-9ac8-ddeb4570dd1f";
        /// <summary>
        /// Evaluates to "LanleRel.ProtectSpawnerFarms.cfg".
        /// </summary>
        internal const string ConfigFileName = ModGUID + ".cfg";
        /// <summary>
        /// Evaluates to "ProtectSpawnerFarms_VersionCheck", following the same prefix pattern as
        /// the names in Rpcs.
        /// </summary>
        internal const string VersionCheckRpc = ModName + "_VersionCheck";
    }

    /// <summary>
    /// Texts shown to players, where the placeholders decide how many arguments a caller must pass.
    /// Protected, Unprotected, RefusedProtectorOnly and HoverProtectedBy take one. The four formats
    /// ending in Tooltip, CompendiumProtectedBy, CompendiumLastGuarded and CompendiumShowOnMap take
    /// two. Formatting with fewer arguments than placeholders throws FormatException.
    /// </summary>
    internal static class Messages
    {
        internal const string Protected = "{0} is now protected";
        internal const string Unprotected = "{0} is no longer protected";
        internal const string HighlightOn = "Highlighting the nearest spawner";
        internal const string HighlightOff = "Stopped highlighting spawners";
        internal const string RefusedAdminsOnly = "Only server admins can change spawner protection";
        internal const string RefusedProtectorOnly = "Only {0} or an admin can remove this protection";
        internal const string StatusName = "Protecting spawner";
        internal const string StatusTooltip = "A protected spawner is near. Damage to it is blocked while you stay close.";
        internal const string ServerStatusName = "Protected spawner nearby";
        internal const string ServerStatusTooltip = "The server keeps this spawner safe from all damage.";
        internal const string HighlightStatusName = "Highlighting spawner";
        internal const string HighlightStatusTooltip = "The nearest spawner is painted in a pulsing color you can see through walls.";
        internal const string HoverProtectedBy = "Protected by {0}";
        internal const string HoverProtected = "Protected";
        internal const string ProtectTooltipTopic = "Protect spawner";
        internal const string UnprotectTooltipTopic = "Unprotect spawner";
        internal const string ProtectTooltip = "{0}, {1} m away";
        internal const string UnprotectTooltip = "{0}, {1} m away";
        internal const string HighlightTooltipTopic = "Highlight nearest spawner";
        internal const string CompendiumTopic = "Protected spawners";
        internal const string CompendiumEmpty = "No protected spawners found yet. Open your inventory next to a spawner and click the shield.";
        /// <summary>
        /// Example: with 3 entries it reads "3 protected, nearest first."
        /// </summary>
        internal const string CompendiumCount = "{0} protected, nearest first.";
        internal const string CompendiumDistance = "  -  {0} away";
        internal const string CompendiumProtectedBy = "Protected by {0} {1}";
        internal const string CompendiumLastGuarded = "Last guarded {0} by {1}";
        internal const string CompendiumNeverGuarded = "Not guarded yet";
        internal const string CompendiumLastBlocked = "Last blocked a hit {0}";
        internal const string CompendiumNeverBlocked = "No hits blocked yet";
        /// <summary>
        /// {0:0} rounds to a whole number, so 12.6 shows as 13 and -3.4 shows as -3.
        /// </summary>
        internal const string CompendiumShowOnMap = "Show on map ({0:0}, {1:0})";
        internal const string CompendiumUnknownPlayer = "someone";
        internal const string CompendiumUnknownTime = "at an unknown time";
        internal const string CompendiumSharedByServer = "Saved on the spawners themselves. The server lists every protected spawner in the world for everyone with the mod.";
        internal const string CompendiumSeenNearby = "Saved on the spawners themselves. The server doesn't have the mod, so this lists the protected spawners you have been near on this server.";
        internal const string CompendiumHosted = "Saved on the spawners in this world. Players who join with the mod see this list too.";
        internal const string CompendiumLocal = "Saved on the spawners in this world.";
        internal const string StopHighlightTooltipTopic = "Stop highlighting";
        internal const string HighlightTooltip = "{0}, {1} m away";
        internal const string StopHighlightTooltip = "{0}, {1} m away";
    }

    /// <summary>
    /// Log texts about reading the settings file.
    /// </summary>
    internal static class DebugMessages
    {
        internal const string ReadConfigCalled = "ReadConfigValues called";
        /// <summary>
        /// A constant interpolated string is allowed here only because ConfigFileName is itself
        /// const. It reads "...loading your LanleRel.ProtectSpawnerFarms.cfg".
        /// </summary>
        internal const string ErrorLoadingConfig = $"There was an issue loading your {Plugin.ConfigFileName}";
        internal const string RequestCheckConfig = "Please check your config entries for spelling and format!";
    }
}
