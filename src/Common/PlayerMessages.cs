/*
 * Shows centre-screen messages to the local player, if one exists; Center also needs the
 * ShowMessages setting to be on, while Warning always shows.
 */
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Common
{
    internal static class PlayerMessages
    {
        internal static void Center(string message)
        {
            if (Player.m_localPlayer && PluginConfig.ShowMessages.IsOn())
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }

        internal static void Warning(string message)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            }
        }
    }
}
