// Stand-in for the StrEnum.System.Text.Json package, which no registry here serves: reads and
// writes StringEnum members as their defined strings.
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using StrEnum.System.Text.Json.Converters;

namespace StrEnum.System.Text.Json
{
    public static class JsonSerializerOptionsExtensions
    {
        public static JsonSerializerOptions UseStringEnums(this JsonSerializerOptions options)
            => options.UseStringEnums(NoMemberFoundBehavior.ReturnNull);

        public static JsonSerializerOptions UseStringEnums(this JsonSerializerOptions options, NoMemberFoundBehavior behavior)
        {
            options.Converters.Add(new StringEnumConverterFactory(behavior));
            return options;
        }
    }
}

namespace StrEnum.System.Text.Json.Converters
{
    /// <summary>
    /// What reading a string that no member defines does.
    /// </summary>
    public enum NoMemberFoundBehavior
    {
        ReturnNull,
        Throw,
    }

    public class StringEnumConverterFactory(NoMemberFoundBehavior behavior) : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
        {
            for (Type? type = typeToConvert.BaseType; type is not null; type = type.BaseType)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StringEnum<>))
                    return true;
            }
            return false;
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(typeof(StringEnumConverter<>).MakeGenericType(typeToConvert), behavior)!;
    }

    public class StringEnumConverter<TEnum>(NoMemberFoundBehavior behavior) : JsonConverter<TEnum>
        where TEnum : StringEnum<TEnum>, new()
    {
        public override TEnum? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            string value = reader.GetString() ?? string.Empty;
            TEnum? member = StringEnum<TEnum>.Find(value);
            if (member is null && behavior == NoMemberFoundBehavior.Throw)
                throw new JsonException($"'{value}' is no member of {typeof(TEnum).Name}");
            return member;
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
