/*
 * Finds one running simulator in the background, attaches to it, and forwards each game data
 * sample it reports to the on-screen display and to the VARConnection queue. Connect starts a
 * polling loop on a worker task that probes every ten seconds and attaches only when exactly one
 * simulator is available; the loop ends on the first success or on cancellation. Disconnect
 * cancels and waits for that loop before detaching, and the simulator's GameDisconnected event
 * calls Disconnect. ActiveGameConnection is the state VARConnection reads to decide how to handle
 * missions.
 */
namespace FenvaTia.NET.Models.Game
{
    public class GameManager
    {
        /// <summary>
        /// Null until the polling loop attaches a simulator, and null again after a successful
        /// Disconnect.
        /// </summary>
        public IGameConnection? ActiveGameConnection { get; private set; } = null;

        private readonly VAR.VARConnection VARConnection;
        private Task? ConnectionTask = null;
        private CancellationTokenSource? ConnectionCancel = null;

        public GameManager(VAR.VARConnection varConnection)
        {
            Log.Verbose("Initializing new instance of type {type}", "GameManager");
            VARConnection = varConnection;
        }

        public bool Connect()
        {
            Log.Information("Connecting to simulator software");

            ConnectionCancel?.Cancel();
            ConnectionCancel = new CancellationTokenSource();
            // The loop runs on a thread-pool task, so true means polling started, not that a
            // simulator was found.
            ConnectionTask = Task.Run(() => ConnectAsync(ConnectionCancel.Token), ConnectionCancel.Token);

            return true;
        }

        private async Task ConnectAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    List<IGameConnection> simconn = FindSimulators();
                    // Two available simulators count as ambiguous: both MSFS and XPlane running
                    // gives Count 2, a warning, and a retry after the delay.
                    if (simconn.Count == 1 && simconn[0].Connect())
                    {
                        ActiveGameConnection = simconn[0];
                        Services.GameDataDisplayService.DisplayConnect(simconn[0].Name);
                        simconn[0].GameDataAvailable += Game_GameDataAvailable;
                        simconn[0].GameDisconnected += () => { Disconnect(); };

                        Log.Information("Connection to simulator established");
                        NotificationService.Notify("Game Connection", $"Connected to {simconn[0].Name}", TimeSpan.FromSeconds(4));
                        break;
                    }
                    else
                    {
                        if (simconn.Count == 0) Log.Debug("No simulators detected");
                        else Log.Warning("Multiple simulators running");
                    }

                    // Cancelling the token ends this wait with TaskCanceledException, which the
                    // first catch swallows.
                    await Task.Delay(10000, token);
                }
            }
            catch (TaskCanceledException _) { }
            catch (Exception ex)
            {
                Log.Error(ex, "Error connecting to simulator");
            }
        }

        /// <summary>
        /// Returns false only when the simulator refuses to disconnect, which leaves
        /// ActiveGameConnection set; with reconnect true a new polling loop starts after teardown.
        /// </summary>
        public bool Disconnect(bool reconnect = false)
        {
            ConnectionCancel?.Cancel();
            // Blocks until the polling loop exits, so it cannot attach a simulator after this
            // teardown.
            ConnectionTask?.Wait();

            if (ActiveGameConnection == null || !ActiveGameConnection.Connected)
                return true;

            Log.Information("Disconnecting from simulator software");
            if (ActiveGameConnection.Disconnect())
            {
                ActiveGameConnection.GameDataAvailable -= Game_GameDataAvailable;
                Services.GameDataDisplayService.DisplayDisconnect();
                ActiveGameConnection = null;

                if (reconnect)
                    return Connect();

                return true;
            }
            return false;
        }

        private void Game_GameDataAvailable(object? sender, Events.GameDataAvailableEventArgs e)
        {
            Log.Verbose("Processing new GameData {@data} from {software}", e.Data, e.GameName);
            Services.GameDataDisplayService.DisplayGameData(e.GameName, e.Data);
            VARConnection.EnqueueDataUpdate(e.Data);
        }

        /// <summary>
        /// Builds new probes on every call, so the result has zero, one or two entries.
        /// </summary>
        private List<IGameConnection> FindSimulators()
        {
            List<IGameConnection> connections = new List<IGameConnection>();
            MSFSConnection msfsConn = new MSFSConnection();
            if (msfsConn.IsEnabled && msfsConn.IsGameAvailable())
                connections.Add(msfsConn);
            XPlaneConnection xplaneConn = new XPlaneConnection();
            if (xplaneConn.IsEnabled && xplaneConn.IsGameAvailable())
                connections.Add(xplaneConn);
            return connections;
        }
    }
}
