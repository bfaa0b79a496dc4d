using System.Text.Json;
using System.Text.Json.Serialization;
using FenvaTia.NET.Models.DTO.DispatchApi;

namespace FenvaTia.NET.Models.DTO;

/// <summary>
/// Payload of the new-mission event. The mission is read with <see cref="Mission.SERIALIZER"/>
/// whatever options read the packet, so that its string enums and flattened HPG fields arrive.
/// </summary>
public record MissionPacket
{
    [JsonPropertyName("mission")]
    [JsonConverter(typeof(MissionConverter))]
    public required Mission Mission { get; init; }

    private class MissionConverter : JsonConverter<Mission>
    {
        public override Mission? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => JsonSerializer.Deserialize<Mission>(ref reader, Mission.SERIALIZER);

        public override void Write(Utf8JsonWriter writer, Mission value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value, Mission.SERIALIZER);
    }
}
