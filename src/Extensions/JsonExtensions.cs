/*
 * Lets System.Text.Json read and write non-public instance properties of types marked with
 * JsonIncludePrivateProps. UsePrivateProps installs a type-info modifier on the options. For each
 * marked object type, the modifier adds one JSON property per non-public property, named by its
 * JsonPropertyName or else by its C# name and accessed through reflection.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace FenvaTia.NET.Extensions;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class JsonIncludePrivatePropsAttribute : Attribute;

internal static class JsonEx
{
    /// <summary>
    /// Must be called before the options are first used, because JsonSerializerOptions cannot be
    /// changed after that.
    /// </summary>
    public static JsonSerializerOptions UsePrivateProps(this JsonSerializerOptions options)
    {
        // An existing resolver is kept and wrapped so its behaviour stays; otherwise a default
        // resolver is created with this modifier as its only one.
        if (options.TypeInfoResolver != null)
            options.TypeInfoResolver = options.TypeInfoResolver?
                .WithAddedModifier(AddPrivatePropsModifier);
        else
            options.TypeInfoResolver = new DefaultJsonTypeInfoResolver
            { Modifiers = { AddPrivatePropsModifier } };

        return options;
    }

    private static void AddPrivatePropsModifier(JsonTypeInfo jsonTypeInfo)
    {
        if (jsonTypeInfo.Kind != JsonTypeInfoKind.Object)
            return;

        // Passing false means the attribute must sit on the type itself, so a subclass of a marked
        // class is not included unless it is marked too.
        if (!jsonTypeInfo.Type.IsDefined(typeof(JsonIncludePrivatePropsAttribute), false))
            return;

        PropertyInfo[] privateProperties =
            jsonTypeInfo.Type.GetProperties(
                BindingFlags.NonPublic | BindingFlags.Instance);

        foreach (PropertyInfo property in privateProperties)
        {
            // The JsonPropertyName attribute wins over the C# name, so a private HPG_Latitude
            // marked "hpgLocationLat" is read and written as "hpgLocationLat".
            var prop = property.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>() != null
                ? jsonTypeInfo.CreateJsonPropertyInfo(property.PropertyType,
                    property.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()!.Name)
                : jsonTypeInfo.CreateJsonPropertyInfo(property.PropertyType, property.Name);

            // Reflection accessors work on the boxed object, so the property is read and set on
            // the instance being serialized.
            prop.Get = property.GetValue;
            prop.Set = property.SetValue;

            jsonTypeInfo.Properties.Add(prop);
        }
    }
}
