/*
 * Plays the X-Plane side of XPlaneConnection over loopback UDP: it reads the six RREF subscription
 * requests, answers once with values keyed by index, checks the converted GameData event, then
 * waits for the disconnect event that follows silence.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Models.Game;

namespace FenvaTia.NET.Tests;

public class XPlaneConnectionTests
{
    [Fact]
    public async Task RrefAnswersBecomeGameDataAndSilenceDisconnects()
    {
        // Plays X-Plane on its own port.
        using UdpClient xplane = new(new IPEndPoint(IPAddress.Loopback, 49000));
        XPlaneConnection connection = new();
        TaskCompletionSource<GameData> data = new();
        TaskCompletionSource disconnected = new();
        connection.GameDataAvailable += (_, e) => data.TrySetResult(e.Data);
        connection.GameDisconnected += () => disconnected.TrySetResult();

        Assert.True(connection.Connect());

        Dictionary<string, int> indexes = new();
        // Answers go back to the endpoint the requests came from, which is the connection's own
        // socket.
        IPEndPoint client = null!;
        for (int i = 0; i < 6; i++)
        {
            // Each request holds "RREF\0", an int32 frequency at offset 5, an int32 index at 9 and
            // a null-padded dataref name in the 400 bytes from offset 13.
            UdpReceiveResult request = await xplane.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            client = request.RemoteEndPoint;
            Assert.Equal("RREF\0", Encoding.ASCII.GetString(request.Buffer, 0, 5));
            Assert.Equal(1, BitConverter.ToInt32(request.Buffer, 5));
            indexes[Encoding.ASCII.GetString(request.Buffer, 13, 400).TrimEnd('\0')] = BitConverter.ToInt32(request.Buffer, 9);
        }

        // The reply is "RREF," followed by pairs of int32 index and float value, using the indexes
        // the connection chose.
        List<byte> answer = new(Encoding.ASCII.GetBytes("RREF,"));
        void Value(string dataref, float value)
        {
            answer.AddRange(BitConverter.GetBytes(indexes[dataref]));
            answer.AddRange(BitConverter.GetBytes(value));
        }
        Value("sim/flightmodel/position/latitude", 48.5f);
        Value("sim/flightmodel/position/longitude", 11.25f);
        Value("sim/flightmodel/position/elevation", 1000f);
        Value("sim/flightmodel/position/y_agl", 100f);
        Value("sim/flightmodel/position/psi", 270f);
        Value("sim/flightmodel/position/groundspeed", 50f);
        await xplane.SendAsync(answer.ToArray(), client);

        GameData received = await data.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("X-Plane", received.Software);
        Assert.Equal(48.5, received.Latitude);
        Assert.Equal(11.25, received.Longitude);
        // Metres become feet: 1000 m is 3280.84 ft, and 100 m above ground is 328.08 ft.
        Assert.Equal(3280.84, received.AltitudeAMSL, 2);
        Assert.Equal(328.08, received.AltitudeAGL, 2);
        Assert.Equal(270, received.Heading);
        // Groundspeed in metres per second becomes knots: 50 m/s is 97.19 kt.
        Assert.Equal(97.19, received.Speed, 2);

        // No data follows the single answer, so the connection reports the game gone within 15
        // seconds.
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(15));

        // Disconnect unsubscribes: the same requests with frequency 0.
        connection.Disconnect();
        UdpReceiveResult unsubscribe = await xplane.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, BitConverter.ToInt32(unsubscribe.Buffer, 5));
    }
}
