using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using FenvaTia.NET.Models.Game;
using Application = System.Windows.Application;

namespace FenvaTia.NET.ViewModels
{
    internal partial class SettingsViewModel : ViewModelBase
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsViewModel"/> class.
        /// </summary>
        public SettingsViewModel() : base()
        {
            // Log
            Log.Verbose("Initializing new instance of type {type}", nameof(SettingsViewModel));
        }

        #endregion

        #region Relay commands

        /// <summary>
        /// Saves changes to the settings and persists them.
        /// </summary>
        [RelayCommand]
        private void SaveChanges()
        {
            // Log
            Log.Information("Saving settings");

            // Check for locked account email.
            if (_accountEmail != string.Empty && Config.LockedEntries.Contains(nameof(Config.AccountEmail)))
                // Locked entry found.
                return;

            // Check for locked account password.
            if (_accountPassword != string.Empty && Config.LockedEntries.Contains(nameof(Config.AccountPassword)))
                // Locked entry found.
                return;

            // Save account email.
            Config.AccountEmail = AccountEmail;
            // Clearing the pending value makes the getter fall back to the value just stored in
            // Config, so the field shows the saved email.
            AccountEmail = string.Empty;

            // Save account password.
            Config.AccountPassword = AccountPassword;
            // Same fallback as for the email: once cleared, the getter reads the saved password
            // from Config.
            AccountPassword = string.Empty;

            // Save and reset the config.
            Config.Save();
            // Set after the setters above, because each of them marks the settings dirty again.
            Dirty = false;

            // Log
            Log.Verbose("Settings saved");
        }

        /// <summary>
        /// Discards changes made to the settings without saving them.
        /// </summary>
        [RelayCommand]
        private void DiscardChanges()
        {
            // Log
            Log.Debug("Discarding setting changes");

            // Discard changes.
            AccountEmail = string.Empty;
            // Clearing the pending values makes both getters show the stored Config values again,
            // which discards the edits.
            AccountPassword = string.Empty;
            // Set last, because the setters above mark the settings dirty.
            Dirty = false;
        }

        /// <summary>
        /// Sets a new voice hotkey.
        /// </summary>
        [RelayCommand]
        private void SetVoiceHotkey()
        {
            // Define handler.
            void VoiceHotkeyHandler(object sender, System.Windows.Input.KeyEventArgs e)
            {
                // The key name is logged alongside its numeric value written in hex.
                Log.Information("New PTT key set to {keyName} (0x{keyCode:x})", e.Key.ToString(), e.Key);
                Config.PushToTalk = e.Key;
                Config.Save();
                VoiceHotkey = string.Empty;
                // The handler detaches itself, so only the first key pressed after the command is
                // captured as the new push-to-talk key.
                System.Windows.Input.Keyboard.RemoveKeyDownHandler(Application.Current.MainWindow, VoiceHotkeyHandler);
            };

            // Show info.
            VoiceHotkey = "-REC-";

            // Register temporary handler.
            Log.Information("Waiting for new PTT key to be pressed");
            // The handler is attached to the main window, so the key is only captured while that
            // window has keyboard focus.
            System.Windows.Input.Keyboard.AddKeyDownHandler(Application.Current.MainWindow, VoiceHotkeyHandler);
        }

        /// <summary>
        /// Sets the X-Plane FMS folder to be used by the file watcher.
        /// </summary>
        [RelayCommand]
        private void SetXPlaneFMSFolder()
        {
            // Multiselect is off, so FolderName holds the single chosen folder.
            OpenFolderDialog folderDialog = new OpenFolderDialog()
            {
                AddToRecent = false,
                Multiselect = false,
                DereferenceLinks = true,
                Title = "VAR Desktop Client - Choose X-Plane FMS folder"
            };

            // Display dialog.
            if ((folderDialog.ShowDialog() ?? false) && folderDialog.FolderName.EndsWith(Path.Combine("Output", "FMS plans")))
            {
                // Only reached when the chosen path ends in "Output\FMS plans"; any other folder
                // is ignored and nothing is saved.
                Config.XPlaneFMSFolder = folderDialog.FolderName;
                Config.Save();
                // The getter derives its value from Config, so the change has to be announced by
                // hand.
                OnPropertyChanged(nameof(XPlaneFMSFolder));
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Releases resources held by the view model.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Private <see cref="bool"/> backing store for <see cref="Dirty"/>.
        /// </summary>
        private bool _dirty = false;

        #endregion

        #region Private backing stores

        /// <summary>
        /// Private <see cref="string"/> backing store for <see cref="AccountEmail"/>.
        /// </summary>
        private string _accountEmail = string.Empty;

        /// <summary>
        /// Private <see cref="string"/> backing store for <see cref="AccountPassword"/>.
        /// </summary>
        private string _accountPassword = string.Empty;

        /// <summary>
        /// Private <see cref="string"/> backing store for <see cref="VoiceHotkey"/>.
        /// </summary>
        private string _voiceHotkey = string.Empty;

        #endregion

        #region Public properties

        /// <summary>
        /// <see cref="string"/> containing user's VA Radio account email.
        /// </summary>
        public string AccountEmail
        {
            // An empty pending value means no edit has been made, so the stored value is shown.
            // Because of this, a field cannot be cleared by typing an empty string.
            get => _accountEmail == string.Empty ? Config.AccountEmail : _accountEmail;
            set
            {
                _accountEmail = value;
                // Any assignment marks the settings dirty, even one that sets the same value
                // again.
                Dirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// <see cref="string"/> containing user's VA Radio account password.
        /// </summary>
        public string AccountPassword
        {
            // Same fallback as AccountEmail: an empty pending value shows the stored password.
            get => _accountPassword == string.Empty ? Config.AccountPassword : _accountPassword;
            set
            {
                _accountPassword = value;
                Dirty = true;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// <see cref="string"/> containing user's voice hotkey.
        /// </summary>
        public string VoiceHotkey
        {
            // While a new key is being recorded this holds "-REC-"; otherwise it shows the
            // configured push-to-talk key.
            get => _voiceHotkey == string.Empty ? Config.PushToTalk.ToString() : _voiceHotkey;
            set
            {
                _voiceHotkey = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// <see cref="bool"/> flag determining whether client connects to VAR servers automatically. 
        /// </summary>
        public bool AutoConnect
        {
            get => Config.AutoConnect;
            set
            {
                // Unlike the account fields, this writes straight to Config and is saved at once,
                // without going through SaveChanges.
                Config.AutoConnect = value;
                Config.Save();
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// <see cref="bool"/> flag determining whether client manages auto-start.
        /// </summary>
        public bool AutoStartMSFS
        {
            get => MSFSConnection.HasAutoStart();
            set
            {
                // Writes at once through MSFSConnection and bypasses Dirty; the getter reads the
                // current state back from there.
                MSFSConnection.SetAutoStart(value);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// <see cref="string"/> containing short version of X-Plane FMS folder.
        /// </summary>
        public string XPlaneFMSFolder
        {
            get
            {
                if (string.IsNullOrEmpty(Config.XPlaneFMSFolder)) return string.Empty;

                // Only the last path component is shown, behind a "...\" prefix. For example,
                // "C:\X\Output\FMS plans" shows as "...\FMS plans".
                string shortXPlaneFMSFolder = @"...\";
                string[] fmsFolderComponents = Config.XPlaneFMSFolder.Split(@"\");
                shortXPlaneFMSFolder += fmsFolderComponents[fmsFolderComponents.Length - 1];
                return shortXPlaneFMSFolder;
            }
        }

        /// <summary>
        /// <see cref="bool"/> flag determining whether settings have unsaved changes.
        /// </summary>
        public bool Dirty
        {
            get => _dirty;
            set
            {
                _dirty = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
