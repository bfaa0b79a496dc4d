/*
 * JSON body carrying client credentials and a token under the keys client_id, client_secret and
 * token, all required.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO;

internal record OAuthExchangeRequest
{
    [JsonPropertyName("client_id")]
    public required string ClientID { get; init; }

    [JsonPropertyName("client_secret")]
    public required string ClientSecret { get; init; }

    [JsonPropertyName("token")]
    public required string ExchangeToken { get; init; }
}
