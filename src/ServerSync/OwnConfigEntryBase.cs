/*
 * Wraps config values for synchronization. SyncedConfigEntry reads and writes a BepInEx
 * ConfigEntry, and CustomSyncedValue casts a BoxedValue kept by its base class. Both
 * AssignLocalValue methods choose where a local value goes: the live value, or LocalBaseValue,
 * which holds it aside.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    abstract class OwnConfigEntryBase
    {
        public object? LocalBaseValue;
        public abstract ConfigEntryBase BaseConfig { get; }

        public bool SynchronizedConfig = true;
    }

    [PublicAPI]
    class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        public void AssignLocalValue(T value)
        {
            // With no stored local base value the entry itself changes; otherwise only
            // LocalBaseValue is replaced.
            if (LocalBaseValue == null)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }

    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public T Value
        {
            get => (T)BoxedValue;
            set => BoxedValue = value!;
        }

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default!, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

        public void AssignLocalValue(T value)
        {
            // When the local side owns the value it is set directly; otherwise it is kept in
            // LocalBaseValue.
            if (localIsOwner)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }
}
