/*
 * Builds and parses the text keys that name a spawner by prefab and position. Each coordinate is
 * rounded to one decimal in invariant culture, so the same spawner always yields the same key.
 */
using System;
using System.Globalization;

namespace LanleRel.ProtectSpawnerFarms.Domain;

/// <summary>
///     "<prefab>@<x>,<y>,<z>", e.g. "Spawner_Greydwarf@1234.5,18.2,-987.5". Coordinates
///     are rounded so float drift between parses can't make the same object miss its key.
/// </summary>
internal static class SpawnerKey
{
    internal static string For(string prefabName, float x, float y, float z)
    {
        return string.Format(
            CultureInfo.InvariantCulture,
            "{0}@{1:0.0},{2:0.0},{3:0.0}",
            prefabName,
            Round(x),
            Round(y),
            Round(z));
    }

    private static float Round(float value)
    {
        // For example, 1234.56 becomes 12345.6, then 12346, then 1234.6. A value of -0.04 rounds
        // to -0, which is mapped to 0 so the key shows 0.0 rather than -0.0.
        var rounded = (float)Math.Round(value * 10, MidpointRounding.AwayFromZero) / 10;
        // Negative zero becomes plain zero.
        return rounded == 0 ? 0f : rounded;
    }

    internal static bool IsValid(string key)
    {
        return TryParse(key, out _, out _, out _, out _);
    }

    internal static bool TryParse(string key, out string prefabName, out float x, out float y, out float z)
    {
        prefabName = string.Empty;
        x = y = z = 0f;
        var at = key.IndexOf('@');
        // The first '@' splits the key. A result of -1 (no '@') or 0 (empty prefab) fails, and so
        // does anything other than three parsable numbers after it.
        if (at <= 0)
            return false;
        var parts = key.Substring(at + 1).Split(',');
        if (parts.Length != 3 ||
            !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            return false;
        prefabName = key.Substring(0, at);
        return true;
    }
}
