using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using FenvaTia.NET.Events;

namespace FenvaTia.NET
{
    /// <summary>
    /// Global configuration object
    /// </summary>
    internal static class Config
    {
        #region Event Handlers

        /// <summary>
        /// Fired when a config setting changes
        /// </summary>
        internal static event ConfigChangedEventHandler ConfigChanged;

        #endregion // Event Handlers

        #region Properties

        /// <summary>
        /// Account email address
        /// </summary>
        static public string AccountEmail
        {
            // Before Load, entries is null: getters return these defaults and setters do nothing.
            get => entries?.AccountEmail ?? string.Empty;
            set
            {
                // Writes to a locked entry, or before Load, are dropped silently and raise no
                // ConfigChanged. Setters change memory only; Save writes to the registry.
                if (LockedEntries.Contains(nameof(AccountEmail)) || entries is null) return;
                // The old value is read through the getter before assignment, so the log shows
                // both values.
                Serilog.Log.Verbose("Modifying config entry {key}: {oldValue} => {newValue}", nameof(AccountEmail), AccountEmail, value);
                entries.AccountEmail = value;
                ConfigChanged?.Invoke(new ConfigChangedEventArgs(nameof(AccountEmail)));
            }
        }

        /// <summary>
        /// Account password
        /// </summary>
        static public string AccountPassword
        {
            get => entries?.AccountPassword ?? string.Empty;
            set
            {
                if (LockedEntries.Contains(nameof(AccountPassword)) || entries is null)
                {
                    return;
                }
                // The password is never logged, unlike the other entries.
                Serilog.Log.Verbose("Modifying config entry {key}", nameof(AccountPassword));
                entries.AccountPassword = value;
                ConfigChanged?.Invoke(new ConfigChangedEventArgs(nameof(AccountPassword)));
            }
        }

        /// <summary>
        /// Push to talk key
        /// </summary>
        static public Key PushToTalk
        {
            // Key.Subtract matches the default in ConfigEntries.ApplyDefaults and the registry
            // loader.
            get => entries?.PushToTalk ?? Key.Subtract;
            set
            {
                if (LockedEntries.Contains(nameof(PushToTalk)) || entries is null) return;
                Serilog.Log.Verbose("Modifying config entry {key}: {oldValue} => {newValue}", nameof(PushToTalk), PushToTalk, value);
                entries.PushToTalk = value;
                ConfigChanged?.Invoke(new ConfigChangedEventArgs(nameof(PushToTalk)));
            }
        }

        /// <summary>
        /// Idicates wether the client should automatically connect once the application is started
        /// and a valid account is configured.
        /// </summary>
        static public bool AutoConnect
        {
            get => entries?.AutoConnect ?? false;
            set
            {
                if (LockedEntries.Contains(nameof(AutoConnect)) || entries is null)
                {
                    return;
                }
                Serilog.Log.Verbose("Modifying config entry {key}: {oldValue} => {newValue}", nameof(AutoConnect), AutoConnect, value);
                entries.AutoConnect = value;
                ConfigChanged?.Invoke(new ConfigChangedEventArgs(nameof(AutoConnect)));
            }
        }

        /// <summary>
        /// Path to X-Plane FMS flightplan folder
        /// </summary>
        static public string XPlaneFMSFolder
        {
            get => entries?.XPlaneFMSFolder ?? string.Empty;
            set
            {
                if (LockedEntries.Contains(nameof(XPlaneFMSFolder)) || entries is null)
                {
                    return;
                }
                Serilog.Log.Verbose("Modifying config entry {key}: {oldValue} => {newValue}", nameof(XPlaneFMSFolder), XPlaneFMSFolder, value);
                entries.XPlaneFMSFolder = value;
                ConfigChanged?.Invoke(new ConfigChangedEventArgs(nameof(XPlaneFMSFolder)));
            }
        }

        #endregion // Properties

        #region Static

        /// <summary>
        /// Set of locked (read-only) entries. Cannot be modified by the user.
        /// </summary>
        internal static IReadOnlySet<string> LockedEntries => _lockedEntries;

        #region Internal

        /// <summary>
        /// Loads the current configuration from registry
        /// </summary>
        /// <param name="regKey">VAR registry key</param>
        internal static void Load(RegistryKey regKey)
        {
            Serilog.Log.Debug("Loading config from registry...");

            // The key is kept for Save. App opens it writable.
            ConfigKey = regKey;
            entries = new(regKey);

            // The password is left out of this snapshot on purpose, so it never reaches the log.
            Serilog.Log.Debug("Config loaded: {@config}", new { entries.AccountEmail, entries.PushToTalk, entries.AutoConnect, entries.XPlaneFMSFolder });
        }


        /// <summary>
        /// Saves the current config to the registry
        /// </summary>
        internal static void Save()
        {
            // Save does nothing until Load has run.
            if (ConfigKey is null || entries is null)
            {
                return;
            }

            ConfigKey.SetValue("AccountEmail", entries.AccountEmail, RegistryValueKind.String);
            ConfigKey.SetValue("AccountPassword", entries.AccountPassword, RegistryValueKind.String);
            ConfigKey.SetValue("PushToTalk", entries.PushToTalk, RegistryValueKind.DWord);
            // AutoConnect is stored as 1 or 0 because the loader treats only a DWord of 1 as true.
            ConfigKey.SetValue("AutoConnect", entries.AutoConnect ? 1 : 0, RegistryValueKind.DWord);
            ConfigKey.SetValue("XPlaneFMSFolder", entries.XPlaneFMSFolder, RegistryValueKind.String);
        }

        /// <summary>
        /// Applies default settings
        /// </summary>
        internal static void ApplyDefaults()
        {
            // This bypasses locked entries and ConfigChanged, and it persists immediately. Account
            // email and password are kept.
            if (ConfigKey is null || entries is null)
            {
                return;
            }

            entries.ApplyDefaults();
            Save();
        }

        /// <summary>
        /// Locks a setting so it cannot be modified by the user.
        /// </summary>
        /// <param name="propertyName">Name of config property to lock.</param>
        /// <returns><c>true</c> if the property was found and locked, <c>false</c> otherwise.</returns>
        internal static bool LockEntry(string propertyName)
        {
            // GetProperty without flags finds public instance and static properties,
            // case-sensitively. Only the public setting properties match, not internal members
            // such as LockedEntries.
            if (typeof(Config).GetProperty(propertyName) is null)
            {
                // Config property not found
                return false;
            }

            // Locking an already locked entry leaves the set unchanged and still returns true.
            _lockedEntries.Add(propertyName);
            Serilog.Log.Verbose("Locking config entry {key}", propertyName);
            return true;
        }


        /// <summary>
        /// Unlocks a setting, allows it to be modified by the user.
        /// </summary>
        /// <param name="propertyName">Name of config property to lock.</param>
        /// <returns><c>true</c> if the property was found and unlocked, <c>false</c> otherwise.</returns>
        internal static bool UnlockEntry(string propertyName)
        {
            if (typeof(Config).GetProperty(propertyName) is null)
            {
                // Config property not found
                return false;
            }
            // Unlocking an entry that was not locked still returns true.
            _lockedEntries.Remove(propertyName);
            Serilog.Log.Verbose("Unlocking config entry {key}", propertyName);
            return true;
        }

        #endregion // Internal

        #endregion // Static
        #region Internals

        #region Declarations

        [Serializable]
        internal class ConfigEntries
        {
            public string AccountEmail { get; set; }
            public string AccountPassword { get; set; }
            public Key PushToTalk { get; set; }
            public bool AutoConnect { get; set; }
            public string XPlaneFMSFolder { get; set; }

            /// <summary>
            /// The strings are initialised first so they are never null. ApplyDefaults then sets
            /// the remaining entries.
            /// </summary>
            public ConfigEntries()
            {
                AccountEmail = string.Empty;
                AccountPassword = string.Empty;
                XPlaneFMSFolder = string.Empty;
                ApplyDefaults();
            }

            internal ConfigEntries(RegistryKey key)
            {
                AccountEmail = LoadRegistryValue(key, "AccountEmail", RegistryValueKind.String, string.Empty);
                Serilog.Log.Verbose("Loading config value {key} => {value}", nameof(AccountEmail), AccountEmail);

                AccountPassword = LoadRegistryValue(key, "AccountPassword", RegistryValueKind.String, string.Empty);
                Serilog.Log.Verbose("Loading config value {key}", nameof(AccountPassword));

                // A DWord comes back as a boxed int, which unboxes directly to Key because Key is
                // an int-based enum.
                PushToTalk = LoadRegistryValue(key, "PushToTalk", RegistryValueKind.DWord, Key.Subtract);
                Serilog.Log.Verbose("Loading config value {key} => {value}", nameof(PushToTalk), PushToTalk);

                AutoConnect = LoadRegistryValue(key, "AutoConnect", RegistryValueKind.DWord, false);
                Serilog.Log.Verbose("Loading config value {key} => {value}", nameof(AutoConnect), AutoConnect);

                XPlaneFMSFolder = LoadRegistryValue(key, "XPlaneFMSFolder", RegistryValueKind.String, string.Empty);
                Serilog.Log.Verbose("Loading config value {key} => {value}", nameof(XPlaneFMSFolder), XPlaneFMSFolder);
            }

            /// <summary>
            /// Loads a value from the registry, if available
            /// </summary>
            /// <typeparam name="T">Expected return value</typeparam>
            /// <param name="key">Registry key to lookup from</param>
            /// <param name="value">Value name</param>
            /// <param name="valueKind">Value type</param>
            /// <param name="defaultValue">Value to return if value is missing or invalid</param>
            /// <returns>Looked-up value or <paramref name="defaultValue"/></returns>
            private T? LoadRegistryValue<T>(RegistryKey key, string value, RegistryValueKind valueKind, T? defaultValue)
            {
                if (!key.GetValueNames().Contains(value))
                {
                    // Value not present, return default
                    return defaultValue;
                }

                // A value of the wrong kind falls back to the default. For example, a String "1"
                // for AutoConnect reads as false.
                if (key.GetValueKind(value) != valueKind)
                {
                    // Value found but unexpected kind, return default
                    return defaultValue;
                }

                object? inval = key.GetValue(value);
                if (inval is null)
                {
                    return defaultValue;
                }

                // If the stored type does not match T, this cast throws instead of returning the
                // default.
                return (T?)inval;
            }

            /// <summary>
            /// Loads a value from the registry, if available
            /// </summary>
            /// <param name="key">Registry key to lookup from</param>
            /// <param name="value">Value name</param>
            /// <param name="valueKind">Value type</param>
            /// <param name="defaultValue">Value to return if value is missing or invalid</param>
            /// <returns>Looked-up value or <paramref name="defaultValue"/></returns>
            private bool LoadRegistryValue(RegistryKey key, string value, RegistryValueKind valueKind, bool defaultValue)
            {
                // Any DWord other than 1 reads as false, so 2 gives false, not true.
                return LoadRegistryValue(key, value, valueKind, defaultValue ? 1 : 0) == 1;
            }

            internal void ApplyDefaults()
            {
                // Account credentials are intentionally not reset here.
                PushToTalk = Key.Subtract;
                AutoConnect = false;
                XPlaneFMSFolder = string.Empty;
            }
        }

        #endregion // Declarations

        #region Fields

        /// <summary>
        /// Set of locked (read-only) settings
        /// </summary>
        private static readonly HashSet<string> _lockedEntries;

        /// <summary>
        /// Registry key for VAR configuration
        /// </summary>
        private static RegistryKey ConfigKey = null;

        /// <summary>
        /// Configuration entries
        /// </summary>
        private static ConfigEntries entries = null;

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// This runs on first access to Config. In App that is Load, which comes after Serilog
        /// setup, so this message reaches the configured logger.
        /// </summary>
        static Config()
        {
            _lockedEntries = new();
            Serilog.Log.Verbose("Initializing static instance of type {type}", typeof(Config).Name);
        }

        #endregion // Constructors

        #endregion // Internals
    }
}
