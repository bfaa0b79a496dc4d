using HandyControl.Tools.Extension;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using FenvaTia.NET.Models.Game;

namespace FenvaTia.NET.Services
{
    /// <summary>
    /// Runs the debug console: it allocates a Win32 console and dispatches the lines read from it
    /// to the registered commands.
    /// </summary>
    public class DebugService
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="DebugService"/>.
        /// </summary>
        public DebugService(Dictionary<string, string> startupArgs)
        {
            // Register commands.
            RegisterCommands();

            // Check if console toggling is on.
            if (startupArgs.ContainsKey("console")) Activate();
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Indicates whether service is currently active.
        /// </summary>
        public bool Active { get; private set; }

        #endregion

        #region Allocators
        // Manage allocation.
        [DllImport("Kernel32")]
        private static extern void AllocConsole();

        /// <summary>
        /// Native console allocation; this is only called from Activate and Deactivate, which keep
        /// Active in step with it.
        /// </summary>
        [DllImport("Kernel32")]
        private static extern void FreeConsole();
        #endregion

        #region Console commands
        /// <summary>
        /// Shape shared by all commands: the command name, a flag asking for usage only, and the
        /// words after the command.
        /// </summary>
        public delegate void ConsoleCommand(string name, bool help, params string[] args);
        /// <summary>
        /// Keys are matched exactly and case-sensitively against the first word typed.
        /// </summary>
        private Dictionary<string, ConsoleCommand> RegisteredCommands = new Dictionary<string, ConsoleCommand>();

        #endregion

        #region Console output
        /// <summary>
        /// Logged at Fatal level, so debug output shows up whatever minimum log level is
        /// configured.
        /// </summary>
        public static void Write(string message)
        {
            // Show in console and write to log.
            Console.WriteLine(message);
            Serilog.Log.Fatal($"DBG OUT: {message}");
        }
        #endregion

        #region Private fields

        /// <summary>
        /// <see cref="Task"/> backgroung task collecting console input.
        /// </summary>
        private Task ConsoleReader;

        /// <summary>
        /// <see cref="CancellationTokenSource"/> handle for token cancelling console input collector.
        /// </summary>
        private CancellationTokenSource ConsoleCancel;
        #endregion

        #region Internal methods

        /// <summary>
        /// Activates debug service.
        /// </summary>
        internal void Activate()
        {
            // Skip if already active.
            if (Active)
                return;

            // Spawn console.
            AllocConsole();

            // Spawn console reader.
            ConsoleCancel = new CancellationTokenSource();
            // ConsoleLoop checks the token before each read, so cancelling ends the loop.
            ConsoleReader = Task.Run(() => ConsoleLoop(ConsoleCancel.Token), ConsoleCancel.Token);

            // Set state variable.
            Active = true;
        }

        /// <summary>
        /// Deactivates debug service.
        /// </summary>
        internal void Deactivate()
        {
            // Skip if already inactive.
            if (!Active)
                return;

            // Stop console reader.
            ConsoleCancel?.Cancel();

            // Close console.
            FreeConsole();

            // Set state variable.
            Active = false;
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Registers all built-in debug commands.
        /// </summary>
        private void RegisterCommands()
        {
            // Register commands.
            RegisteredCommands.Add("help", DBG_HelpCommand);
            // Dictionary.Add throws on a duplicate key, so every command name must be unique. A
            // second call to RegisterCommands would throw.
            RegisteredCommands.Add("connect_toggle_server", ConnectionService.DBG_Server_Toggle_Connection);
            RegisteredCommands.Add("connect_toggle_game", ConnectionService.DBG_Game_Toggle_Connection);
            RegisteredCommands.Add("var_server_address", FenvaTia.NET.Models.VAR.VARConnection.DBG_Server_Address);
            RegisteredCommands.Add("var_handle_event", FenvaTia.NET.Models.VAR.VARConnection.DBG_Handle_Event);
            RegisteredCommands.Add("hpg_dump_received_data", HPGConnection.DBG_Dump_Received_Data);
            RegisteredCommands.Add("hpg_ping_service_connection", HPGConnection.DBG_Ping_Service_Connection);
            RegisteredCommands.Add("hpg_mission_scenario_number", HPGConnection.DBG_Mission_Scenario_Number);
            RegisteredCommands.Add("hpg_mission_propose_location", HPGConnection.DBG_Mission_Propose_Location);
            RegisteredCommands.Add("hpg_mission_send_propose_command", HPGConnection.DBG_Mission_Send_Propose_Command);
            RegisteredCommands.Add("hpg_mission_get_accident_location", HPGConnection.DBG_Mission_Get_Accident_Location);
            RegisteredCommands.Add("hpg_mission_send_dispatch", HPGConnection.DBG_Mission_Send_Dispatch);
            RegisteredCommands.Add("dms_decimal_to_long_dms", FenvaTia.NET.Utils.DMSConvert.DBG_Decimal_To_Long_DMS);
            RegisteredCommands.Add("dms_decimal_to_short_dms", FenvaTia.NET.Utils.DMSConvert.DBG_Decimal_To_Short_DMS);
        }

        /// <summary>
        /// Handler for <c>help</c> <see cref="ConsoleCommand"/>.
        /// </summary>
        /// <param name="help">Whether to display usage.</param>
        /// <param name="args">Console arguments.</param>
        private void DBG_HelpCommand(string name, bool help, params string[] args)
        {
            // With no argument, all commands are listed; with one, that command's usage is shown;
            // with more than one, this usage is printed.
            void PrintUsage()
                => Console.WriteLine($"{name} <command>\r\n" +
                    $"- command: string | command to display usage for");

            // Request to show usage.
            if (help || args.Length > 1)
            {
                PrintUsage();
                return;
            }

            // Display help for given command.
            if (args.Length == 1)
            {
                // Check command.
                if (RegisteredCommands.TryGetValue(args[0], out ConsoleCommand? command))
                {
                    // Show usage.
                    command.Invoke(args[0], true, "");
                }
                else
                {
                    // Unknown command.
                    Write($"Unknown command: {args[0]}");
                    // For an unknown name, commands that start with the typed text are listed as
                    // suggestions.
                    RegisteredCommands
                        .Where(c => c.Key.StartsWith(args[0]))
                        .ForEach(c => Write($"- {c.Key}"));
                }
                // Returns here so the full list below is only printed when no argument is given.
                return;
            }

            // Display count of registered commands.
            Write($"{RegisteredCommands.Count} registered {(RegisteredCommands.Count == 1 ? "command" : "commands")}:");

            // Display available commands.
            foreach (var command in RegisteredCommands.OrderBy(e => e.Key))
                Write($"- {command.Key}");
        }

        /// <summary>
        /// Handler for <c>hpg_ping_service_connected</c> <see cref="ConsoleCommand"/>.
        /// </summary>
        /// <param name="help">Whether to display usage.</param>
        /// <param name="args">Console arguments.</param>
        internal void DBG_Template(bool help, params string[] args)
        {
            // Shows usage only; there is no other behaviour to run.
            void PrintUsage()
                => Console.WriteLine($"hpg_ping_service_connected <active>\r\n" +
                    $"- active: off|once|on | whether or not to print LVARs received from HPG-Mission");
            // Request to show usage.
            if (help)
            {
                PrintUsage();
                return;
            }
        }

        /// <summary>
        /// Handles console input for debug commands.
        /// </summary>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> carrying stop signal.</param>
        private void ConsoleLoop(CancellationToken cancellationToken)
        {
            // Cancellation ends the loop. Errors thrown by a command are caught inside and do not
            // stop it.
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Get command.
                    if (Console.ReadLine() is string input && !string.IsNullOrEmpty(input))
                    {
                        // Splitting on single spaces means repeated spaces produce empty
                        // arguments. For example, "a  b" gives the arguments ["", "b"].
                        string command = input.Split(' ')[0];

                        // Check command.
                        if (RegisteredCommands.TryGetValue(command, out var function))
                        {
                            // Everything after the command word; this is empty when the command
                            // was typed alone.
                            string[] args = input.Split(' ')[1..];
                            // Invoke function.
                            try
                            {
                                // Runs on the console reader thread, not the UI thread.
                                function(command, false, args);
                            }
                            catch (Exception ex)
                            {
                                // A failing command is reported and logged, and the loop keeps
                                // running.
                                Write($"Exception: {ex.Message}");
                                Serilog.Log.Fatal(ex, "DBG '{function}' exception", command);
                            }
                        }
                        else
                        {
                            Write($"Unknown command: {command}");
                            RegisteredCommands
                                .Where(c => c.Key.StartsWith(command))
                                .ForEach(c => Write($"- {c.Key}"));
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {

            }
        }
        #endregion
    }
}
