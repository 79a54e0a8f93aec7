/*
 * Reads and writes timeline markers through a custom System.Text.Json converter that accepts
 * either a bare number or an object with time and type. The attribute on MarkerDto sends every
 * serializer use of the type through this converter. Writing always emits the object form, so a
 * bare number read in comes back out as an object.
 */
namespace ZALNOLIN.Core.Persistence;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class MarkerDtoConverter : JsonConverter<MarkerDto>
{
    public override MarkerDto? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A bare number such as 12.5 becomes Time 12.5 with Type null.
        if (reader.TokenType == JsonTokenType.Number)
        {
            return new MarkerDto { Time = reader.GetDouble() };
        }

        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("A marker must be a number or an object.");
        }

        var marker = new MarkerDto();

        // Reads property names until the closing brace. Names match case-insensitively, so "Time"
        // and "time" both set Time. Unknown keys go through Skip, which also passes over nested
        // objects or arrays. A missing time leaves Time at 0.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var property = reader.GetString() ?? string.Empty;
            // Moves from the property name to its value before the value is read or skipped.
            reader.Read();

            if (property.Equals("time", StringComparison.OrdinalIgnoreCase))
            {
                marker.Time = reader.GetDouble();
            }
            else if (property.Equals("type", StringComparison.OrdinalIgnoreCase))
            {
                marker.Type = reader.GetString();
            }
            else
            {
                reader.Skip();
            }
        }

        return marker;
    }

    public override void Write(
        Utf8JsonWriter writer,
        MarkerDto value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WriteNumber("time", value.Time);
        // Type is left out when null, so reading the marker back also gives null.
        if (value.Type is not null)
        {
            writer.WriteString("type", value.Type);
        }

        writer.WriteEndObject();
    }
}

[JsonConverter(typeof(MarkerDtoConverter))]
internal sealed class MarkerDto
{
    public double Time { get; set; }

    public string? Type { get; set; }
}
