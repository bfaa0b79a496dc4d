/*
 * Reads the access_token field of a JSON reply into OAuthToken.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

internal record OAuthExchangeResponse
{
    [JsonPropertyName("access_token")]
    public required string OAuthToken { get; init; }
}
