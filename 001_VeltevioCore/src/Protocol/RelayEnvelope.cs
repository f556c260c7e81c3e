/*
 * Holds the shared JSON settings (camelCase names, nulls left out on write, compact output) and an
 * envelope that pairs a type string with a JSON payload. Create serializes the payload into Data
 * with those settings, and ReadData converts it back the same way.
 */
using System.Text.Json;

namespace Veltevio.Core.Protocol;

public static class VeltevioJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

public sealed class RelayEnvelope
{
    public string Type { get; set; } = string.Empty;
    public JsonElement? Data { get; set; }

    public static RelayEnvelope Create<T>(string type, T payload)
    {
        var element = JsonSerializer.SerializeToElement(payload, VeltevioJson.Options);
        return new RelayEnvelope { Type = type, Data = element };
    }

    public T? ReadData<T>()
    {
        // With no Data this returns default, such as null for a class or 0 for an int, rather than
        // throwing.
        return Data is null ? default : JsonSerializer.Deserialize<T>(Data.Value, VeltevioJson.Options);
    }
}
