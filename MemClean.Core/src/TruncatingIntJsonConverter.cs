using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

/// <summary>
/// Reads a JSON number, whole or fractional, as an int truncated toward zero (85.9 gives 85).
/// Anything else, or a number outside int, is a JsonException; writes the plain int.
/// </summary>
public sealed class TruncatingIntJsonConverter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.Number)
        {
            throw new JsonException($"Expected a number, got {reader.TokenType}.");
        }

        if (reader.TryGetInt32(out var whole))
        {
            return whole;
        }

        // TryGetDouble fails on a number beyond double's range.
        var truncated = reader.TryGetDouble(out var number) ? Math.Truncate(number) : double.NaN;
        if (!(truncated >= int.MinValue && truncated <= int.MaxValue))
        {
            throw new JsonException("The number does not fit in an int.");
        }

        return (int)truncated;
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);
}
