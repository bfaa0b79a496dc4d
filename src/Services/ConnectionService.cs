using System.Net.Sockets;
using FenvaTia.NET.Events;
using FenvaTia.NET.Models.Game;
using FenvaTia.NET.Models.VAR;

namespace FenvaTia.NET.Services
{
    /// <summary>
    /// Coordinates the VAR server connection and the simulator connection under a single connected
    /// state.
    /// </summary>
    public class ConnectionService
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the class <see cref="ConnectionService"/>.
        /// </summary>
        public ConnectionService(VARConnection var, GameManager game) 
        {
            // Set properties.
            VARConnection = var;
            GameManager = game;

            // Initial state.
            ConnectionState = false;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// <see cref="VARConnection"> provides connection to VA-Radio servers.
        /// </summary>
        public VARConnection VARConnection { get; private init; }

        /// <summary>
        /// <see cref="GameManager"> provides connection to Flight Simulators.
        /// </summary>
        public GameManager GameManager { get; private init; }

        /// <summary>
        /// <see cref="bool"/> state describing current connection state.
        /// </summary>
        public bool ConnectionState { get; private set; }

        /// <summary>
        /// <see cref="bool"/> state describing whether role is pilot and whether to transmit game data or not.
        /// </summary>
        public bool TransmitSimData { get; private set; }

        #endregion

        #region Private fields

        /// <summary>
        /// <see cref="bool"/> value indicating whether or not to connect to VAR servers.
        /// </summary>
        private static bool DBG_ConnectToServer = true;

        /// <summary>
        /// <see cref="bool"/> value indicating whether or not to connect to game instances.
        /// </summary>
        private static bool DBG_ConnectToGame = true;

        /// <summary>
        /// <see cref="bool"/> value indicating whether a connect task is still running.
        /// </summary>
        private bool Connecting;

        #endregion

        #region Events

        /// <summary>
        /// <see cref="ConnectionStateChangedEventHandler"/> event handler.
        /// </summary>
        public event ConnectionStateChangedEventHandler? ConnectionStateChanged;

        #endregion

        #region Connection management
        /// <summary>
        /// A call made while an earlier connect task is still running does nothing.
        /// </summary>
        public void Connect(bool transmitSimData)
        {
            // Prevent double connect.
            if (ConnectionState || Connecting) return;
            Connecting = true;

            // Run connect using a separate task.
            Task.Run(() => ConnectAsync(transmitSimData)).ContinueWith(_ => Connecting = false);
        }
        /// <summary>
        /// If the server connection fails, the method returns early, so the state stays false and
        /// no event is raised. When the server debug flag is off, the server step is skipped and
        /// the connection counts as established.
        /// </summary>
        private async Task ConnectAsync(bool transmitSimData)
        {
            // Attempt to connect, if requested.
            if (DBG_ConnectToServer && !await VARConnection.ConnectAsync(transmitSimData)) return;

            // Log.
            Log.Information("Connecting to VAR servers as {role}", transmitSimData ? "pilot" : "copilot");

            // Update state.
            ConnectionState = true;
            // The role is stored so that later disconnect logging can report what it was.
            TransmitSimData = transmitSimData;

            // Connect to game.
            if (DBG_ConnectToGame) GameManager.Connect();

            // Trigger connection state change event.
            ConnectionStateChanged?.Invoke(new ConnectionStateChangedEventArgs(ConnectionState));
        }
        /// <summary>
        /// transmitSimData only applies to the new connection made when reconnect is true.
        /// </summary>
        public void Disconnect(bool reconnect, bool transmitSimData = false)
        {
            // Prevent double disconnect.
            if (!ConnectionState) return;

            // Run disconnect using separate task.
            Task.Run(() => DisconnectAsync(reconnect, transmitSimData));
        }
        /// <summary>
        /// The state is cleared and the event is raised before teardown, so listeners see the
        /// disconnect before the game and server connections are closed.
        /// </summary>
        private async Task DisconnectAsync(bool reconnect, bool transmitSimData = false)
        {
            // Log.
            Log.Information("Disconnecting from VAR servers, role was {role}", TransmitSimData ? "pilot" : "copilot");

            // Update state.
            ConnectionState = false;

            // Trigger connection state change event.
            ConnectionStateChanged?.Invoke(new ConnectionStateChangedEventArgs(ConnectionState));

            // Disconnect from game.
            GameManager.Disconnect(false);

            // Disconnect from VAR server.
            await VARConnection.DisconnectAsync();

            // Reconnect.
            if (reconnect)
            {
                // Log.
                Log.Information("Reconnecting to VAR servers as {role}", transmitSimData ? "pilot" : "copilot");

                // Establish new connection.
                await ConnectAsync(transmitSimData);
            }
        }
        #endregion

        #region Debugging
        /// <summary>
        /// Console command handler; it accepts exactly one argument, "on" or "off", and anything
        /// else prints the usage.
        /// </summary>
        internal static void DBG_Server_Toggle_Connection(string name, bool help, params string[] args)
        {
            void PrintUsage()
                => Console.WriteLine($"{name} <active>\r\n" +
                    $"- active: on|off | whether or not to connect to VAR servers");

            // Request to show usage.
            if (help || args.Length != 1 || !"on|off".Split('|').Contains(args[0]))
            {
                PrintUsage();
                return;
            }

            // Toggle debug flags.
            DBG_ConnectToServer = args[0] == "on";
            // The new value only takes effect on the next connect.
            DebugService.Write($"Server Connection: {(DBG_ConnectToServer ? "Active" : "Inactive")}");
        }
        /// <summary>
        /// Same argument rules as the server toggle; the value is read the next time ConnectAsync
        /// runs.
        /// </summary>
        internal static void DBG_Game_Toggle_Connection(string name, bool help, params string[] args)
        {
            void PrintUsage()
                => Console.WriteLine($"{name} <active>\r\n" +
                    $"- active: on|off | whether or not to connect to Flight Simulators");

            // Request to show usage.
            if (help || args.Length != 1 || !"on|off".Split('|').Contains(args[0]))
            {
                PrintUsage();
                return;
            }

            // Toggle debug flags.
            DBG_ConnectToGame = args[0] == "on";
            // The new value only takes effect on the next connect.
            DebugService.Write($"Game Connection: {(DBG_ConnectToGame ? "Active" : "Inactive")}");
        }
        #endregion
    }
}
