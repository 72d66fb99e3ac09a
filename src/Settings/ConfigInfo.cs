/*
 * Holds everything needed to bind one setting before a config file exists, and
 * ConfigOptions.Config reads it back field by field. The string constructor wraps the text in a
 * ConfigDescription with no acceptable-value range. Settings are synchronized unless told
 * otherwise, and IsAdvanced is the only value that can change after construction.
 */
using BepInEx.Configuration;

namespace LanleRel.ProtectSpawnerFarms.Settings;

internal sealed class ConfigInfo<T>
{
    internal string Group { get; }
    internal string Name { get; }
    internal ConfigDescription Description { get; }
    internal T DefaultValue { get; }
    internal bool Synchronized { get; }
    internal bool IsAdvanced { get; set; }

    internal ConfigInfo(string group, string name, string description, T defaultValue, bool synchronized = true)
        : this(group, name, new ConfigDescription(description), defaultValue, synchronized)
    {
    }

    internal ConfigInfo(string group, string name, ConfigDescription description, T defaultValue, bool synchronized = true)
    {
        Group = group;
        Name = name;
        Description = description;
        DefaultValue = defaultValue;
        Synchronized = synchronized;
    }
}
