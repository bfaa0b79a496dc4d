/*
 * Checks the reading of socket payloads: a new-mission packet parsed both from a raw string and
 * from a Socket.IO response, the refusal of an unknown validation state, Socket.RegisterEvent
 * handlers receiving parsed or empty payloads, and the mapping of location and medical fields.
 * Arguments turns JSON array text into the JsonElement list that a SocketIOResponse carries. The
 * SocketIO instances are never connected; they only serve to build responses that are handed to
 * the handlers directly.
 */
using System.Globalization;
using System.Text.Json;
using FenvaTia.NET.Events.Socket;
using FenvaTia.NET.Extensions;
using FenvaTia.NET.Models.DTO;
using FenvaTia.NET.Models.DTO.DispatchApi;
using SocketIOClient;

namespace FenvaTia.NET.Tests;

public class SocketTests
{
    private static List<JsonElement> Arguments(string jsonArray)
        => JsonDocument.Parse(jsonArray).RootElement.EnumerateArray().ToList();

    [Fact]
    public void NewMissionPayloadCarriesTheMissionWithItsHPGData()
    {
        // A culture whose decimal separator is a comma reads the mission string the same way.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // Wire strings differ from member names: primär maps to PRIMARY, running to ACTIVE and
        // VALID to POSITION_VALID. hpgSelectedMissionString 1_2.5 becomes the mission types {1,
        // 2.5}, and hpgLocationLat and hpgLocationLng land in HPGScenarioData.
        const string packet = """{"mission":{"id":7,"publicId":"M-7","type":"primär","state":"running","hpgSelectedMissionString":"1_2.5","hpgLocationLat":48.25,"hpgLocationLng":11.5,"hpgValidationState":"VALID"}}""";
        SocketIO socket = new("http://localhost");

        // As the debug console hands it in, and as a real socket response wrapped by PilotRXNewMission.
        foreach (SocketIOResponseEx response in new[] { new SocketIOResponseEx(packet), new SocketIOResponseEx(new SocketIOResponse(Arguments($"[{packet}]"), socket)) })
        {
            Mission mission = response.GetValue<MissionPacket>().Mission;

            Assert.Equal("M-7", mission.PublicId);
            // Assert.Same shows that the defined member instances come back, not equal copies.
            Assert.Same(MissionType.PRIMARY, mission.Type);
            Assert.Same(MissionState.ACTIVE, mission.State);
            Assert.Equal(new[] { 1, 2.5 }, mission.HPGScenarioData.MissionType);
            Assert.Equal(48.25, mission.HPGScenarioData.Latitude);
            Assert.Equal(11.5, mission.HPGScenarioData.Longitude);
            Assert.Same(HPGValidationState.POSITION_VALID, mission.HPGScenarioData.Validation);
        }
    }

    [Fact]
    public void UnknownValidationStateIsRefused()
    {
        // With ValidateHPGEventResult.SERIALIZER, a state string that no member defines must throw
        // JsonException rather than give null.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ValidateHPGEventResult>("""{"state":"MAYBE"}""", ValidateHPGEventResult.SERIALIZER));
    }

    [Fact]
    public async Task RegisteredHandlerGetsTheParsedPayload()
    {
        List<IEventHandler> handlers = new();
        // A TaskCompletionSource lets the test wait for the handler, with WaitAsync limiting the
        // wait to five seconds.
        TaskCompletionSource<ValidateHPGEventData> received = new();
        Socket.RegisterEvent<ValidateHPGEventData, bool>(handlers, new(Endpoints.ROOT, "hpg-validation"), data =>
        {
            received.SetResult(data);
            return Task.FromResult(true);
        }, new JsonSerializerOptions());

        SocketIO socket = new("http://localhost");
        handlers.Single().Invoke(socket, new SocketIOResponse(Arguments("""[{"missionId":3,"userId":"u-1","alertWhenValid":true}]"""), socket));

        ValidateHPGEventData payload = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(3, payload.MissionId);
        Assert.Equal("u-1", payload.UserId);
        // The wire name alertWhenValid maps to AlertIfValid.
        Assert.True(payload.AlertIfValid);

        // An event without arguments runs the handlers of both kinds with no payload.
        TaskCompletionSource<ErrorMessageEventData?> error = new();
        Socket.RegisterEvent(handlers, SocketEvents.ERROR_MESSAGE, data =>
        {
            error.SetResult(data);
            return Task.CompletedTask;
        }, new JsonSerializerOptions());
        // A fresh source is needed because the first is already completed and a second SetResult
        // would throw; the handler's lambda captures the variable, so it completes the new one.
        received = new();
        foreach (IEventHandler handler in handlers)
            handler.Invoke(socket, new SocketIOResponse(Arguments("[]"), socket));

        Assert.Null(await received.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Null(await error.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void LocationAndMedicalDataAreRead()
    {
        // Read with default options, so these types need no converter from the options; radius 250
        // becomes SearchRadius 250.0, and moreInfo becomes AdditionalInformation.
        MissionLocation location = JsonSerializer.Deserialize<MissionLocation>("""{"locationType":"road","objectType":"car","objectDescription":"red","crossroad":"A9","radius":250}""");
        Assert.Equal(("road", "car", "red", "A9", 250.0), (location.LocationType, location.ObjectType, location.ObjectDescription, location.Crossroad, location.SearchRadius));

        MedicalInformation medical = JsonSerializer.Deserialize<MedicalInformation>("""{"category":"trauma","abbreviation":"TR","name":"Fall","injurySummary":"leg","patientName":"Doe","moreInfo":"conscious"}""");
        Assert.Equal(("trauma", "TR", "Fall", "leg", "Doe", "conscious"), (medical.Category, medical.Abbreviation, medical.Name, medical.InjurySummary, medical.PatientName, medical.AdditionalInformation));
    }
}
