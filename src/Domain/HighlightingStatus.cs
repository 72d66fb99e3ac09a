/*
 * Shows or hides the highlighting status effect on the player to match the active flag, using the
 * effect from ProtectingStatus.Effect with _effect passed by reference.
 */
using LanleRel.ProtectSpawnerFarms.Settings;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// The status tile and tooltip shown while the client paints the nearest spawner.
internal static class HighlightingStatus
{
    private static StatusEffect _effect;

    internal static void Set(Player player, bool active)
    {
        if (!player)
            return;
        var seman = player.GetSEMan();
        var effect = ProtectingStatus.Effect(ref _effect, "SE_ProtectSpawnerFarms_Highlighting", Constants.Messages.HighlightStatusName,
            Constants.Messages.HighlightStatusTooltip,
            StatusIcons.Highlighting);
        var shown = seman.HaveStatusEffect(effect.NameHash());
        // Comparing against what is shown means repeated calls with the same flag change nothing.
        if (active == shown)
            return;
        if (active)
            seman.AddStatusEffect(effect, false);
        else
            seman.RemoveStatusEffect(effect.NameHash(), true);
    }
}
