/*
 * Keeps one LauncherSettings instance for the whole process and mirrors it to AppSettings.json in
 * an AlreVik folder under the user's roaming application-data folder. The static constructor sets
 * the path and loads the file on first use of any member, so callers never see an unloaded state.
 * Loading, saving and the update methods all hold _lock. Because C# locks are reentrant on the
 * same thread, LoadSettings and the update methods can call SaveSettings while they already hold
 * it. Updates change the object in memory first, then write the whole object back through a
 * temporary file.
 */
using System;
using System.IO;
using System.Text.Json;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services
{
    public static class SettingsManager
    {
        /// <summary>
        /// Guards the _settings reference and the file on disk; Settings, LoadSettings,
        /// SaveSettings, both update methods and GetEffectiveUpdateURL take it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Non-null once LoadSettings returns, since every branch there assigns either the parsed
        /// object or fresh defaults.
        /// </summary>
        private static LauncherSettings _settings;
        private static string _settingsPath;

        /// <summary>
        /// Runs on first access to any static member. The path must be set before LoadSettings,
        /// which reads it.
        /// </summary>
        static SettingsManager()
        {
            // Determine AppData folder on first initialization
            var baseFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                "AlreVik"
            );

            Directory.CreateDirectory(baseFolder);

            _settingsPath = Path.Combine(baseFolder, "AppSettings.json");

            LoadSettings(); // Automatically loads or creates defaults
        }

        /// <summary>
        /// Returns the shared instance itself, not a copy. The lock covers only the reference read,
        /// and edits made through the returned object reach disk only when SaveSettings or an
        /// update method runs.
        /// </summary>
        public static LauncherSettings Settings
        {
            get
            {
                lock (_lock)
                {
                    return _settings;
                }
            }
            private set
            {
                lock (_lock)
                {
                    _settings = value;
                }
            }
        }

        // -------------------------------------------------------------
        // DEBUG FUNCTION — helps verify what is stored on disk
        // -------------------------------------------------------------
        public static void DebugCurrentState(string context)
        {
            lock (_lock)
            {
                if (File.Exists(_settingsPath))
                {
                    try
                    {
                        var content = File.ReadAllText(_settingsPath);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        // -------------------------------------------------------------
        // PUBLIC PATH GETTER
        // -------------------------------------------------------------
        public static string SettingsPath => _settingsPath;

        // -------------------------------------------------------------
        // LOAD SETTINGS
        // -------------------------------------------------------------
        public static void LoadSettings()
        {
            // Outcomes: a missing file, a blank file, or a file holding only the JSON literal null
            // each give defaults that are written back. Malformed JSON gives defaults and a write
            // whose failure is ignored. Any other failure gives defaults in memory, written only
            // if the file is absent.
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_settingsPath))
                    {
                        var json = File.ReadAllText(_settingsPath);

                        // Whitespace-only content counts as empty, so a file holding just a
                        // newline is replaced with the defaults.
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            _settings = CreateDefaultSettings();
                            SaveSettings();
                        }
                        else
                        {
                            // Case-insensitive matching lets a key such as gamePath bind to
                            // GamePath; SaveSettings sets no naming policy when writing.
                            var options = new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            };

                            var loadedSettings = JsonSerializer.Deserialize<LauncherSettings>(json, options);

                            // Deserialize returns null when the whole content is the JSON literal
                            // null; that case is handled like an empty file.
                            if (loadedSettings != null)
                            {
                                _settings = loadedSettings;
                            }
                            else
                            {
                                _settings = CreateDefaultSettings();
                                SaveSettings();
                            }
                        }
                    }
                    else
                    {
                        _settings = CreateDefaultSettings();
                        SaveSettings();
                    }
                }
                catch (JsonException ex)
                {
                    // Malformed content is overwritten with the defaults if the save succeeds. A
                    // failing save is swallowed, so LoadSettings does not throw from here.
                    _settings = CreateDefaultSettings();

                    try { SaveSettings(); } catch (Exception e2) { }
                }
                catch (Exception ex)
                {
                    _settings = CreateDefaultSettings();

                    // A file that is there but could not be read, such as one locked by another
                    // process, is not overwritten with the defaults.
                    if (!File.Exists(_settingsPath))
                        try { SaveSettings(); } catch (Exception e2) { }
                }
            }
        }

        // -------------------------------------------------------------
        // SAVE SETTINGS
        // -------------------------------------------------------------
        public static void SaveSettings()
        {
            // Callers that already hold _lock (LoadSettings, UpdateGamePath, UpdateSettings)
            // re-enter it without blocking.
            lock (_lock)
            {
                try
                {
                    // Returns without writing and without error while nothing is loaded.
                    if (_settings == null)
                        return;

                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true
                    };

                    string json = JsonSerializer.Serialize(_settings, options);

                    var folder = Path.GetDirectoryName(_settingsPath);
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);

                    // Write to temp file first (safer)
                    string tempPath = _settingsPath + ".tmp";
                    // The temporary file sits beside the target, e.g. AppSettings.json.tmp in the
                    // same folder, so the move below stays on one volume.
                    File.WriteAllText(tempPath, json);

                    // Replace original in one step, so a crash leaves either the old file or the
                    // new one in place.
                    File.Move(tempPath, _settingsPath, true);

                    // Verify
                    if (File.Exists(_settingsPath))
                    {
                        var fi = new FileInfo(_settingsPath);
                        var size = fi.Length;
                    }
                }
                catch (Exception ex)
                {
                    // Removes a leftover temporary file, ignoring its own errors, so the next save
                    // starts without one.
                    try
                    {
                        // Clean up temp file if exists
                        string tempPath = _settingsPath + ".tmp";
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch { }

                    // Rethrows the original exception with its stack trace. LoadSettings swallows
                    // it; UpdateGamePath and UpdateSettings pass it on to their callers.
                    throw;
                }
            }
        }

        // -------------------------------------------------------------
        // UPDATE GAME PATH
        // -------------------------------------------------------------
        public static bool UpdateGamePath(string newPath)
        {
            lock (_lock)
            {
                try
                {
                    if (_settings == null)
                        return false;

                    // Ordinal comparison: an identical path returns false and skips the disk
                    // write, while a change only in letter case counts as new.
                    if (_settings.GamePath == newPath)
                        return false;

                    var oldPath = _settings.GamePath;
                    // The value changes in memory before the save, so if SaveSettings throws,
                    // _settings holds the new path while the file keeps the old one.
                    _settings.GamePath = newPath;

                    SaveSettings();

                    return true;
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }

        // -------------------------------------------------------------
        // UPDATE ANY SETTING (generic)
        // -------------------------------------------------------------
        public static void UpdateSettings(Action<LauncherSettings> updateAction)
        {
            lock (_lock)
            {
                try
                {
                    // A null action is ignored rather than rejected.
                    if (_settings == null || updateAction == null)
                        return;

                    // The action runs while _lock is held, so other threads using these methods
                    // wait for it. If the action throws, its partial changes stay in memory and
                    // nothing is saved.
                    updateAction(_settings);

                    SaveSettings();
                }
                catch (Exception ex)
                {

                    throw;
                }
            }
        }

        /// <summary>
        /// Every fallback in LoadSettings uses these values; GamePath starts empty, so callers must
        /// handle an unset game folder.
        /// </summary>
        private static LauncherSettings CreateDefaultSettings()
        {
            return new LauncherSettings
            {
                Use3DMode = false,
                UseDirectX11 = false,
                UseVSync60FPS = false,
                GamePath = "",
                UpdateUrl = "https://downloads.example/patches/client-patch.zip"
            };
        }

        // -------------------------------------------------------------
        // Get effective update URL
        // -------------------------------------------------------------
        public static string GetEffectiveUpdateURL()
        {
            lock (_lock)
            {
                // Only a null UpdateUrl falls back to the default address; an empty string read
                // from the file is returned unchanged.
                return _settings?.UpdateUrl ?? "https://downloads.example/patches/client-patch.zip";
            }
        }

        // -------------------------------------------------------------
        // Force reload from disk (useful for debugging)
        // -------------------------------------------------------------
        public static void ReloadSettings()
        {
            // LoadSettings assigns a new object, so unsaved changes are lost and any instance
            // obtained earlier from Settings is no longer the one that gets saved.
            LoadSettings();
        }

        // -------------------------------------------------------------
        // Get detailed debug info about settings file
        // -------------------------------------------------------------
        public static string GetSettingsDebugInfo()
        {
            try
            {
                bool fileExists = File.Exists(_settingsPath);
                long fileSize = fileExists ? new FileInfo(_settingsPath).Length : 0;
                // The last write time is local time. With no file, the size is reported as 0 and
                // the date as N/A.
                string lastModified = fileExists ? File.GetLastWriteTime(_settingsPath).ToString("yyyy-MM-dd HH:mm:ss") : "N/A";

                return $"Settings Path: {_settingsPath}\nExists: {fileExists}\nSize: {fileSize} bytes\nLast Modified: {lastModified}\nCurrent GamePath: '{_settings?.GamePath}'";
            }
            catch (Exception ex)
            {
                // A file-system error is returned as part of the text instead of being thrown.
                return $"Error getting debug info: {ex.Message}";
            }
        }
    }
}
