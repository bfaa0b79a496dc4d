/*
 * Serializes one telemetry snapshot as JSON under short keys such as lat, lng and alt, built by
 * copying each value from a GameData instance.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO.Dispatch;

internal record Position
{
    [JsonPropertyName("simulator")]
    public required string Software { get; init; }

    [JsonPropertyName("lat")]
    public required double Latitude { get; init; }

    [JsonPropertyName("lng")]
    public required double Longitude { get; init; }

    [JsonPropertyName("alt")]
    public required double Altitude { get; init; }

    [JsonPropertyName("speed")]
    public required double Speed { get; init; }

    [JsonPropertyName("heading")]
    public required double Heading { get; init; }

    [JsonPropertyName("timestamp")]
    public required DateTime Timestamp { get; init; }

    /// <summary>
    /// Tells the compiler this constructor assigns every required property, so new
    /// Position(gameData) needs no object initializer; a new required property must be assigned
    /// here too.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public Position(GameData gameData)
    {
        this.Software = gameData.Software;
        this.Latitude = gameData.Latitude;
        this.Longitude = gameData.Longitude;
        this.Altitude = gameData.Altitude;
        this.Speed = gameData.Speed;
        this.Heading = gameData.Heading;
        this.Timestamp = gameData.Timestamp;
    }
}
