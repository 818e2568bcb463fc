/*
 * Gives one set of serializer options for the whole library, plus extension getters that read a
 * named property from a JsonElement without throwing.
 */
using System.Text.Json;

namespace EvvoTix.Poc.Session;

// Shared serializer options, plus tolerant getters for JSON elements: a missing or mistyped property yields
// the default value.
public static class Json
{
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static string Str(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    public static bool Bool(this JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A number outside int range or with a fraction, such as 3.5 or 3000000000, returns def.
    /// </summary>
    public static int Int(this JsonElement e, string name, int def = 0) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var value) ? value : def;

    public static long Long(this JsonElement e, string name, long def = 0) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var value) ? value : def;
}
