/*
 * Shares serializer settings and helpers for converting values to and from JsonElement. The
 * settings are web defaults with a depth limit of 64, and they reject unknown JSON properties when
 * reading.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MitaFen.ExtensionContracts;

public static class ExtensionJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { MaxDepth = 64, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    public static JsonElement Value<T>(T value) => JsonSerializer.SerializeToElement(value, Options);

    public static T Read<T>(JsonElement value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new InvalidDataException("Empty message.");

    /// <summary>
    /// Builds a new empty object element on each access.
    /// </summary>
    public static JsonElement Empty => Value(new { });
}
