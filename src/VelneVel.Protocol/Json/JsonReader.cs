using System.Text.Json;

namespace VelneVel.Protocol.Json;

/// <summary>Parses JSON into the writer's ordered <see cref="JNode"/> tree.</summary>
public static class JsonReader
{
    /// <summary>The tree of a JSON document; malformed JSON is a <see cref="JsonShapeException"/>.</summary>
    public static JNode Parse(ReadOnlySpan<byte> utf8)
    {
        // Nesting deeper than 256 raises JsonException, which is reported as JsonShapeException.
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions { MaxDepth = 256 });
        try
        {
            if (!reader.Read()) throw new JsonShapeException("empty JSON");
            var node = Read(ref reader);
            // Anything after the root value is rejected.
            if (reader.Read()) throw new JsonShapeException("trailing data after JSON");
            return node;
        }
        catch (JsonException e)
        {
            throw new JsonShapeException("invalid JSON: " + e.Message);
        }
    }

    private static JNode Read(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                var obj = new JObject();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    // The token here is the property name, and the next Read moves to its value.
                    // Duplicate keys are all kept, in order.
                    var key = reader.GetString()!;
                    reader.Read();
                    obj.Add(key, Read(ref reader));
                }
                return obj;
            case JsonTokenType.StartArray:
                var array = new JArray();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    array.Items.Add(Read(ref reader));
                return array;
            case JsonTokenType.String:
                return new JString(reader.GetString()!);
            case JsonTokenType.Number:
                // Integers become long if they fit, otherwise ulong. Fractions, exponents and
                // larger values become doubles, so 1.0 is a JDouble.
                if (reader.TryGetInt64(out var i)) return new JInt(i);
                if (reader.TryGetUInt64(out var u)) return new JUInt(u);
                return new JDouble(reader.GetDouble());
            case JsonTokenType.True:
                return new JBool(true);
            case JsonTokenType.False:
                return new JBool(false);
            case JsonTokenType.Null:
                return JNull.Instance;
            default:
                throw new JsonShapeException($"unexpected {reader.TokenType}");
        }
    }
}

/// <summary>Typed views of a parsed <see cref="JNode"/>.</summary>
public static class JNodeAccess
{
    /// <summary>The node as <typeparamref name="T"/>, or null when it is another kind.</summary>
    public static T? As<T>(this JNode node) where T : JNode => node as T;

    /// <summary>The string value, or null when the node is not a string.</summary>
    public static string? AsString(this JNode node) => (node as JString)?.Value;

    /// <summary>The integer value, or null when the node is not an integer; one beyond <see cref="long"/> throws.</summary>
    public static long? AsInteger(this JNode node) => node switch
    {
        JInt i => i.Value,
        JUInt u => checked((long)u.Value),
        _ => null,
    };

    /// <summary>The object's fields by name.</summary>
    public static Dictionary<string, JNode> AsObject(this JObject node)
    {
        var fields = new Dictionary<string, JNode>(StringComparer.Ordinal);
        // When keys repeat, the last value wins.
        foreach (var field in node.Fields) fields[field.Key] = field.Value;
        return fields;
    }
}
