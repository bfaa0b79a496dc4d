/*
 * Payload record with a mission id and one optional state each for the ambulance, fire engine and
 * police. MissionId must be set by initializers, though it may be null. SERIALIZER adds StrEnum's
 * string-enum converters, set to throw when a value matches no member.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using StrEnum.System.Text.Json;
using StrEnum.System.Text.Json.Converters;
using FenvaTia.NET.Models.DTO.DispatchApi;

namespace FenvaTia.NET.Events.Socket;



public record UpdateHPGEventData
{
  [JsonPropertyName("missionId")] required public string? MissionId { get; init; }
  [JsonPropertyName("ambulanceState")] public HPGVehicleState? AmbulanceState { get; init; }
  [JsonPropertyName("fireEngineState")] public HPGVehicleState? FireEngineState { get; init; }
  [JsonPropertyName("policeState")] public HPGVehicleState? PoliceState { get; init; }

  public static readonly JsonSerializerOptions SERIALIZER = new JsonSerializerOptions()
  {
  }.UseStringEnums(NoMemberFoundBehavior.Throw);
};
