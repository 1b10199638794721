/*
 * Defines the persisted mode identifiers and their JSON converter. Read accepts either a name or
 * an integer ordinal, and writes always emit the current name, so a stored 2 is saved back as
 * "Gaming". TryParse is shared by value and property-name reading. Property names keep legacy
 * "Competitive" apart as ordinal 2.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTia.Core.Modes;

// COMPATIBILITY: ordinals are persisted in user state; insert new values at the END only.
public enum ModeId
{
    Normal = 0,
    Gaming = 1,
    /// <summary>
    /// Ordinal 2 is skipped. It was Competitive, and Read maps a stored 2 to Gaming.
    /// </summary>
    Streaming = 3,
    Work = 4,
    Eco = 5
}

/// <summary>
/// Reads ModeId from persistent state as the name OR the legacy integer (2 = Competitive → now
/// Gaming), and writes both value and key positions using the current names.
/// </summary>
public sealed class ModeIdJsonConverter : JsonConverter<ModeId>
{
    /// <summary>
    /// Not a defined member. ReadAsPropertyName returns it so that a "Competitive" key cannot
    /// collide with a "Gaming" key in the same object.
    /// </summary>
    public const ModeId LegacyCompetitiveKey = (ModeId)2;

    /// <summary>
    /// Trims and lowercases with the invariant culture, then matches aliases. For example, " Stream
    /// " gives Streaming. Null or unknown text sets Normal and returns false.
    /// </summary>
    public static bool TryParse(string? s, out ModeId mode)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case "normal":
                mode = ModeId.Normal;
                return true;
            case "gaming" or "game" or "competitive":
                mode = ModeId.Gaming;
                return true;
            case "stream" or "streaming":
                mode = ModeId.Streaming;
                return true;
            case "work" or "multitask":
                mode = ModeId.Work;
                return true;
            case "eco":
                mode = ModeId.Eco;
                return true;
            default:
                mode = ModeId.Normal;
                return false;
        }
    }

    /// <summary>
    /// A number outside Int32 range falls through to the final throw. Any other defined ordinal is
    /// returned as is, and for example 7 throws.
    /// </summary>
    public override ModeId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n))
        {
            if (n == (int)LegacyCompetitiveKey) return ModeId.Gaming;
            return Enum.IsDefined(typeof(ModeId), n)
                ? (ModeId)n
                : throw new JsonException($"Unknown mode {n}");
        }
        if (reader.TokenType == JsonTokenType.String && TryParse(reader.GetString(), out var m))
            return m;
        throw new JsonException("Unknown mode");
    }

    public override void Write(Utf8JsonWriter writer, ModeId value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());

    public override ModeId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        var s = reader.GetString();
        // This is checked before TryParse, because TryParse would turn "competitive" into Gaming.
        if (string.Equals(s, "Competitive", StringComparison.OrdinalIgnoreCase)) return LegacyCompetitiveKey;
        return TryParse(s, out var m) ? m : throw new JsonException("Unknown mode");
    }

    public override void WriteAsPropertyName(Utf8JsonWriter writer, ModeId value, JsonSerializerOptions options)
        => writer.WritePropertyName(value.ToString());
}
