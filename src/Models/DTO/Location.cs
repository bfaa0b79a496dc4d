/*
 * A latitude and longitude pair, read and written as lat and lng.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

public record Location
{
    [JsonPropertyName("lat")]
    public double Latitude { get; init; }

    [JsonPropertyName("lng")]
    public double Longitude { get; init; }
}
