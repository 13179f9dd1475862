/*
 * Parses UTF-8 JSON into a root element that outlives its document, then reads typed fields from
 * objects, turning every kind or shape problem into a JsonShapeException. Required getters such as
 * Str, Int and Data fail when a key is absent or holds JSON null. The Opt getters return null in
 * both of those cases, but they still throw when a value is present with the wrong kind. Array and
 * OptArray build a list by passing each element through a mapping function supplied by the caller.
 */
using System.Text;
using System.Text.Json;

namespace VelneVel.Protocol.Json;

/// <summary>Raised for malformed JSON or a structurally invalid message.</summary>
public sealed class JsonShapeException(string message) : Exception(message);

/// <summary>JSON document reading helpers.</summary>
public static class JsonRead
{
    public static JsonElement Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // The span is copied to an array because the document cannot hold a span. MaxDepth 256
            // bounds nesting, and deeper input raises JsonException, which is reported below as a
            // shape error.
            using var doc = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { MaxDepth = 256 });
            // The using disposes the document on return, which would invalidate RootElement. Clone
            // gives an element that stays valid after that.
            return doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new JsonShapeException("invalid JSON: " + e.Message);
        }
    }

    public static JsonElement Object(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new JsonShapeException("expected an object");
        return element;
    }

    public static bool TryGet(JsonElement obj, string key, out JsonElement value)
    {
        // A key holding JSON null counts as missing, so {"x":null} and {} behave the same for
        // every getter. A non-object obj also reports missing instead of throwing.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out value) && value.ValueKind != JsonValueKind.Null)
            return true;
        value = default;
        return false;
    }

    public static JsonElement Required(JsonElement obj, string key)
    {
        if (!TryGet(obj, key, out var value)) throw new JsonShapeException($"missing {key}");
        return value;
    }

    public static string Str(JsonElement obj, string key) => AsString(Required(obj, key), key);
    public static string? OptStr(JsonElement obj, string key) => TryGet(obj, key, out var v) ? AsString(v, key) : null;

    public static string AsString(JsonElement v, string key = "value")
        => v.ValueKind == JsonValueKind.String ? v.GetString()! : throw new JsonShapeException($"{key} is not a string");

    public static long Int(JsonElement obj, string key) => AsInt(Required(obj, key), key);
    public static long? OptInt(JsonElement obj, string key) => TryGet(obj, key, out var v) ? AsInt(v, key) : null;

    public static long AsInt(JsonElement v, string key = "value")
    {
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i)) return i;
        // Accepts numbers that fail TryGetInt64 but are whole, such as 1e3 or 5.0, by going
        // through double. The 9.2e18 bound keeps the cast within long range. A value like 1.5
        // falls through and throws.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && d == Math.Floor(d) && Math.Abs(d) < 9.2e18)
            return (long)d;
        throw new JsonShapeException($"{key} is not an integer");
    }

    public static ulong UInt(JsonElement obj, string key)
    {
        var v = Required(obj, key);
        // Has no double fallback, unlike AsInt. A negative number, 5.0 or 1e3 therefore throws.
        return v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out var u) ? u : throw new JsonShapeException($"{key} is not an unsigned integer");
    }

    public static double? OptDouble(JsonElement obj, string key)
    {
        if (!TryGet(obj, key, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : throw new JsonShapeException($"{key} is not a number");
    }

    public static bool Bool(JsonElement obj, string key) => AsBool(Required(obj, key), key);
    public static bool? OptBool(JsonElement obj, string key) => TryGet(obj, key, out var v) ? AsBool(v, key) : null;

    public static bool AsBool(JsonElement v, string key = "value") => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new JsonShapeException($"{key} is not a boolean"),
    };

    /// <summary>
    /// Enc.FromBase64 signals undecodable text with null, which becomes a shape error.
    /// </summary>
    public static byte[] Data(JsonElement obj, string key) => Enc.FromBase64(Str(obj, key)) ?? throw new JsonShapeException($"{key} is not base64");
    /// <summary>
    /// An absent or null key yields null. A present string that does not decode still throws.
    /// </summary>
    public static byte[]? OptData(JsonElement obj, string key) => OptStr(obj, key) is { } s ? (Enc.FromBase64(s) ?? throw new JsonShapeException($"{key} is not base64")) : null;

    public static List<T> Array<T>(JsonElement obj, string key, Func<JsonElement, T> map) => AsArray(Required(obj, key), key, map);
    public static List<T>? OptArray<T>(JsonElement obj, string key, Func<JsonElement, T> map) => TryGet(obj, key, out var v) ? AsArray(v, key, map) : null;

    /// <summary>
    /// Elements are mapped in array order, and an exception from map propagates unchanged. An empty
    /// array gives an empty list.
    /// </summary>
    public static List<T> AsArray<T>(JsonElement v, string key, Func<JsonElement, T> map)
    {
        if (v.ValueKind != JsonValueKind.Array) throw new JsonShapeException($"{key} is not an array");
        var result = new List<T>();
        foreach (var element in v.EnumerateArray()) result.Add(map(element));
        return result;
    }
}
