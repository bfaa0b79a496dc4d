/*
 * Holds the session with the VAR server: a token from VARToken authorizes two Socket.IO sockets,
 * pilot and sfu, opened together by ConnectAsync and closed by DisconnectAsync. Incoming pilot
 * events are routed through the PilotEvents table, built once in the constructor, to handlers that
 * pass missions and proposals to the simulator connection attached in GameManager. Game samples
 * enter through EnqueueDataUpdate into a concurrent queue that a background loop, started when the
 * pilot socket connects, drains and emits as set-simulator messages. Static DBG_ members let
 * console commands change the server and replay pilot events against the last constructed
 * instance.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using FenvaTia.NET.Extensions;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Models.Game;
using FenvaTia.NET.Services;
using ErrorMessage = FenvaTia.NET.Events.Socket.ErrorMessageEventData;
using Mission = FenvaTia.NET.Models.DTO.DispatchApi.Mission;
using Formatting = System.Xml.Formatting;
using NotificationService = FenvaTia.NET.Services.NotificationService;

namespace FenvaTia.NET.Models.VAR
{
    /// <summary>
    /// Handles the connection and communication to/from the VAR-Server.
    /// </summary>
    public class VARConnection
    {
#pragma warning disable IDE0052
        /// <summary>
        /// Overwritten by every constructor call, so the static console commands act on the most
        /// recently created instance.
        /// </summary>
        private static VARConnection? DBG_Instance = null;
        /// <summary>
        /// Base for the token request and both socket endpoints; a change through
        /// DBG_Server_Address takes effect on the next ConnectAsync.
        /// </summary>
        private static string DBG_ServerAddress = "https://api.dispatch.example";
#pragma warning restore IDE0052

        /// <summary>
        /// True while either socket is up; ConnectAsync refuses to start a second session in that
        /// case.
        /// </summary>
        public bool Connected { get => PilotConnected || SFUConnected; }
        public bool PilotConnected { get => socketPilot != null && socketPilot.Connected; }
        public bool SFUConnected { get => socketSFU != null && socketSFU.Connected; }

        /// <summary>
        /// Applied to every new pilot socket and looked up by DBG_Handle_Event; Dictionary.Add
        /// throws on a duplicate name, so SetupPilotEvents must run only once per instance.
        /// </summary>
        private readonly Dictionary<string, Action<SocketIOClient.SocketIOResponse>> PilotEvents = new Dictionary<string, Action<SocketIOClient.SocketIOResponse>>();
        private SocketIOClient.SocketIO socketPilot;
        private SocketIOClient.SocketIO socketSFU;
        private VARToken socketToken = new VARToken();
        /// <summary>
        /// Written from the game side and drained by UpdateSimDataAsync without a lock; samples
        /// left after a disconnect stay queued for the next transmit loop.
        /// </summary>
        private ConcurrentQueue<GameData> SimDataUpdateQueue = new ConcurrentQueue<GameData>();
        private Task SimDataUpdateTask;
        /// <summary>
        /// Created in the constructor so DisconnectAsync can cancel it even when no transmit loop
        /// has started; replaced each time the pilot socket connects.
        /// </summary>
        private CancellationTokenSource SimDataUpdateCancel;

        public VARConnection()
        {
            Log.Verbose("Initializing new instance of type {type}", "VARConnection");
            DBG_Instance = this;
            SimDataUpdateCancel = new CancellationTokenSource();
            SetupPilotEvents();
        }

        /// <summary>
        /// Connects the application to the VAR-Server. Requires 'account email' and 'account password' to be set in the config.
        /// </summary>
        public async Task<bool> ConnectAsync(bool transmitSimData)
        {
            // Returns false while a session is already connected, leaving the existing sockets
            // untouched.
            if (Connected) return false;

            Log.Information("Connecting to VAR servers at {url}", DBG_ServerAddress);
            string token = await socketToken.RequestTokenAsync(Config.AccountEmail, Config.AccountPassword, DBG_ServerAddress);
            // VAR-Server did not return a token => Connection failed
            if (token == null)
            {
                Log.Error("No token received, connection failed");
                return false;
            }

            Log.Debug("Received token for user {email}", Config.AccountEmail);
            // The credentials stay locked for the whole session and are unlocked again by
            // DisconnectAsync, including after a failed socket connect.
            Config.LockEntry("AccountEmail");
            Config.LockEntry("AccountPassword");

            // Both sockets share these dictionaries; the token travels as the Socket.IO auth
            // payload rather than as a header.
            Dictionary<string, string> auth = new Dictionary<string, string>()
            {
                { "token", token },
            };
            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "isDatafeed", "true" },
            };

            // Sockets of an earlier session are released before they are replaced.
            socketPilot?.Dispose();
            socketSFU?.Dispose();

            Log.Debug("Setting up socket for {url}/{endpoint}", DBG_ServerAddress, "pilot");
            // Fresh socket objects each call, so the handlers registered below belong only to this
            // session.
            socketPilot = new SocketIOClient.SocketIO($"{DBG_ServerAddress}/pilot", new SocketIOClient.SocketIOOptions()
            {
                Auth = auth,
                ExtraHeaders = headers,
            });
            socketPilot.OnConnected += (object? sender, EventArgs e) =>
            {
                Log.Debug("Socket {url}/{endpoint} connected", DBG_ServerAddress, "pilot");
                NotificationService.NotifyDebug("Socket", "Pilot connected!", TimeSpan.FromSeconds(4));

                // Runs on every connect of the pilot socket: the previous transmit loop is asked
                // to stop and, when transmitSimData was requested, a new one starts with a fresh
                // token.
                SimDataUpdateCancel.Cancel();
                SimDataUpdateCancel = new CancellationTokenSource();
                if (transmitSimData) SimDataUpdateTask = Task.Run(() => UpdateSimDataAsync(SimDataUpdateCancel.Token), SimDataUpdateCancel.Token);
            };
            // Handlers are attached before connecting, so events sent right after the handshake
            // already have a receiver.
            foreach (var evt in PilotEvents)
                socketPilot.On(evt.Key, evt.Value);

            Log.Debug("Setting up socket for {url}/{endpoint}", DBG_ServerAddress, "sfu");
            socketSFU = new SocketIOClient.SocketIO($"{DBG_ServerAddress}/sfu", new SocketIOClient.SocketIOOptions()
            {
                Auth = auth,
                ExtraHeaders = headers, 
            });
            socketSFU.OnConnected += (object? sender, EventArgs e) =>
            {
                Log.Debug("Socket {url}/{endpoint} connected", DBG_ServerAddress, "sfu");
                NotificationService.NotifyDebug("Socket", "SFU connected!", TimeSpan.FromSeconds(4));
            };

            try
            {
                Log.Debug("Connecting to sockets...");
                // Both sockets connect in parallel; if either throws, the catch reports failure
                // and disconnects the other, which may already be connected.
                Task[] socketTasks = new Task[]
                {
                    socketSFU.ConnectAsync(),
                    socketPilot.ConnectAsync()
                };
                // Success is reported only after both ConnectAsync calls have completed without
                // throwing.
                await Task.WhenAll(socketTasks);

                Log.Information("Connection to VAR servers established");
                NotificationService.Notify("VAR Connection", "Connection established", TimeSpan.FromSeconds(4));
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Connection to VAR servers failed");
                NotificationService.Notify("ERROR | VAR Connection", ex.Message ?? "", TimeSpan.FromSeconds(4));
                // Also unlocks the credentials locked above, so the user can correct them after a
                // failed attempt.
                await DisconnectAsync();
                return false;
            }
        }

        /// <summary>
        /// Adding a pilot event takes one entry here plus a handler that accepts the raw response.
        /// </summary>
        private void SetupPilotEvents()
        {
            PilotEvents.Add("error-message", PilotRXErrorMessage);
            PilotEvents.Add("validate-hpg", PilotRXValidateHPG);
            PilotEvents.Add("new-mission", PilotRXNewMission);
        }

        private void PilotRXErrorMessage(SocketIOClient.SocketIOResponse res)
        {
            Log.Debug("Socket {url}/{endpoint}: {event}", DBG_ServerAddress, "pilot", "error-message");
            Log.Verbose("Event Data: {@data}", res);

            // Console replays already pass a SocketIOResponseEx; live responses are wrapped so
            // GetValue can deserialize the payload in both cases.
            SocketIOResponseEx resex = res as SocketIOResponseEx ?? new SocketIOResponseEx(res);
            ErrorMessage payload = resex.GetValue<ErrorMessage>();

            Log.Debug("Pilot socket error: {error}", payload.Error);
            NotificationService.Notify("SocketPilot error", payload.Error ?? "", TimeSpan.FromSeconds(4));

            // Any server error message ends the session through ConnectionService, passing true
            // and the current TransmitSimData setting.
            App.ConnectionService?.Disconnect(true, App.ConnectionService.TransmitSimData);
        }

        /// <summary>
        /// async void matches the Action signature the PilotEvents table requires.
        /// </summary>
        private async void PilotRXNewMission(SocketIOClient.SocketIOResponse res)
        {
            Log.Debug("Socket {url}/{endpoint}: {event}", DBG_ServerAddress, "pilot", "new-mission");
            Log.Verbose("Event Data: {@data}", res);

            SocketIOResponseEx resex = res as SocketIOResponseEx ?? new SocketIOResponseEx(res);
            MissionPacket payload = resex.GetValue<MissionPacket>();

            Mission mission = payload.Mission;
            Log.Information("Received new mission data {@mission}", mission);
            // The attached simulator decides the handling: MSFSConnection dispatches through its
            // HPGConnection, XPlaneConnection gets a file built from the mission, and with neither
            // attached the mission is only logged.
            if (App.ConnectionService?.GameManager.ActiveGameConnection is MSFSConnection msfs)
            {
                ErrorMessage? dispatchError = await msfs.HPGConnection.HandleMissionDispatch(mission);
                if (dispatchError != null)
                {
                    // Reports the dispatch error back under the same event name this class listens
                    // on.
                    socketPilot?.EmitAsync("error-message", dispatchError);
                }
            }
            else if (App.ConnectionService?.GameManager.ActiveGameConnection is XPlaneConnection)
            {
                XPlaneConnection.BuildFMSFile(mission);
            }
        }

        /// <summary>
        /// This method calls the server's callback only when an MSFSConnection with a connected
        /// HPGConnection is attached; otherwise it returns without answering.
        /// </summary>
        private async void PilotRXValidateHPG(SocketIOClient.SocketIOResponse res)
        {
            Log.Debug("Socket {url}/{endpoint}: {event}", DBG_ServerAddress, "pilot", "validate-hpg");
            Log.Verbose("Event Data: {@data}", res);

            if (App.ConnectionService?.GameManager.ActiveGameConnection is MSFSConnection msfs)
            {
                if (msfs.HPGConnection.IsHPGConnected)
                {
                    SocketIOResponseEx resex = res as SocketIOResponseEx ?? new SocketIOResponseEx(res);
                    HPGMissionProposal proposal = resex.GetValue<HPGMissionProposal>();

                    // The result goes back as the Socket.IO acknowledgement of the original event,
                    // not as a new emit.
                    await msfs.HPGConnection.HandleMissionProposal(proposal, result =>
                    {
                        res.CallbackAsync(result);
                    });
                }
            }
        }

        /// <summary>
        /// When the pilot socket is down it warns the user and sends nothing; otherwise the pressed
        /// state is sent tagged with client desktop.
        /// </summary>
        public async Task EmitPTT(bool isPressed)
        {
            if (!PilotConnected || socketPilot == null)
            {
                NotificationService.Notify("Warning", "Not connected to VAR server!", TimeSpan.FromSeconds(4));
                return;
            }

            Log.Information("Emitting PTT state to {endpoint}: {state}", "pilot", isPressed);
            await socketPilot.EmitAsync("set-should-transmit", new { value = isPressed, client = "desktop" });
        }

        /// <summary>
        /// Disconnects the application from the VAR-Server.
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Runs for any session that set up sockets, also when the server already dropped them.
            if (socketPilot is null && socketSFU is null) return;
            Log.Information("Disconnecting from VAR servers");

            // Stops the transmit loop before closing sockets; clearing SimDataUpdateTask makes
            // EnqueueDataUpdate drop samples from here on.
            await SimDataUpdateCancel.CancelAsync();
            SimDataUpdateTask = null;

            Log.Information("Disconnecting {url}/{endpoint} socket", DBG_ServerAddress, "pilot");
            // Each socket is closed only if still connected, so a session the server already
            // dropped still reaches the credential unlock below.
            if (PilotConnected && socketPilot != null) await socketPilot.DisconnectAsync();
            Log.Information("Disconnecting {url}/{endpoint} socket", DBG_ServerAddress, "sfu");
            if (SFUConnected && socketSFU != null) await socketSFU.DisconnectAsync();
            
            Config.UnlockEntry("AccountEmail");
            Config.UnlockEntry("AccountPassword");
            NotificationService.Notify("VAR Connection", "Disconnected", TimeSpan.FromSeconds(4));
        }

        /// <summary>
        /// Called for every sample the game reports; a sample is queued only while a transmit loop
        /// runs to drain it.
        /// </summary>
        internal void EnqueueDataUpdate(GameData data)
        {
            // The property pattern is false for a null task, so samples are dropped before the
            // first pilot connection, when transmission is off, and after the loop ends.
            if (SimDataUpdateTask is { IsCompleted: false }) SimDataUpdateQueue.Enqueue(data);
        }

        /// <summary>
        /// Emits one sample per pass; an empty queue sleeps 100 ms, so a burst goes out back to
        /// back while an idle queue is checked about ten times a second.
        /// </summary>
        private async Task UpdateSimDataAsync(CancellationToken token)
        {
            try
            {
                Log.Debug("Starting transmission of game data to {url}/{endpoint} socket", DBG_ServerAddress, "pilot");
                // The loop ends through either token: this one is checked at the top of each pass,
                // the parameter through Task.Delay.
                var cancelToken = SimDataUpdateCancel.Token;
                while (true)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        Log.Debug("Stopping transmission of game data to {url}/{endpoint} socket", DBG_ServerAddress, "pilot");
                        break;
                    }

                    if (socketPilot != null && SimDataUpdateQueue.TryDequeue(out var data))
                    {
                        Log.Verbose("Transmitting new game data to {url}/{endpoint} socket: {@gameData}", DBG_ServerAddress, "pilot", data);
                        await socketPilot.EmitAsync("set-simulator", data);
                    }
                    else
                    {
                        // Cancelling during the wait throws TaskCanceledException, caught below to
                        // end the loop quietly.
                        await Task.Delay(100, token);
                    }
                }
            }
            catch (TaskCanceledException _) { }
        }

        /// <summary>
        /// DBG_Handle_Event: Test the handling of events received via pilot socket
        /// </summary>
        internal static void DBG_Handle_Event(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                Console.WriteLine($"{name} <eventName> <data>\r\n"
                    + "> Test the handling of events received via pilot socket\r\n"
                    + "- eventName: event name to be handled\r\n"
                    + "- data: JSON-formatted event payload");
            }
            // Needs an event name and at least one word of payload.
            if (help || args.Length < 2) { PrintUsage(); return; }

            if (DBG_Instance == null)
            {
                DebugService.Write("VARConnection not initialized!");
                return;
            }

            if (!DBG_Instance.PilotEvents.TryGetValue(args[0], out Action<SocketIOClient.SocketIOResponse>? func))
            {
                DebugService.Write($"Event '{args[0]}' not registered!");
                return;
            }

            DebugService.Write($"Handling event '{args[0]}'...");
            // Rejoins the remaining arguments with single spaces, so JSON split by the console is
            // rebuilt; args new-mission, {"a":, 1} gives {"a": 1}.
            string packetData = args[1..].Aggregate((a, b) => a + " " + b);
            // Runs the handler on the caller's thread; async handlers return at their first await,
            // so the completion message can print before they finish.
            func.Invoke(new SocketIOResponseEx(packetData));
            DebugService.Write("Event handling complete");
        }

        /// <summary>
        /// DBG_Server_Address: Set debug VAR server address
        /// </summary>
        internal static void DBG_Server_Address(string name, bool help, string[] args)
        {
            void PrintUsage()
            {
                Console.WriteLine($"{name} <address>\r\n"
                    + "- address: IP-Address / Server Name to connect to");
            }
            // Exactly one argument is accepted.
            if (help || args.Length != 1) { PrintUsage(); return; }

            DBG_ServerAddress = args[0];
            DebugService.Write($"VAR Server Address: {DBG_ServerAddress}");
        }
    }
}
