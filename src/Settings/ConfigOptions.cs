/*
 * Binds settings to the BepInEx config file and registers each with ServerSync in one call.
 * Initialize must run first to store both the file and the sync object; otherwise Config throws
 * InvalidOperationException. The two shorter overloads funnel into the full one, which orders the
 * entry, labels its description as synced or not, and attaches attributes for
 * ConfigurationManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;

namespace LanleRel.ProtectSpawnerFarms.Settings;

internal static class ConfigOptions
{
    /// <summary>
    /// Holds, per group, the Order the next entry will get; it is never reset.
    /// </summary>
    private static readonly Dictionary<string, int> NextOrder = new();
    private static ConfigFile? _configFile;
    private static ConfigSync? _configSync;

    internal static void Initialize(ConfigFile config, ConfigSync configSync)
    {
        _configFile = config;
        _configSync = configSync;
    }

    // Each new entry in a group counts down from 1000, keeping entries in creation order.
    internal static ConfigEntry<T> Config<T>(
        string group, string name, T value, ConfigDescription description,
        bool synchronizedSetting = true, bool advanced = false)
    {
        // Example: in a new group the first entry gets 1000 and leaves 999 for the next, and the
        // third entry gets 998.
        int order = NextOrder.TryGetValue(group, out int next) ? next : 1000;
        NextOrder[group] = order - 1;

        // IsAdvanced stays null rather than false when the entry is not advanced, which leaves the
        // manager's default in place.
        ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes
        {
            Order = order,
            IsAdvanced = advanced ? true : null
        };

        // Existing tags are kept and the attributes object is appended after them; null tags count
        // as none.
        ConfigDescription labelled = new ConfigDescription(
            description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
            description.AcceptableValues,
            (description.Tags ?? Array.Empty<object>()).Append(attributes).ToArray());

        ConfigEntry<T> configEntry = (_configFile
            ?? throw new InvalidOperationException("ConfigOptions is not initialized.")
        ).Bind(group, name, value, labelled);

        (_configSync
            ?? throw new InvalidOperationException("ConfigOptions is not initialized.")
        ).AddConfigEntry(configEntry).SynchronizedConfig = synchronizedSetting;

        return configEntry;
    }

    /// <summary>
    /// This overload never marks the entry as advanced.
    /// </summary>
    internal static ConfigEntry<T> Config<T>(string group, string name, T value, string description,
        bool synchronizedSetting = true) =>
        Config(group, name, value, new ConfigDescription(description), synchronizedSetting);

    internal static ConfigEntry<T> Config<T>(ConfigInfo<T> configInfo) =>
        Config(configInfo.Group, configInfo.Name, configInfo.DefaultValue, configInfo.Description,
            configInfo.Synchronized, configInfo.IsAdvanced);
}
