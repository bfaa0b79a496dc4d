using Serilog;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Services;

namespace FenvaTia.NET.ViewModels
{
    internal class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Last retrieved simulator data
        /// </summary>
        private GameData? _simulatorData;

        /// <summary>
        /// Connection status text of the game
        /// </summary>
        private string _connectedGame;

        /// <summary>
        /// Last retrieved simulator data
        /// </summary>
        public GameData? SimulatorData
        {
            // May be null before any data arrives; the SimData* properties then show empty
            // strings.
            get { return _simulatorData; }

            set
            {
                Log.Verbose("Displaying new GameData: {gameData}", value);

                _simulatorData = value;

                // The SimData* properties are computed from this field and raise no notifications
                // of their own, so each must be announced here or the bindings keep showing stale
                // values.
                OnPropertyChanged(nameof(SimulatorData));
                OnPropertyChanged(nameof(SimDataAircraft));
                OnPropertyChanged(nameof(SimDataLatitude));
                OnPropertyChanged(nameof(SimDataLongitude));
                OnPropertyChanged(nameof(SimDataAltAGL));
                OnPropertyChanged(nameof(SimDataAltAMSL));
                OnPropertyChanged(nameof(SimDataHeading));
                OnPropertyChanged(nameof(SimDataSpeed));
                OnPropertyChanged(nameof(SimDataSimulator));
            }
        }

        /// <summary>
        /// Simulator data aircraft
        /// </summary>
        public string SimDataAircraft { get { return SimulatorData?.AircraftType ?? string.Empty; } }

        /// <summary>
        /// Simulator data latitude
        /// </summary>
        public string SimDataLatitude { get { return SimulatorData?.Latitude.ToString("0.000") ?? string.Empty; } }

        /// <summary>
        /// Simulator data longitude
        /// </summary>
        public string SimDataLongitude { get { return SimulatorData?.Longitude.ToString("0.000") ?? string.Empty; } }

        /// <summary>
        /// Simulator data altitude above ground level in feet
        /// </summary>
        public string SimDataAltAGL { get { return SimulatorData?.AltitudeAGL.ToString("0") ?? string.Empty; } }

        /// <summary>
        /// Simulator data altitude above mean sea level in feet
        /// </summary>
        public string SimDataAltAMSL { get { return SimulatorData?.AltitudeAMSL.ToString("0") ?? string.Empty; } }

        /// <summary>
        /// Simulator data heading in degrees
        /// </summary>
        public string SimDataHeading { get { return SimulatorData?.Heading.ToString("0") ?? string.Empty; } }

        /// <summary>
        /// Simulator data speed in knots
        /// </summary>
        public string SimDataSpeed { get { return SimulatorData?.Speed.ToString("0") ?? string.Empty; } }

        /// <summary>
        /// Simulator data source software
        /// </summary>
        public string SimDataSimulator { get { return SimulatorData?.Software ?? string.Empty; } }

        /// <summary>
        /// Connection status text of the game
        /// </summary>
        public string ConnectedGame
        {
            get { return _connectedGame; }

            set
            {
                _connectedGame = value;

                OnPropertyChanged(nameof(ConnectedGame));
            }
        }

        /// <summary>
        /// Initializes a new instance of type <see cref="DashboardViewModel"/>
        /// </summary>
        public DashboardViewModel()
        {
            Log.Verbose("Initializing new instance of type {type}", nameof(DashboardViewModel));

            // Registers to game data display service
            _connectedGame = "Not connected";

            // The callback may come from a service thread; this view model only raises
            // PropertyChanged and leaves the dispatching to WPF bindings.
            GameDataDisplayService.Register((string game, GameData data) =>
            {
                // A null or empty game name means no simulator is attached; data is still
                // assigned, so the fields can be cleared by a null GameData.
                if (game == null || game == string.Empty)
                    ConnectedGame = "Not connected";
                else
                    ConnectedGame = $"Connected to {game}";

                SimulatorData = data;
            });
        }

        public override void Dispose()
        {
            // Unregister takes no callback, so only the callback of the most recently created
            // dashboard is expected to be registered.
            GameDataDisplayService.Unregister();
        }
    }
}
