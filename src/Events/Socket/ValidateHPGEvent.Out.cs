/*
 * Payload record with a mission id, user id and a flag for alerting when valid, under camelCase
 * JSON names.
 */
using System.Text.Json.Serialization;
using StrEnum.System.Text.Json;
using StrEnum.System.Text.Json.Converters;
using FenvaTia.NET.Models.DTO.DispatchApi;

namespace FenvaTia.NET.Events.Socket;



public record ValidateHPGEventData
{
  [JsonPropertyName("missionId")] public int MissionId { get; init; }
	[JsonPropertyName("userId")] public string UserId { get; init; }
	[JsonPropertyName("alertWhenValid")] public bool AlertIfValid { get; init; }
};
