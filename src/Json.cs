using System.Globalization;
using System.Text.Json;

namespace NorviRia;

/// <summary>Small readers for loosely typed provider JSON: numbers arrive as strings and strings as numbers, so every reader accepts both.</summary>
internal static class Json
{
    /// <summary>The serializer options of the web API and of everything stored as JSON: camelCase, numbers read from strings too.</summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>Trimmed text, or null when there is none.</summary>
    public static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The property of an object, or null when the element is no object or has no such property.</summary>
    public static JsonElement? Prop(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : null;

    /// <summary>A string, number or flag property as text (a flag as "1" or "0", the way panels send them).</summary>
    public static string? Str(JsonElement e, string name) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Number } v => v.GetRawText(),
        { ValueKind: JsonValueKind.True } => "1",
        { ValueKind: JsonValueKind.False } => "0",
        _ => null,
    };

    public static string? NonEmpty(JsonElement e, string name) => Clean(Str(e, name));

    public static long? Long(JsonElement e, string name) =>
        Prop(e, name) is { ValueKind: JsonValueKind.Number } n && n.TryGetInt64(out var l) ? l
        : long.TryParse(NonEmpty(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l
        : Dbl(e, name) is { } d ? (long)d : null;

    public static double? Dbl(JsonElement e, string name) =>
        double.TryParse(NonEmpty(e, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null;

    /// <summary>The first non-empty string of a property that holds a string or an array of strings.</summary>
    public static string? FirstString(this JsonElement e, string name) => Prop(e, name) switch
    {
        { ValueKind: JsonValueKind.String } v => Clean(v.GetString()),
        { ValueKind: JsonValueKind.Array } a => a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                                                 .Select(x => Clean(x.GetString())).FirstOrDefault(x => x != null),
        _ => null,
    };
}
