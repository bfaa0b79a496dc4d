using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

/// <summary>
/// One snapshot of the aircraft as a simulator reports it; sent as is with "set-simulator", under
/// the same names as <see cref="Dispatch.Position"/>.
/// </summary>
public record GameData
{
    [JsonPropertyName("simulator")]
    public string Software { get; init; } = string.Empty;

    [JsonPropertyName("aircraft")]
    public string AircraftType { get; init; } = string.Empty;

    [JsonPropertyName("lat")]
    public double Latitude { get; init; }

    [JsonPropertyName("lng")]
    public double Longitude { get; init; }

    /// <summary>
    /// Altitude above mean sea level in feet.
    /// </summary>
    [JsonPropertyName("alt")]
    public double Altitude => AltitudeAMSL;

    [JsonPropertyName("altAGL")]
    public double AltitudeAGL { get; init; }

    [JsonIgnore]
    public double AltitudeAMSL { get; init; }

    [JsonPropertyName("heading")]
    public double Heading { get; init; }

    /// <summary>
    /// Ground speed in knots.
    /// </summary>
    [JsonPropertyName("speed")]
    public double Speed { get; init; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; }

    [JsonPropertyName("h145")]
    public bool IsHPG { get; init; }
}
