/*
 * Connects to Microsoft Flight Simulator over SimConnect, turns the user aircraft's variables into
 * GameData events once a second, and manages the exe.xml entry through which the simulator starts
 * the client. Connect opens the session on the static WindowHandle, which must be set first. It
 * registers the AIRCRAFT definition with its matching AircraftData struct and a per-second
 * request, then creates and connects an HPGConnection on the same session. Data only arrives while
 * ReceiveMessage is called, and each data message is offered to the HPGConnection before it is
 * read as aircraft data. Disconnect takes down the HPG link before disposing the session.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.FlightSimulator.SimConnect;
using FenvaTia.NET.Events;
using FenvaTia.NET.Models.DTO;

namespace FenvaTia.NET.Models.Game
{
    /// <summary>
    /// Link to Microsoft Flight Simulator through SimConnect. Messages arrive as WM_USER_SIMCONNECT
    /// on the main window, whose WndProc calls <see cref="ReceiveMessage"/>.
    /// </summary>
    public class MSFSConnection : IGameConnection
    {
        /// <summary>
        /// Definition IDs for SimConnect data definitions; Connect registers only AIRCRAFT in this
        /// class.
        /// </summary>
        public enum DEFINITIONS
        {
            AIRCRAFT,
            HPG_RX,
            HPG_TX_SERVICE_CONNECTED,
            HPG_TX_MISSION_NUMBER,
            HPG_TX_MISSION_LOCATION,
            HPG_TX_PROPOSE_COMMAND,
            HPG_TX_SEND_DISPATCH,
        }

        /// <summary>
        /// Request IDs, which come back in each data message's dwRequestID; that is how replies are
        /// told apart.
        /// </summary>
        public enum DATA_REQUESTS
        {
            REQUEST_AIRCRAFT,
            REQUEST_HPG_RX,
        }

        /// <summary>
        /// Window message number that SimConnect posts to WindowHandle when data is waiting; it is
        /// handed to the SimConnect constructor in Connect.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        /// <summary>
        /// Used both as the SimConnect client name and as the Name of the exe.xml entry that
        /// HasAutoStart and SetAutoStart match on.
        /// </summary>
        private const string AUTOSTART_NAME = "FenvaTia.NET";

        /// <summary>
        /// Main window handle that SimConnect posts its messages to, handed over by MainWindow.
        /// </summary>
        internal static IntPtr WindowHandle = IntPtr.Zero;

        /// <summary>
        /// MSFS's list of programs it starts with itself: the Microsoft Store install's when present,
        /// otherwise the Steam install's.
        /// </summary>
        private static readonly string StoreFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Microsoft.FlightSimulator_8wekyb3d8bbwe", "LocalCache");
        /// <summary>
        /// Settable, and the tests point it at a temporary folder; the Store-or-Steam choice is
        /// made once, when the type is initialised, so an install added later is not picked up
        /// until restart.
        /// </summary>
        internal static string ExeXmlPath = Path.Combine(Directory.Exists(StoreFolder) ? StoreFolder : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator"), "exe.xml");

        public string Name => "MSFS";
        public bool IsEnabled => true;
        /// <summary>
        /// True from a successful Connect until Disconnect; a quit from the simulator does not
        /// clear it.
        /// </summary>
        public bool Connected => SimConnect is not null;

        /// <summary>
        /// Link to the HPG add-on on the same SimConnect, created by Connect.
        /// </summary>
        public HPGConnection HPGConnection { get; private set; } = null!;

        public event GameDataAvailableEventHandler? GameDataAvailable;
        public event Action? GameDisconnected;

        private SimConnect? SimConnect;

        /// <summary>
        /// Looks only for a running process named FlightSimulator, independent of any SimConnect
        /// session.
        /// </summary>
        public bool IsGameAvailable() => Process.GetProcessesByName("FlightSimulator").Length > 0;

        public bool Connect()
        {
            try
            {
                // If the simulator refuses, the constructor throws, the field is left unassigned,
                // and the failure is logged and returned as false.
                SimConnect = new SimConnect(AUTOSTART_NAME, WindowHandle, WM_USER_SIMCONNECT, null, 0);
            }
            catch (COMException ex)
            {
                Log.Warning(ex, "Connection to MSFS failed");
                return false;
            }

            SimConnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
            // A quit only raises GameDisconnected; the session stays open until Disconnect is
            // called.
            SimConnect.OnRecvQuit += (_, _) => GameDisconnected?.Invoke();

            // The order must match the fields of AircraftData.
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            SimConnect.AddToDataDefinition(DEFINITIONS.AIRCRAFT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
            // Registering the struct lets dwData[0] be cast to AircraftData in
            // SimConnect_OnRecvSimobjectData, so adding a variable means adding a field at the
            // same position.
            SimConnect.RegisterDataDefineStruct<AircraftData>(DEFINITIONS.AIRCRAFT);
            // The request is for the user's own aircraft (SIMCONNECT_OBJECT_ID_USER), with a new
            // value each second.
            SimConnect.RequestDataOnSimObject(DATA_REQUESTS.REQUEST_AIRCRAFT, DEFINITIONS.AIRCRAFT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SECOND, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);

            // The HPG link shares this session, and each Connect replaces it with a new instance.
            HPGConnection = new HPGConnection(SimConnect);
            HPGConnection.Connect();
            return true;
        }

        public bool Disconnect()
        {
            // The HPG link goes first, while the session it was built on still exists; the null
            // check covers a Disconnect before any Connect, when the property still holds null
            // despite its type.
            HPGConnection?.Disconnect();
            SimConnect?.Dispose();
            // Clearing the field makes Connected false and turns later ReceiveMessage calls into
            // no-ops.
            SimConnect = null;
            // Reports success every time, even when nothing was connected.
            return true;
        }

        /// <summary>
        /// Lets SimConnect dispatch the messages waiting for this client.
        /// </summary>
        public void ReceiveMessage()
        {
            try
            {
                // The registered handlers run synchronously inside this call, on the caller's
                // thread; a COMException is logged and not rethrown.
                SimConnect?.ReceiveMessage();
            }
            catch (COMException ex)
            {
                Log.Warning(ex, "Receiving from MSFS failed");
            }
        }

        /// <summary>
        /// This single handler receives every data message on the session, whether aircraft or HPG.
        /// </summary>
        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // The only other request is the aircraft's.
            if (HPGConnection.ReceiveSimConnectData(data.dwRequestID, data.dwData[0]))
                return;

            // Any message that HPGConnection declines is taken as the aircraft's; a further
            // request added to the session must be claimed before this point, or the cast throws.
            AircraftData aircraft = (AircraftData)data.dwData[0];
            // Timestamp is the UTC time of receipt. IsHPG is the HPG link state at that moment,
            // not a simulator variable. The altitude goes into AltitudeAMSL, which GameData writes
            // out as alt.
            GameDataAvailable?.Invoke(this, new GameDataAvailableEventArgs(Name, new GameData
            {
                Software = Name,
                AircraftType = aircraft.title,
                Latitude = aircraft.latitude,
                Longitude = aircraft.longitude,
                AltitudeAMSL = aircraft.altitude,
                AltitudeAGL = aircraft.altitudeAGL,
                Heading = aircraft.heading,
                Speed = aircraft.groundSpeed,
                Timestamp = DateTime.UtcNow,
                IsHPG = HPGConnection.IsHPGConnected,
            }));
        }

        /// <summary>
        /// Whether MSFS starts the client through the launcher (an entry in its exe.xml).
        /// </summary>
        public static bool HasAutoStart()
        {
            // False when exe.xml is absent; an entry without a Name element compares as null and
            // never matches.
            return File.Exists(ExeXmlPath)
                && XDocument.Load(ExeXmlPath).Root!.Elements("Launch.Addon").Any(e => (string?)e.Element("Name") == AUTOSTART_NAME);
        }

        /// <summary>
        /// The entry points at FenvaTia.Launcher.exe in App.DataDirectory; the internal overload
        /// takes that path explicitly.
        /// </summary>
        public static void SetAutoStart(bool enable)
            => SetAutoStart(enable, Path.Combine(App.DataDirectory, "FenvaTia.Launcher.exe"));

        /// <summary>
        /// Adds or removes the exe.xml entry that starts the launcher, with this client as its command line.
        /// </summary>
        internal static void SetAutoStart(bool enable, string launcherPath)
        {
            // A missing exe.xml is created with a SimBase.Document root and its header elements,
            // so enabling works when no file exists yet.
            XDocument exeXml = File.Exists(ExeXmlPath)
                ? XDocument.Load(ExeXmlPath)
                : new XDocument(new XElement("SimBase.Document", new XAttribute("Type", "SimConnect"), new XAttribute("version", "1,0"),
                    new XElement("Descr", "Auto launch external applications on MSFS start"),
                    new XElement("Filename", "exe.xml"),
                    new XElement("Disabled", "False")));

            // Entries with this Name are removed first. Enabling twice therefore leaves exactly
            // one entry, disabling removes duplicates too, and entries of other programs are kept.
            exeXml.Root!.Elements("Launch.Addon").Where(e => (string?)e.Element("Name") == AUTOSTART_NAME).Remove();
            if (enable)
            {
                // The CommandLine is the running client's own path in quotes, so a path with
                // spaces reaches the launcher whole as args[0].
                exeXml.Root.Add(new XElement("Launch.Addon",
                    new XElement("Name", AUTOSTART_NAME),
                    new XElement("Disabled", "False"),
                    new XElement("Path", launcherPath),
                    new XElement("CommandLine", $"\"{Environment.ProcessPath}\"")));
            }

            Log.Information("Setting MSFS auto-start in {path}: {enable}", ExeXmlPath, enable);
            // Creates the folder if neither install has made it; the file is rewritten whole even
            // when nothing changed.
            Directory.CreateDirectory(Path.GetDirectoryName(ExeXmlPath)!);
            exeXml.Save(ExeXmlPath);
        }

        /// <summary>
        /// The field order must match the AIRCRAFT definition in Connect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct AircraftData
        {
            /// <summary>
            /// Sequential layout with Pack 1: six 8-byte doubles, then the 256-byte ANSI title, 304
            /// bytes in all.
            /// </summary>
            public double latitude;
            public double longitude;
            public double altitude;
            public double altitudeAGL;
            public double heading;
            public double groundSpeed;
            /// <summary>
            /// The size must stay equal to STRING256, the type given to TITLE in Connect.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string title;
        }
    }
}
