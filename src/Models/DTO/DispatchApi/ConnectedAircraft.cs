/*
 * Describes an aircraft connected to the dispatch API as a JSON record, mapping wire names such as
 * posLat and posH145active to clearer property names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO.DispatchApi;
#nullable disable
internal record ConnectedAircraft
{
    /// <summary>
    /// Nullable value types allow a field to be left unset; with SERIALIZER an unset field is left
    /// out of the JSON instead of being written as null.
    /// </summary>
    [JsonPropertyName("id")]
    public int? Id { get; init; }

    [JsonPropertyName("userId")]
    public string UserId { get; init; }

    [JsonPropertyName("stationId")]
    public int? StationId { get; init; }

    [JsonPropertyName("fmsStatus")]
    public string FmsStatus { get; set; }

    [JsonPropertyName("posLat")]
    public double? Latitude { get; set; }

    [JsonPropertyName("posLng")]
    public double? Longitude { get; set; }

    [JsonPropertyName("posAlt")]
    public int? Altitude { get; set; }

    [JsonPropertyName("posSpeed")]
    public int? Speed { get; set; }

    [JsonPropertyName("posHeading")]
    public double? Heading { get; set; }

    [JsonPropertyName("simulator")]
    public string Simulator { get; set; }

    [JsonPropertyName("posH145active")]
    public bool? IsHpgActive { get; set; }

    /// <summary>
    /// WhenWritingNull drops every null property from the output, so a partial object sends only
    /// the fields it sets; reading is not affected.
    /// </summary>
    public static readonly JsonSerializerOptions SERIALIZER
        = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}
