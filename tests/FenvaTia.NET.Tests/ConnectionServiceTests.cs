/*
 * Checks that ConnectionService, with the server and game connections switched off by its debug
 * toggles, still raises ConnectionStateChanged on Connect and Disconnect and updates
 * ConnectionState. The toggles are static calls, made before any service exists. A
 * BlockingCollection carries each reported state from whatever thread raises the event, and the
 * test waits up to five seconds per change.
 */
using System.Collections.Concurrent;
using FenvaTia.NET.Models.Game;
using FenvaTia.NET.Models.VAR;
using FenvaTia.NET.Services;

namespace FenvaTia.NET.Tests;

public class ConnectionServiceTests
{
    [Fact]
    public void ConnectAndDisconnectRaiseTheStateWithServerAndGameToggledOff()
    {
        ConnectionService.DBG_Server_Toggle_Connection("connect_toggle_server", false, "off");
        ConnectionService.DBG_Game_Toggle_Connection("connect_toggle_game", false, "off");

        // A wrong argument prints the usage and leaves the server connection off.
        TextWriter console = Console.Out;
        // Console output is redirected only around the bad call and restored before the assert, so
        // a failing assert does not leave Console redirected.
        StringWriter output = new();
        Console.SetOut(output);
        ConnectionService.DBG_Server_Toggle_Connection("connect_toggle_server", false, "yes");
        Console.SetOut(console);
        Assert.StartsWith("connect_toggle_server <active>", output.ToString());

        VARConnection var = new();
        ConnectionService service = new(var, new GameManager(var));
        BlockingCollection<bool> states = new();
        service.ConnectionStateChanged += e => states.Add(e.State);

        service.Connect(true);
        Assert.True(states.TryTake(out bool state, TimeSpan.FromSeconds(5)));
        Assert.True(state);
        Assert.True(service.ConnectionState);
        Assert.True(service.TransmitSimData);

        service.Disconnect(false);
        Assert.True(states.TryTake(out state, TimeSpan.FromSeconds(5)));
        Assert.False(state);
        Assert.False(service.ConnectionState);
    }
}
