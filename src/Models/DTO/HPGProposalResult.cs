using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

/// <summary>
/// Outcome of an HPG mission proposal, sent back as the acknowledgement of validate-hpg.
/// </summary>
public record HPGProposalResult
{
    [JsonPropertyName("lat")]
    public double Latitude { get; init; }

    [JsonPropertyName("lng")]
    public double Longitude { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
