/*
 * Payload record carrying a mission id under the JSON name missionId.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Events.Socket;



public record MissionAlertEventData
{
  [JsonPropertyName("missionId")] public int MissionId { get; init; }
};
