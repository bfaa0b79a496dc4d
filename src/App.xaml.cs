using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using FenvaTia.NET.Models.Game;
using FenvaTia.NET.Models.VAR;
using FenvaTia.NET.Services;
using FenvaTia.NET.ViewModels;

namespace FenvaTia.NET
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        #region Static

        #region Constants

        /// <summary>
        /// Registry root key for VAR configuration
        /// </summary>
        internal static readonly string REGISTRY_ROOT  = @"Software\Virtual Air Rescue\Desktop Client";

        #endregion // Constants

        #region Properties

        /// <summary>
        /// Data directory for logs, crash dumps etc.
        /// </summary>
        internal static string DataDirectory;

        /// <summary>
        /// Path to where the latest log is saved.
        /// </summary>
        internal static string LogFilePath;

        /// <summary>
        /// VAR connections service instance
        /// </summary>
        internal static VARConnection VARConnection;

        /// <summary>
        /// Game manager service instance
        /// </summary>
        internal static GameManager GameManager;

        /// <summary>
        /// Client connnection service instance
        /// </summary>
        internal static ConnectionService ConnectionService;

        /// <summary>
        /// Debug service instance
        /// </summary>
        internal static DebugService DebugService;

        /// <summary>
        /// Current client version
        /// </summary>
        public static string ClientVersion => System.Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion") ?? "?.?.?.?";

        #endregion // Properties

        #endregion // Static

        /// <summary>
        /// Order matters here. Serilog is configured before the first log call, and Config.Load
        /// runs before the services and the auto-connect check that read it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Register text encodings
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Gather startup parameters
            Dictionary<string, string> args = GatherStartupArgs();

            // Get or create registry key.
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(App.REGISTRY_ROOT, true);
            // OpenSubKey returns null when the key does not exist yet, for example on first run.
            // Both paths open it writable so Config.Save can write through it later.
            if (regKey is null)
            {
                regKey = Registry.CurrentUser.CreateSubKey(App.REGISTRY_ROOT, true);
            }

            // Get the data directory path
            if (regKey.GetValue("DataDirectory") is string dataDirPath)
            {
                DataDirectory = dataDirPath;
            }
            else
            {
                DataDirectory = Path.Combine
                (
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Virtual Air Rescue"
                );
                // Persisting the default means later runs read the same path from the registry
                // instead of recomputing it.
                regKey.SetValue("DataDirectory", DataDirectory, RegistryValueKind.String);
            }

            // Create data directory, if missing
            if (!Directory.Exists(DataDirectory))
            {
                // The folder must exist before SetupSerilog moves or creates log files and before
                // the launcher is copied into it.
                Directory.CreateDirectory(DataDirectory);
            }

            // Setup Serilog
            SetupSerilog(DataDirectory, args);
            Log.Information("Starting VAR-Client v{version}", ClientVersion);
            Log.Information("Startup args: {args}", args);

            // Generic error handling
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Ensure launcher is available in data dir
            Log.Information("Copying launcher to {dataDir}", DataDirectory);
            // The source is taken from the client's own folder, whatever the working directory.
            // Overwriting refreshes the copy on every start.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "FenvaTia.Launcher.exe"), Path.Combine(DataDirectory, "FenvaTia.Launcher.exe"), true);

            // Initialize static config class
            Config.Load(regKey);

            // Init static AppData instance
            Log.Debug("Starting main application");
            // Construction order follows the constructor dependencies: GameManager takes
            // VARConnection, and ConnectionService takes both.
            VARConnection = new VARConnection();
            GameManager = new GameManager(VARConnection);
            ConnectionService = new ConnectionService(VARConnection, GameManager);
            DebugService = new DebugService(args);

            // Init view models
            ViewModelBase dashViewModel = new DashboardViewModel();
            MainWindow = new MainWindow(new MainWindowViewModel(dashViewModel, ConnectionService));
            MainWindow.Show();

            base.OnStartup(e);

            // Handle autoconnect
            if (Config.AutoConnect)
            {
                Log.Information("Auto-Connect is active");
                // Auto-connect only runs after the main window is shown and only when the stored
                // AutoConnect value is 1.
                ConnectionService.Connect(true);
            }
        }

        /// <summary>
        /// Each activation entry is split at '?', and the query text is parsed into the table. For
        /// example, "x.application?log-level=trace&amp;a=1" gives {log-level: trace, a: 1}. A
        /// missing or non-numeric count gives an empty table. Entries without '?' are skipped. A
        /// key repeated in a later entry overwrites the earlier value.
        /// </summary>
        private Dictionary<string, string> GatherStartupArgs()
        {
            // Check if the args table exists
            if (System.Environment.GetEnvironmentVariable("ClickOnce_ActivationData_Count") is not string entriesRaw
                || !int.TryParse(entriesRaw, out int entryCount))
            {
                // Return empty table if not
                return new();
            }

            Dictionary<string, string> args = new();
            for (int i = 0; i < entryCount; i++)
            {
                // Get current table entry
                if (System.Environment.GetEnvironmentVariable($"ClickOnce_ActivationData_{i}") is string rawArgs)
                {
                    // Parse query
                    string[] parts = rawArgs.Split('?');
                    if (parts.Length < 2)
                    {
                        continue;
                    }
                    // With several '?' characters, only the text between the first and second one
                    // is used.
                    string query = parts[1];

                    System.Collections.Specialized.NameValueCollection parsed = System.Web.HttpUtility.ParseQueryString(query);
                    foreach (string? key in parsed.AllKeys)
                    {
                        // A bare token without '=' comes back under a null key and is dropped.
                        if (key is not null)
                        {
                            // A key repeated within one query yields its values joined by commas.
                            args[key] = parsed[key]!;
                        }
                    }
                }
            }
            return args;
        }

        /// <summary>
        /// This only records the exception; it does not stop the process from terminating.
        /// ExceptionObject is logged as null when it is not an Exception.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception:");
        }

        /// <summary>
        /// The services are null when startup failed before constructing them, hence the
        /// null-conditional calls.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Disconnect from services
            ConnectionService?.Disconnect(false, false);
            DebugService?.Deactivate();

            base.OnExit(e);
        }

        private void SetupSerilog(string dataDir, Dictionary<string, string> args)
        {
            LogFilePath = Path.Combine(dataDir, "latest.log");

            // Move old log file
            if (File.Exists(LogFilePath))
            {
                // Only one previous run is kept; an older prev.log is overwritten.
                File.Move(LogFilePath, Path.Combine(dataDir, "prev.log"), true);
            }

            // Replace serilog instance
            Serilog.LoggerConfiguration baseConfig = new LoggerConfiguration()
                .Destructure.ToMaximumDepth(4)
                .Destructure.ToMaximumStringLength(10)
                .Destructure.ToMaximumCollectionCount(10)
                .WriteTo.File
                (
                    new CompactJsonFormatter(),
                    path: LogFilePath,
                    restrictedToMinimumLevel: LogEventLevel.Verbose,
                    fileSizeLimitBytes: 1024 * 1024 * 1024
                );

            // Apply desired level
            LoggerConfiguration finalConfig;
            // The level comes from the "log-level" start-up parameter and is matched
            // case-sensitively. A missing or unrecognised value selects Debug, and "trace" maps to
            // Verbose. The sink accepts Verbose, so this minimum level is the only filter.
            switch (args.TryGetValue("log-level", out string logLevel) ? logLevel : string.Empty)
            {
                default:
                    finalConfig = baseConfig.MinimumLevel.Debug();
                    break;
                case "fatal":
                    finalConfig = baseConfig.MinimumLevel.Fatal();
                    break;
                case "error":
                    finalConfig = baseConfig.MinimumLevel.Error();
                    break;
                case "warn":
                    finalConfig = baseConfig.MinimumLevel.Warning();
                    break;
                case "info":
                    finalConfig = baseConfig.MinimumLevel.Information();
                    break;
                case "trace":
                    finalConfig = baseConfig.MinimumLevel.Verbose();
                    break;
            }

            // Anything logged before this assignment went to Serilog's default silent logger.
            Log.Logger = finalConfig.CreateLogger();
        }
    }
}
