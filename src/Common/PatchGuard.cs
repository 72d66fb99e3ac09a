using System;
using System.Collections.Generic;

namespace LanleRel.ProtectSpawnerFarms.Common
{
    /// <summary>
    /// Switches a guarded feature off after its first unexpected error and logs that error once.
    /// </summary>
    internal static class PatchGuard
    {
        private static readonly HashSet<string> Disabled = new();

        internal static bool IsDisabled(string feature) => Disabled.Contains(feature);

        internal static void Fail(string feature, Exception exception)
        {
            // Add returns false for a feature already present, so only the first error per feature
            // is logged. Nothing here ever removes a feature, so it stays off.
            if (!Disabled.Add(feature)) return;
            Plugin.ModLogger.LogError($"{feature} disabled after an unexpected error. " +
                                      $"Please report it with this log.\n{exception}");
        }
    }
}
