/*
 * Value-type record for socket event JSON; its properties are not required, so missing keys leave
 * defaults such as null strings.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO.SocketEvents;

internal record struct FMSStatusEventData
{
    [JsonPropertyName("fmsStatus")]
    public string StatusCode { get; init; }

    [JsonPropertyName("stationId")]
    public string StationID { get; init; }

    [JsonPropertyName("isAcknowledged")]
    public bool IsAcknowledged { get; init; }
}
