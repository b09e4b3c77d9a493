/*
 * Counts failed cleanup targets by reason, and maps them to JSON by hand through the converter
 * named in the attribute. Read accepts the five count names and otherCodes, leaves missing or null
 * counts as null, and skips any other property. Write emits only counts that have a value, and
 * emits otherCodes only when it is not empty, with the codes sorted numerically and then by
 * ordinal text. A count of zero therefore survives a round trip, while a null one, or an empty
 * otherCodes object, comes back as null.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MemClean.Core;

/// <summary>
/// How many targets of one cleanup failed, by <see cref="CleanupFailureReason"/>. A category with
/// no item stays null; OtherCodes counts the "other" failures by OS error code (decimal text).
/// </summary>
[JsonConverter(typeof(CleanupFailureBreakdownJsonConverter))]
public sealed class CleanupFailureBreakdown
{
    /// <summary>
    /// Null means the category was not recorded and is left out of the JSON; 0 is written as 0.
    /// </summary>
    public int? ProtectedSystem { get; set; }

    public int? NeedsAdmin { get; set; }

    public int? AccessDenied { get; set; }

    public int? Exited { get; set; }

    public int? Other { get; set; }

    /// <summary>
    /// These per-code counts are not part of TotalFailed.
    /// </summary>
    public Dictionary<string, int>? OtherCodes { get; set; }

    /// <summary>Sum of the five counts; derived, never stored.</summary>
    public int TotalFailed => (ProtectedSystem ?? 0) + (NeedsAdmin ?? 0) + (AccessDenied ?? 0) + (Exited ?? 0) + (Other ?? 0);
}

/// <summary>
/// Writes the counts that have a value and otherCodes in code order; reads the same names and
/// skips any other, since profiles from other platforms carry this object too.
/// </summary>
public sealed class CleanupFailureBreakdownJsonConverter : JsonConverter<CleanupFailureBreakdown>
{
    /// <summary>The number for decimal text, long.MaxValue for anything else.</summary>
    public static long ParseCodeSortKey(string code)
        => long.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : long.MaxValue;

    /// <summary>
    /// The reader must be positioned on the object's start token.
    /// </summary>
    public override CleanupFailureBreakdown Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException("A failure breakdown must be a JSON object.");
        }

        var result = new CleanupFailureBreakdown();
        // Each pass starts on a property name and stops at the end of this object.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString();
            // Moves from the property name to its value.
            reader.Read();
            switch (name)
            {
                // A null value gives a null count; a non-numeric value, or a number out of int
                // range, makes GetInt32 throw.
                case "protectedSystem": result.ProtectedSystem = ReadCount(ref reader); break;
                case "needsAdmin": result.NeedsAdmin = ReadCount(ref reader); break;
                case "accessDenied": result.AccessDenied = ReadCount(ref reader); break;
                case "exited": result.Exited = ReadCount(ref reader); break;
                case "other": result.Other = ReadCount(ref reader); break;
                // An otherCodes value that is not an object, such as null, falls to default and is
                // skipped, so OtherCodes stays null.
                case "otherCodes" when reader.TokenType == JsonTokenType.StartObject:
                    // Ordinal keys keep "7" and "007" as two separate codes.
                    result.OtherCodes = new Dictionary<string, int>(StringComparer.Ordinal);
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    {
                        var code = reader.GetString()!;
                        reader.Read();
                        // Null counts are dropped, and a code that appears twice keeps its last
                        // value.
                        if (ReadCount(ref reader) is { } count)
                        {
                            result.OtherCodes[code] = count;
                        }
                    }
                    break;
                // Skip moves past the whole value of an unknown property, including nested objects
                // or arrays, so the loop resumes at the next name.
                default: reader.Skip(); break;
            }
        }

        return result;
    }

    private static int? ReadCount(ref Utf8JsonReader reader) => reader.TokenType == JsonTokenType.Null ? null : reader.GetInt32();

    public override void Write(Utf8JsonWriter writer, CleanupFailureBreakdown value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        WriteCount(writer, "protectedSystem", value.ProtectedSystem);
        WriteCount(writer, "needsAdmin", value.NeedsAdmin);
        WriteCount(writer, "accessDenied", value.AccessDenied);
        WriteCount(writer, "exited", value.Exited);
        WriteCount(writer, "other", value.Other);
        // An empty dictionary writes nothing, so reading it back gives null rather than an empty
        // dictionary.
        if (value.OtherCodes is { Count: > 0 })
        {
            writer.WriteStartObject("otherCodes");
            // Example: codes "1314", "abc", "5" and "32" are written as 5, 32, 1314, abc, because
            // non-numeric text sorts with long.MaxValue and ties fall back to ordinal order.
            foreach (var (code, count) in value.OtherCodes.OrderBy(kv => ParseCodeSortKey(kv.Key)).ThenBy(kv => kv.Key, StringComparer.Ordinal))
            {
                writer.WriteNumber(code, count);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
    }

    private static void WriteCount(Utf8JsonWriter writer, string name, int? count)
    {
        // A null count writes no property at all, not a JSON null.
        if (count.HasValue)
        {
            writer.WriteNumber(name, count.Value);
        }
    }
}
