using System.Globalization;
namespace LanleRel.ProtectSpawnerFarms.Domain;

// A spawner's key: prefab name "@" its position x,y,z rounded to one decimal,
// written with the invariant culture.
internal static class SpawnerKey
{
    internal static string For(string prefabName, float x, float y, float z)
    {
        return string.Format(CultureInfo.InvariantCulture,
            "{0}@{1:0.0},{2:0.0},{3:0.0}", prefabName, Round(x), Round(y), Round(z));
    }

    // AwayFromZero so exact .05 values round up consistently.
    // Avoid Math.Round()'s bankers rounding.
    private static float Round(float value)
    {
        // For example 2.25 × 10 = 22.5 rounds to 23, giving 2.3.
        float result = (float)System.Math.Round(value * 10f, System.MidpointRounding.AwayFromZero) / 10f;
        // Turns negative zero, as from −0.04, into zero so keys for the same spot can't differ by
        // a sign.
        return result != 0f ? result : 0f;
    }

    internal static bool IsValid(string key) => TryParse(key, out _, out _, out _, out _);

    internal static bool TryParse(string key, out string prefabName, out float x, out float y, out float z)
    {
        prefabName = string.Empty;
        x = y = z = 0f;

        int at = key.IndexOf('@');
        // Rejects a key with no '@' or with an empty prefab name.
        if (at <= 0) return false;

        string[] coords = key.Substring(at + 1).Split(',');
        if (coords.Length != 3) return false;

        if (!float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            || !float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
            || !float.TryParse(coords[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
        {
            return false;
        }

        prefabName = key.Substring(0, at);
        return true;
    }
}
