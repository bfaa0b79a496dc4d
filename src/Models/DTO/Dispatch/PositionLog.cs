/*
 * Wraps a Position with a flag serialized under the key h145, and fills both from the same
 * GameData instance.
 */
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Models.DTO.Dispatch;

internal record PositionLog
{
    [JsonPropertyName("position")]
    public required Position Position { get; init; }

    [JsonPropertyName("h145")]
    public required bool IsHPGActive { get; init; }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PositionLog(GameData gameData)
    {
        this.IsHPGActive = gameData.IsHPG;
        Position = new Position(gameData);
    }

}
