/*
 * Holds everything needed to bind one setting: section, key, description, default value, whether
 * the server syncs it and whether it is advanced. The string constructor wraps the text in a plain
 * ConfigDescription, and every setting is synced unless false is passed.
 */
using System.Diagnostics.CodeAnalysis;
using BepInEx.Configuration;

namespace LanleRel.ProtectSpawnerFarms.Settings
{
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
}
