/*
 * Converts DateTimeOffset values to and from JSON strings for profiles. Write emits
 * second-precision text with the offset in invariant culture. Read accepts any string that
 * DateTimeOffset.Parse understands, and rejects null, empty or whitespace-only text with a
 * JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

/// <summary>
/// 프로필에서 시각은 IsoFormat("yyyy-MM-dd'T'HH:mm:sszzz", InvariantCulture)으로 저장한다.
/// </summary>
public sealed class IsoDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public const string IsoFormat = "yyyy-MM-dd'T'HH:mm:sszzz";

    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var text = reader.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new JsonException("Timestamp cannot be null or empty.");
        }

        return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // The format has no fractional seconds, so 12:00:05.750 is written as 12:00:05 and reads
        // back without the 750 ms.
        writer.WriteStringValue(value.ToString(IsoFormat, CultureInfo.InvariantCulture));
    }
}
