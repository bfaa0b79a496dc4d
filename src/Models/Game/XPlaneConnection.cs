/*
 * Subscribes to six X-Plane datarefs over loopback UDP, and a background loop turns each RREF
 * answer into a GameData raised through GameDataAvailable. Connect creates the socket, sends the
 * subscriptions, then starts ReceiveAsync on that socket. Disconnect cancels the loop, sends
 * zero-frequency requests to stop the answers, and disposes the socket. Values persists across
 * answers, so each event carries the latest known value of every dataref, including ones absent
 * from that packet. Five seconds without any answer raises GameDisconnected; BuildFMSFile is a
 * separate static helper that writes a flight plan file.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenvaTia.NET.Events;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Utils;
using Mission = FenvaTia.NET.Models.DTO.DispatchApi.Mission;

namespace FenvaTia.NET.Models.Game
{
    /// <summary>
    /// Link to X-Plane through its own UDP interface on this machine: RREF subscriptions to the
    /// aircraft's datarefs, answered by "RREF," packets of (index, value) pairs.
    /// </summary>
    public class XPlaneConnection : IGameConnection
    {
        private static readonly IPEndPoint XPlaneEndPoint = new(IPAddress.Loopback, 49000);
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Answers per second requested from X-Plane for each dataref.
        /// </summary>
        private const int Frequency = 1;
        /// <summary>
        /// Example: an elevation of 100 m becomes 328.084 ft.
        /// </summary>
        private const double FeetPerMeter = 3.28084;
        /// <summary>
        /// Example: a ground speed of 10 m/s becomes about 19.44 kt.
        /// </summary>
        private const double KnotsPerMeterPerSecond = 1.943844;

        /// <summary>
        /// Subscribed datarefs; the position in this list is the RREF index.
        /// </summary>
        private static readonly string[] DataRefs =
        {
            "sim/flightmodel/position/latitude",
            "sim/flightmodel/position/longitude",
            "sim/flightmodel/position/elevation",   // meters MSL
            "sim/flightmodel/position/y_agl",       // meters above ground
            "sim/flightmodel/position/psi",         // true heading
            "sim/flightmodel/position/groundspeed", // meters per second
        };

        public string Name => "X-Plane";
        public bool IsEnabled => true;
        public bool Connected => Client is not null;

        public event GameDataAvailableEventHandler? GameDataAvailable;
        public event Action? GameDisconnected;

        private UdpClient? Client;
        private CancellationTokenSource? ReceiveCancel;
        /// <summary>
        /// Indexed by RREF index, matching DataRefs. Each entry stays 0 until its first answer.
        /// </summary>
        private readonly float[] Values = new float[DataRefs.Length];

        public bool IsGameAvailable() => Process.GetProcessesByName("X-Plane").Length > 0;

        public bool Connect()
        {
            // Port 0 lets the system pick a free local port, and X-Plane answers to the address
            // the requests came from.
            Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Subscribe sends through Client, so the socket must be created first.
            Subscribe(Frequency);
            ReceiveCancel = new CancellationTokenSource();
            // The loop gets its own reference, so it keeps the socket it was started with even
            // after Disconnect sets Client to null.
            UdpClient client = Client;
            Task.Run(() => ReceiveAsync(client, ReceiveCancel.Token));
            return true;
        }

        public bool Disconnect()
        {
            if (Client is null) return true;
            ReceiveCancel?.Cancel();
            // This runs before Dispose because Subscribe needs the open socket to tell X-Plane to
            // stop.
            Subscribe(0);
            Client.Dispose();
            Client = null;
            return true;
        }

        /// <summary>
        /// One RREF request per dataref: "RREF\0", the frequency per second (0 stops), the index and
        /// the dataref's path in 400 bytes.
        /// </summary>
        private void Subscribe(int frequency)
        {
            for (int i = 0; i < DataRefs.Length; i++)
            {
                // 5 bytes of header, 4 of frequency, 4 of index and 400 of path. Byte 4 stays
                // zero, and so does the unused tail of the path.
                byte[] packet = new byte[413];
                Encoding.ASCII.GetBytes("RREF").CopyTo(packet, 0);
                BitConverter.GetBytes(frequency).CopyTo(packet, 5);
                BitConverter.GetBytes(i).CopyTo(packet, 9);
                Encoding.ASCII.GetBytes(DataRefs[i]).CopyTo(packet, 13);
                Client!.Send(packet, packet.Length, XPlaneEndPoint);
            }
        }

        private async Task ReceiveAsync(UdpClient client, CancellationToken token)
        {
            DateTime lastAnswer = DateTime.Now;
            // The loop only ends when no answer has arrived within AnswerTimeout, or when it is
            // cancelled.
            while (DateTime.Now - lastAnswer < AnswerTimeout)
            {
                try
                {
                    // WaitAsync throws TimeoutException after five silent seconds. That exception
                    // is caught below, and the loop condition then fails.
                    UdpReceiveResult answer = await client.ReceiveAsync(token).AsTask().WaitAsync(AnswerTimeout, token);
                    lastAnswer = DateTime.Now;
                    ReadAnswer(answer.Buffer);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
                {
                    // Cancellation or disposal from Disconnect ends the loop quietly, without
                    // raising GameDisconnected.
                    return;
                }
                // Windows reports a closed port as SocketException; both count as no answer.
                catch (Exception ex) when (ex is TimeoutException or SocketException)
                {
                }
            }

            Log.Warning("X-Plane stopped answering");
            GameDisconnected?.Invoke();
        }

        /// <summary>
        /// "RREF" and one byte, then (int index, float value) pairs.
        /// </summary>
        private void ReadAnswer(byte[] packet)
        {
            if (packet.Length < 5 || Encoding.ASCII.GetString(packet, 0, 4) != "RREF") return;

            // Pairs start after the 5-byte header. Example: a 29-byte packet yields pairs at
            // offsets 5, 13 and 21, and any trailing partial pair is skipped.
            for (int offset = 5; offset + 8 <= packet.Length; offset += 8)
                Values[BitConverter.ToInt32(packet, offset)] = BitConverter.ToSingle(packet, offset + 4);

            GameDataAvailable?.Invoke(this, new GameDataAvailableEventArgs(Name, new GameData
            {
                Software = Name,
                Latitude = Values[0],
                Longitude = Values[1],
                AltitudeAMSL = Values[2] * FeetPerMeter,
                AltitudeAGL = Values[3] * FeetPerMeter,
                Heading = Values[4],
                Speed = Values[5] * KnotsPerMeterPerSecond,
                Timestamp = DateTime.UtcNow,
            }));
        }

        /// <summary>
        /// Writes the mission's location as a one-waypoint flight plan into X-Plane's FMS plans
        /// folder chosen in Settings, named after the mission.
        /// </summary>
        public static void BuildFMSFile(Mission mission)
        {
            // Without a folder, only a warning is logged and no file is written.
            if (string.IsNullOrEmpty(Config.XPlaneFMSFolder))
            {
                Log.Warning("No X-Plane FMS folder set, no flight plan for mission {mission}", mission.PublicId);
                return;
            }

            (string dmsLatitude, string dmsLongitude) = DMSConvert.ConvertToShortDMS(mission.Latitude, mission.Longitude);
            // Any existing plan with the same mission id is overwritten by WriteAllLines.
            string path = Path.Combine(Config.XPlaneFMSFolder, $"{mission.PublicId}.fms");
            File.WriteAllLines(path, new[]
            {
                "I",
                "1100 Version",
                "NUMENR 1",
                string.Create(CultureInfo.InvariantCulture, $"28 {dmsLatitude}{dmsLongitude} DRCT 0.000000 {mission.Latitude:0.000000} {mission.Longitude:0.000000}"),
            });

            Log.Information("Flight plan for mission {mission} written to {path}", mission.PublicId, path);
            NotificationService.Notify("X-Plane", $"Flight plan {mission.PublicId} saved", TimeSpan.FromSeconds(4));
        }
    }
}
