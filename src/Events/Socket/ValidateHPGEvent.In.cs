/*
 * Result record holding a required validation state, coordinates, an optional user id and whether
 * to alert when valid. SERIALIZER leaves out null properties when writing. It uses string-enum
 * converters that throw when a value matches no member.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using StrEnum.System.Text.Json;
using StrEnum.System.Text.Json.Converters;
using FenvaTia.NET.Models.DTO.DispatchApi;

namespace FenvaTia.NET.Events.Socket;

public record ValidateHPGEventResult
{
  [JsonPropertyName("state")] required public HPGValidationState State { get; set; }
  [JsonPropertyName("lat")] public double Latitude { get; set; }
  [JsonPropertyName("lng")] public double Longitude { get; set; }
  [JsonPropertyName("userId")] public string? UserId { get; set; }
  [JsonPropertyName("alertWhenValid")] public bool AlertIfValid { get; set; }

  public static readonly JsonSerializerOptions SERIALIZER = new JsonSerializerOptions()
  {
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  }.UseStringEnums(NoMemberFoundBehavior.Throw);
}
