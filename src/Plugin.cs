/*
 * Entry point of the mod: it builds the settings, applies every Harmony patch in this assembly and
 * reloads the config file when it is edited while the game runs. Edits are noticed in two ways, by
 * a folder watcher whose events are marshalled to the main thread and by a two-second poll in
 * Update. Both paths end in ReloadConfigIfChanged, which compares the file's write time and size
 * with the last values seen. Update also ticks the guard, protection and sync logic, and OnDestroy
 * unpatches and releases shared state.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using LanleRel.ProtectSpawnerFarms.Settings;
using System.Reflection;
using UnityEngine;

namespace LanleRel.ProtectSpawnerFarms
{
    [BepInPlugin(Constants.Plugin.ModGUID, Constants.Plugin.ModName, Constants.Plugin.ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        internal static readonly ManualLogSource ModLogger = BepInEx.Logging.Logger.CreateLogSource(Constants.Plugin.ModName);

        /// <summary>
        /// One instance is shared by all settings entries and is compared by reference in
        /// EnforceServerConfigPatch. Its minimum required version equals its current version, and
        /// it starts locked.
        /// </summary>
        internal static readonly ServerSync.ConfigSync ServerConfigSync = new(Constants.Plugin.ModGUID)
        {
            DisplayName = Constants.Plugin.ModName, CurrentVersion = Constants.Plugin.ModVersion, MinimumRequiredVersion = Constants.Plugin.ModVersion,
            IsLocked = true
        };

        internal static string ConnectionError = string.Empty;

        private readonly Harmony _harmony = new(Constants.Plugin.ModGUID);

        private readonly string _configFileFullPath = Path.Combine(Paths.ConfigPath, Constants.Plugin.ConfigFileName);

        /// <summary>
        /// A length of -1 cannot match a real file, so if the file was missing or unreadable at
        /// startup, the first successful check reloads it.
        /// </summary>
        private long _lastConfigSize = -1;

        private FileSystemWatcher? _configWatcher;
        private DateTime _lastConfigWrite;

        private const float ConfigCheckInterval = 2f;
        private float _nextConfigCheck;

        private void Awake()
        {
            // Settings are bound before patches are applied, so no patched method can read a
            // PluginConfig entry that is still null.
            PluginConfig.Build(Config, ServerConfigSync);

            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            RememberConfigFile();
            SetupWatcher();
        }
        
        private void Update()
        {
            // Unscaled time keeps the two-second poll running even when the game's time scale is
            // changed or set to zero.
            if (Time.unscaledTime >= _nextConfigCheck)
            {
                _nextConfigCheck = Time.unscaledTime + ConfigCheckInterval;
                ReloadConfigIfChanged();
            }

            // All three run every frame, whether or not the config check fired.
            Domain.ServerGuard.Update();
            Domain.SpawnerProtection.Update();
            Domain.Networking.ProtectionSync.Update();
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
            _configWatcher?.Dispose();
            Domain.SessionState.Clear();
            Domain.ProtectedMarker.Dispose();
            Domain.SpawnerHighlight.Dispose();
        }

        private void SetupWatcher()
        {
            try
            {
                // Watches every .cfg file in the folder. Events for other files do nothing,
                // because the reload compares only this mod's file.
                FileSystemWatcher watcher = new(Paths.ConfigPath, "*.cfg")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                watcher.Changed += OnConfigFolderChanged;
                watcher.Created += OnConfigFolderChanged;
                watcher.Renamed += OnConfigFolderChanged;
                // Marshals watcher events onto the main thread, so ReloadConfigIfChanged does not
                // run on a background thread.
                watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
                _configWatcher = watcher;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                // Without a watcher, the Update poll still picks up changes.
                ModLogger.LogWarning($"Config file watcher unavailable, checking {Constants.Plugin.ConfigFileName} every {ConfigCheckInterval} s instead: {exception.Message}");
            }
        }

        private void OnConfigFolderChanged(object sender, FileSystemEventArgs e)
        {
            ReloadConfigIfChanged();
        }

        private void RememberConfigFile()
        {
            try
            {
                FileInfo info = new(_configFileFullPath);
                if (!info.Exists) return;
                _lastConfigWrite = info.LastWriteTimeUtc;
                _lastConfigSize = info.Length;
            }
            catch (IOException)
            {
            }
        }

        private void ReloadConfigIfChanged()
        {
            FileInfo info;
            try
            {
                info = new FileInfo(_configFileFullPath);
                // Reloads only when the file exists and its write time or size differs, so a file
                // rewritten with the same size but a newer timestamp still reloads.
                if (!info.Exists || (info.LastWriteTimeUtc == _lastConfigWrite && info.Length == _lastConfigSize)) return;
            }
            catch (IOException)
            {
                return;
            }

            // The markers are updated before reloading, so repeated events for the same write do
            // not reload twice.
            _lastConfigWrite = info.LastWriteTimeUtc;
            _lastConfigSize = info.Length;

            try
            {
                ModLogger.LogDebug(Constants.DebugMessages.ReadConfigCalled);
                Config.Reload();
                ModLogger.LogInfo($"{Constants.Plugin.ConfigFileName} changed, settings reloaded.");
            }
            catch
            {
                // Leave the marker stale so the next check tries again once the file is readable.
                _lastConfigWrite = default;
                _lastConfigSize = -1;
                ModLogger.LogError(Constants.DebugMessages.ErrorLoadingConfig);
                ModLogger.LogError(Constants.DebugMessages.RequestCheckConfig);
            }
        }
    }
}
