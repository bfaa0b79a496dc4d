/*
 * Drives MSFSConnection and its HPGConnection through the shared SimConnect.Variables dictionary,
 * which the tests write and read as the simulator's and the HPG add-on's side. Each test starts
 * from ConnectMSFS, which clears the variables before connecting, so values from an earlier test
 * don't carry over. Every ReceiveMessage then delivers the registered requests, filled from those
 * variables. AddOnUpdate and Propose act out the add-on's heartbeat and its answer to a proposal
 * while a test awaits the client's side.
 */
using System.Collections.Concurrent;
using Microsoft.FlightSimulator.SimConnect;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Models.DTO.DispatchApi;
using FenvaTia.NET.Models.Game;

namespace FenvaTia.NET.Tests;

/// <summary>
/// The test plays MSFS and the HPG add-on through the stand-in's simulation variables.
/// </summary>
public class MSFSConnectionTests
{
    /// <summary>
    /// Static, so every connection in the process sees the same variables.
    /// </summary>
    private static ConcurrentDictionary<string, object> Sim => SimConnect.Variables;

    private static MSFSConnection ConnectMSFS()
    {
        // Cleared before connecting, so the previous test's aircraft and add-on values are gone
        // before the first update.
        Sim.Clear();
        MSFSConnection msfs = new();
        Assert.True(msfs.Connect());
        return msfs;
    }

    /// <summary>
    /// One update with the add-on's side of the heartbeat: it answers the client's 1 with 2.
    /// </summary>
    private static void AddOnUpdate(MSFSConnection msfs)
    {
        Sim["L:SERVICE_CONNECTED"] = 2.0;
        // The value is set before ReceiveMessage, so this same update reads it.
        msfs.ReceiveMessage();
    }

    /// <summary>
    /// Runs a proposal while the add-on answers VAR_PROPOSE_COMMAND = 1 with the given answer and
    /// accident location.
    /// </summary>
    private static async Task<HPGProposalResult> Propose(MSFSConnection msfs, double answer, double accidentLat, double accidentLng)
    {
        // Mission type 4 is what the proposal test later finds in L:VAR_MISSION_NUMBER.
        HPGMissionProposal proposal = new() { MissionType = new[] { 4.0 }, Location = new Location { Latitude = 48.0, Longitude = 11.0 } };
        Task<HPGProposalResult> running = msfs.HPGConnection.HandleMissionProposal(proposal, null!);
        // Polls every 50 ms. Once the client has written command 1, the add-on's answer and
        // accident location are placed for the next update, and each pass renews the heartbeat so
        // the link is not lost while waiting.
        while (!running.IsCompleted)
        {
            if (Sim.TryGetValue("L:VAR_PROPOSE_COMMAND", out object? command) && (double)command == 1.0)
            {
                Sim["L:ACCIDENT LAT"] = accidentLat;
                Sim["L:ACCIDENT LON"] = accidentLng;
                Sim["L:VAR_PROPOSE_COMMAND"] = answer;
            }
            AddOnUpdate(msfs);
            await Task.Delay(50);
        }
        return await running;
    }

    [Fact]
    public void HeartbeatConnectsHPGAndSevenStaleUpdatesLoseIt()
    {
        MSFSConnection msfs = ConnectMSFS();

        AddOnUpdate(msfs);
        Assert.True(msfs.HPGConnection.IsHPGConnected);
        Assert.Equal(1.0, Sim["L:SERVICE_CONNECTED"]);

        // Six updates without a renewed 2 still count as connected; the seventh drops the link.
        for (int i = 0; i < 6; i++) msfs.ReceiveMessage();
        Assert.True(msfs.HPGConnection.IsHPGConnected);
        msfs.ReceiveMessage();
        Assert.False(msfs.HPGConnection.IsHPGConnected);
    }

    [Fact]
    public async Task ProposalReturnsTheAddOnsLocationOrItsError()
    {
        MSFSConnection msfs = ConnectMSFS();
        HPGMissionProposal other = new() { MissionType = new[] { 1.0 }, Location = new Location() };
        HPGProposalResult? called = null;
        // Before any heartbeat, HPG is not connected, and the refusal goes both to the callback
        // and to the returned task.
        HPGProposalResult result = await msfs.HPGConnection.HandleMissionProposal(other, r => called = r);
        Assert.Equal("HPG not connected", result.Error);
        Assert.Same(result, called);
        AddOnUpdate(msfs);

        // Started but not awaited, so the next proposal arrives while this one runs and is refused
        // as busy.
        Task<HPGProposalResult> amended = Propose(msfs, 0, 48.01, 11.0);
        result = await msfs.HPGConnection.HandleMissionProposal(other, r => called = r);
        Assert.Equal("HPG is busy", result.Error);
        Assert.Same(result, called);

        // The add-on answered 0 with 48.01 instead of the proposed 48.0, so the result carries the
        // add-on's point and POSITION_AMENDED in Error, which here holds a status, not a failure.
        result = await amended;
        Assert.Equal(4.0, Sim["L:VAR_MISSION_NUMBER"]);
        Assert.Equal(48.01, result.Latitude);
        Assert.Equal(11.0, result.Longitude);
        Assert.Equal("POSITION_AMENDED", result.Error);

        // An answer of -1 means no location. The last proposal answers 0 at exactly 48.0, 11.0 and
        // gets no Error at all.
        Assert.Equal("no location found", (await Propose(msfs, -1, 0, 0)).Error);
        // A failed proposal doesn't keep the add-on busy.
        Assert.Null((await Propose(msfs, 0, 48.0, 11.0)).Error);
    }

    [Fact]
    public async Task DispatchOfTheProposedMissionSendsIt()
    {
        MSFSConnection msfs = ConnectMSFS();
        AddOnUpdate(msfs);
        HPGProposalResult proposal = await Propose(msfs, 0, 48.01, 11.0);

        // The mission carries the add-on's proposed point in HPGScenarioData.
        Mission mission = new() { Id = 1, PublicId = "M-1" };
        mission.HPGScenarioData.Latitude = proposal.Latitude;
        mission.HPGScenarioData.Longitude = proposal.Longitude;

        // The test expects null from a dispatch that goes through, with L:VAR_SEND_DISPATCH set to
        // 1.
        Assert.Null(await msfs.HPGConnection.HandleMissionDispatch(mission));
        Assert.Equal(1.0, Sim["L:VAR_SEND_DISPATCH"]);
    }

    [Fact]
    public void AircraftVariablesBecomeGameData()
    {
        MSFSConnection msfs = ConnectMSFS();
        GameData? data = null;
        msfs.GameDataAvailable += (_, e) => data = e.Data;
        // Names must equal those in MSFSConnection's AIRCRAFT definition, because values are
        // looked up by name.
        Sim["PLANE LATITUDE"] = 48.5;
        Sim["PLANE LONGITUDE"] = 11.25;
        Sim["PLANE ALTITUDE"] = 2000.0;
        Sim["PLANE ALT ABOVE GROUND"] = 1500.0;
        Sim["PLANE HEADING DEGREES TRUE"] = 270.0;
        Sim["GROUND VELOCITY"] = 120.0;
        Sim["TITLE"] = "H145";

        // With no heartbeat written, IsHPG stays false.
        msfs.ReceiveMessage();

        Assert.NotNull(data);
        Assert.Equal("MSFS", data.Software);
        Assert.Equal("H145", data.AircraftType);
        Assert.Equal(48.5, data.Latitude);
        Assert.Equal(11.25, data.Longitude);
        // Read through Altitude, the serialised property that mirrors AltitudeAMSL.
        Assert.Equal(2000.0, data.Altitude);
        Assert.Equal(1500.0, data.AltitudeAGL);
        Assert.Equal(270.0, data.Heading);
        Assert.Equal(120.0, data.Speed);
        Assert.False(data.IsHPG);
    }

    [Fact]
    public void AutoStartEntryIsAddedToAndRemovedFromExeXml()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // The MSFS subfolder does not exist yet, so SetAutoStart has to create both it and the
        // file.
        MSFSConnection.ExeXmlPath = Path.Combine(folder, "MSFS", "exe.xml");
        string launcher = Path.Combine(folder, "FenvaTia.Launcher.exe");

        MSFSConnection.SetAutoStart(true, launcher);
        Assert.True(MSFSConnection.HasAutoStart());
        Assert.Contains($"<Path>{launcher}</Path>", File.ReadAllText(MSFSConnection.ExeXmlPath));

        // Disabling removes the entry but keeps exe.xml, which the recursive delete then clears
        // away.
        MSFSConnection.SetAutoStart(false, launcher);
        Assert.False(MSFSConnection.HasAutoStart());
        Directory.Delete(folder, true);
    }
}
