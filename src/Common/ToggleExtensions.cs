/*
 * Adds inversion and on-checks for BepInEx Toggle values and Toggle config entries; Not throws for
 * any value other than On or Off.
 */
using System;
using BepInEx.Configuration;

namespace LanleRel.ProtectSpawnerFarms.Common
{
    internal static class ToggleExtensions
    {
        internal static Toggle Not(this Toggle toggle) =>
            toggle switch
            {
                Toggle.On => Toggle.Off,
                Toggle.Off => Toggle.On,
                _ => throw new ArgumentOutOfRangeException(nameof(toggle))
            };

        internal static bool IsOn(this Toggle toggle) => toggle == Toggle.On;

        internal static bool IsOn(this ConfigEntry<Toggle> toggleConfig) => toggleConfig.Value.IsOn();
    }
}
