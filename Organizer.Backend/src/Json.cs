using System.Text.Json;

namespace Organizer;

/// <summary>
/// One set of JSON rules for the vault, the wire and deep copies: web defaults, so names are
/// camelCase and read case-insensitively.
/// </summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    public static T Read<T>(string text) => JsonSerializer.Deserialize<T>(text, Options) ?? throw new InvalidDataException("Eintrag fehlt oder ist ungültig.");
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}
