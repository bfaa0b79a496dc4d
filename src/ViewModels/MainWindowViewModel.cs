using CommunityToolkit.Mvvm.Input;
using Serilog;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FenvaTia.NET.Events;
using FenvaTia.NET.Services;

namespace FenvaTia.NET.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Vereint von <see cref="App.ClientVersion"/> zur Anzeige in der Titelzeile
        /// </summary>
        public string ApplicationVersion { get { return App.ClientVersion; } }

        /// <summary>
        /// Pilot connection state to VAR
        /// </summary>
        public bool PilotConnected { get { return (App.ConnectionService?.ConnectionState ?? false) ? App.ConnectionService?.TransmitSimData ?? false : false; } }

        /// <summary>
        /// Copilot connection state to VAR
        /// </summary>
        public bool CopilotConnected { get { return (App.ConnectionService?.ConnectionState ?? false) && App.ConnectionService?.TransmitSimData == false; } }

        /// <summary>
        /// Button navigation settings icon
        /// </summary>
        public BitmapImage ButtonSettingsIcon
        {
            get
            {
                // The button offers the opposite view: a settings icon on the dashboard, a home
                // icon everywhere else.
                if (Content is DashboardViewModel)
                    return new BitmapImage(new Uri("/Ressources/settings-icon.png", UriKind.Relative));

                return new BitmapImage(new Uri("/Ressources/home.png", UriKind.Relative));
            }
        }

        /// <summary>
        /// Button navigation settings text
        /// </summary>
        public string ButtonSettingsContent
        {
            get
            {
                if (Content is DashboardViewModel)
                    return "Settings";
                else
                    return "Home";
            }
        }

        /// <summary>
        /// Notification opacity (0-100%)
        /// </summary>
        public double NotificationOpacity
        {
            get { return _notificationOpacity; }

            set
            {
                _notificationOpacity = value;

                OnPropertyChanged(nameof(NotificationOpacity));
            }
        }

        /// <summary>
        /// Notification title
        /// </summary>
        public string NotificationTitle
        {
            get { return _notificationTitle; }

            set
            {
                _notificationTitle = value;

                OnPropertyChanged(nameof(NotificationTitle));
            }
        }

        /// <summary>
        /// Notification content
        /// </summary>
        public string NotificationContent
        {
            get { return _notificationContent; }

            set
            {
                _notificationContent = value;

                OnPropertyChanged(nameof(NotificationContent));
            }
        }

        /// <summary>
        /// View displayed content
        /// </summary>
        public ViewModelBase Content
        {
            get { return _content; }

            set
            {
                _content = value;

                OnPropertyChanged(nameof(Content));
            }
        }

        /// <summary>
        /// Notification opacity (0-100%)
        /// </summary>
        private double _notificationOpacity;

        /// <summary>
        /// Notification title
        /// </summary>
        private string _notificationTitle = string.Empty;

        /// <summary>
        /// Notification content
        /// </summary>
        private string _notificationContent = string.Empty;

        /// <summary>
        /// View displayed content
        /// </summary>
        private ViewModelBase _content;

        /// <summary>
        /// Push-to-talk key pressed state
        /// </summary>
        private bool isPressed;

        public MainWindowViewModel(ViewModelBase content, ConnectionService cs)
        {
            Log.Verbose("Initializing new instance of type {type}", nameof(MainWindowViewModel));

            // Links the navigation service to the view model
            NavigationService.Initialize(this);

            // hooks connection state change to update properties
            cs.ConnectionStateChanged += ConnectionStateChanged;

            // Assigned directly, so no PropertyChanged is raised for the initial content.
            _content = content;
        }

        /// <summary>
        /// Connection state changed event, updates view properties
        /// </summary>
        /// <param name="args">Event arguments provided by the sender</param>
        private void ConnectionStateChanged(ConnectionStateChangedEventArgs args)
        {
            // Both states derive from ConnectionService and are not stored, so each connection
            // change must re-announce them.
            OnPropertyChanged(nameof(PilotConnected));
            OnPropertyChanged(nameof(CopilotConnected));
        }

        [RelayCommand]
        public void WindowLoaded()
        {
            // Links the notification service to the view model
            NotificationService.Initialize(this);

            // Displays a welcome notification
            NotificationService.Notify("Welcome!", "Welcome to VAR Client!", TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// Calls to shutdown the app inside of <see cref="MainWindowViewModel"/>
        /// </summary>
        [RelayCommand]
        public void Close()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Calls to minimize the app inside of <see cref="MainWindowViewModel"/>
        /// </summary>
        [RelayCommand]
        public void Minimize()
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Switches between the settings and the dashboard view
        /// </summary>
        [RelayCommand]
        public void NavigateSettings()
        {
            // switches view, persists none
            if (Content is SettingsViewModel)
                NavigationService.Navigate(new DashboardViewModel());
            else
                NavigationService.Navigate(new SettingsViewModel());

            // Updates settings button appearance to reverse currently selected view
            OnPropertyChanged(nameof(ButtonSettingsContent));
            OnPropertyChanged(nameof(ButtonSettingsIcon));
        }

        /// <summary>
        /// Navigates to the dashboard view
        /// </summary>
        [RelayCommand]
        public void NavigateHome()
        {
            // switches view, persists none
            if (Content is not DashboardViewModel)
                NavigationService.Navigate(new DashboardViewModel());

            // Updates settings button appearance to reverse currently selected view
            OnPropertyChanged(nameof(ButtonSettingsContent));
            OnPropertyChanged(nameof(ButtonSettingsIcon));
        }

        /// <summary>
        /// Connects, disconnects or switches the position of the connection to VAR
        /// </summary>
        [RelayCommand]
        public void ToggleConnection(string position)
        {
            // The command parameter is compared case-insensitively; any value other than "pilot"
            // means copilot. A null parameter throws.
            bool pilot = position.ToLower().Equals("pilot");

            // Disconnects from current VAR, since the user pressed the state change button again
            if ((App.ConnectionService?.ConnectionState ?? false) && App.ConnectionService?.TransmitSimData == pilot)
            {
                App.ConnectionService?.Disconnect(false, false);
            }
            // Disconnects from current VAR and reconnects in the other position
            else if ((App.ConnectionService?.ConnectionState ?? false) && App.ConnectionService?.TransmitSimData == !pilot)
            {
                App.ConnectionService?.Disconnect(true, pilot);
            }
            // Establish a new connection
            else
            {
                // Reached whenever not connected, including when ConnectionState is unknown.
                App.ConnectionService?.Connect(pilot);
            }
        }

        /// <summary>
        /// Opens a link in a navigation item
        /// </summary>
        /// <param name="resource">URL to open</param>
        [RelayCommand]
        public void OpenResource(string resource)
        {
            if (string.IsNullOrEmpty(resource)) return;

            // Shell execution lets the system open a URL or file with its default handler.
            Process.Start(new ProcessStartInfo { FileName = resource, UseShellExecute = true });
        }

        /// <summary>
        /// Open debug view on Ctrl+Shift+Alt, otherwise shows the log file
        /// </summary>
        [RelayCommand]
        public void VersionClick()
        {
            // debug viewport
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftAlt))
            {
                App.DebugService?.Activate();

                return;
            }

            // otherwise try to show log file
            if (string.IsNullOrEmpty(App.LogFilePath)) return;

            // Opens Explorer with the log file selected rather than opening the file itself.
            Process.Start(new ProcessStartInfo { FileName = "explorer", Arguments = "/select," + App.LogFilePath, UseShellExecute = true });
        }

        /// <summary>
        /// Checks for registered hotkeys
        /// </summary>
        public void CheckHotkeys(object sender, EventArgs e)
        {
            // Only an explicit false skips; a null connection service still evaluates the keys,
            // though the emits then do nothing.
            if (App.ConnectionService?.ConnectionState == false) return;

            // isPressed turns the polled key state into edge events, so one PTT start and one stop
            // are emitted per press instead of one per poll.
            if (Keyboard.IsKeyDown(Config.PushToTalk) && !isPressed)
            {
                Log.Debug("Voice transmission started");
                App.ConnectionService?.VARConnection.EmitPTT(true);

                NotificationService.NotifyDebug("Voice Transmission", "Transmitting...", TimeSpan.FromSeconds(1));

                isPressed = true;
            }

            if (Keyboard.IsKeyUp(Config.PushToTalk) && isPressed)
            {
                Log.Debug("Voice transmission ended");
                App.ConnectionService?.VARConnection.EmitPTT(false);

                NotificationService.NotifyDebug("Voice Transmission", "Stopped transmitting...", TimeSpan.FromSeconds(1));

                isPressed = false;
            }
        }

        public override void Dispose()
        {
        }
    }
}
