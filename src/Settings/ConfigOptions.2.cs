/*
 * Binds settings to the BepInEx config file and registers each one with ServerSync in a single
 * step. Initialize must run first, or Config throws InvalidOperationException. Each bound entry
 * gets a description suffix saying whether it is synced, plus a ConfigurationManager attributes
 * object appended to its tags that carries a per-section order number and the advanced flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace LanleRel.ProtectSpawnerFarms.Settings
{
    internal static class ConfigOptions
    {
        private static ConfigFile? _configFile;

        private static ServerSync.ConfigSync? _configSync;

        private static readonly Dictionary<string, int> NextOrder = [];

        internal static void Initialize(ConfigFile config, ServerSync.ConfigSync configSync)
        {
            _configFile = config;
            _configSync = configSync;
        }

        internal static ConfigEntry<T> Config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true, bool advanced = false)
        {
            // Order counts down per section from 1000 in binding order: the first entry of a
            // section gets 1000 and the second gets 999. The dictionary is static, so the count
            // continues across calls.
            int order = NextOrder.TryGetValue(group, out int previous) ? previous : 1000;
            NextOrder[group] = order - 1;

            ConfigurationManagerAttributes attributes = new()
            {
                Order = order, IsAdvanced = advanced ? true : null
            };
            ConfigDescription extendedDescription = new(description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"), description.AcceptableValues,
                ((object[])description.Tags ?? Array.Empty<object>()).Append(attributes).ToArray());

            ConfigEntry<T> configEntry = (_configFile ?? throw new InvalidOperationException("ConfigOptions is not initialized.")).Bind(group, name, value, extendedDescription);
            // The flag on the registration returned by AddConfigEntry marks whether ServerSync
            // synchronizes this entry.
            _ = (_configSync ?? throw new InvalidOperationException("ConfigOptions is not initialized.")).AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// This overload never marks an entry as advanced.
        /// </summary>
        internal static ConfigEntry<T> Config<T>(string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return Config(group, name, value, new ConfigDescription(description), synchronizedSetting);
        }

        internal static ConfigEntry<T> Config<T>(ConfigInfo<T> configInfo)
        {
            return Config(configInfo.Group, configInfo.Name, configInfo.DefaultValue, configInfo.Description, configInfo.Synchronized, configInfo.IsAdvanced);
        }
    }

    internal sealed class ConfigurationManagerAttributes
    {
        [UsedImplicitly] public int? Order;
        [UsedImplicitly] public bool? Browsable;
        [UsedImplicitly] public string? Category;
        [UsedImplicitly] public bool? IsAdvanced;
        [UsedImplicitly] public bool? ReadOnly;
        [UsedImplicitly] public string? DispName;
    }
}
