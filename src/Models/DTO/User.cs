/*
 * Maps the JSON keys id, publicId, firstname and lastname; since all four are required,
 * deserialization fails when any is absent.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

public record User
{
    [JsonPropertyName("id")]
    public required string InternalId { get; init; }

    [JsonPropertyName("publicId")]
    public required string PublicId { get; init; }

    [JsonPropertyName("firstname")]
    public required string FirstName { get; init; }

    [JsonPropertyName("lastname")]
    public required string LastName { get; init; }

}
