/*
 * Builds JSON from a small tree of JNode values and prints it without whitespace, so the same tree
 * and options always give the same bytes. JObject keeps its fields as an ordered list. JsonWriter
 * walks the tree recursively, either sorting object keys by ordinal order or keeping insertion
 * order, and writes '/' either escaped or raw according to JsonWriteOptions. Doubles go through
 * FormatDouble, which lays out round-trip digits in a fixed plain or exponent form. Write returns
 * UTF-8 bytes, and WriteString decodes those same bytes back to text.
 */
using System.Globalization;
using System.Text;

namespace VelneVel.Protocol.Json;

/// <summary>An ordered JSON value the writer can serialize deterministically.</summary>
public abstract class JNode
{
    public static JNode Of(string value) => new JString(value);
    public static JNode Of(long value) => new JInt(value);
    public static JNode Of(bool value) => new JBool(value);
}

public sealed class JString(string value) : JNode { public string Value { get; } = value; }
public sealed class JInt(long value) : JNode { public long Value { get; } = value; }
public sealed class JUInt(ulong value) : JNode { public ulong Value { get; } = value; }
public sealed class JDouble(double value) : JNode { public double Value { get; } = value; }
public sealed class JBool(bool value) : JNode { public bool Value { get; } = value; }
public sealed class JNull : JNode { public static readonly JNull Instance = new(); }

public sealed class JArray : JNode
{
    public List<JNode> Items { get; } = [];
    public JArray() { }
    public JArray(IEnumerable<JNode> items) => Items.AddRange(items);
    public static JArray Strings(IEnumerable<string> values) => new(values.Select(v => (JNode)new JString(v)));
}

public sealed class JObject : JNode
{
    /// <summary>
    /// Fields are a list rather than a dictionary, so insertion order survives for unsorted output.
    /// Duplicate keys are not rejected, and each one is written.
    /// </summary>
    public List<KeyValuePair<string, JNode>> Fields { get; } = [];
    public JObject Add(string key, JNode value) { Fields.Add(new(key, value)); return this; }
    public JObject Add(string key, string value) => Add(key, new JString(value));
    public JObject Add(string key, long value) => Add(key, new JInt(value));
    public JObject Add(string key, bool value) => Add(key, new JBool(value));
    /// <summary>
    /// The AddIf overloads skip null values, so an optional field is left out rather than written
    /// as null.
    /// </summary>
    public JObject AddIf(string key, JNode? value) { if (value != null) Add(key, value); return this; }
    public JObject AddIf(string key, string? value) => value != null ? Add(key, value) : this;
    public JObject AddIf(string key, long? value) => value is { } v ? Add(key, v) : this;
}

/// <summary>
/// The default constructor arguments equal Canonical.
/// </summary>
public sealed record JsonWriteOptions(bool SortKeys = true, bool EscapeSlashes = false)
{
    /// Sorted keys, slashes left unescaped.
    public static readonly JsonWriteOptions Canonical = new(SortKeys: true, EscapeSlashes: false);
    /// Sorted keys with slash-escaping.
    public static readonly JsonWriteOptions SortedEscapingSlashes = new(SortKeys: true, EscapeSlashes: true);
    /// Insertion order with slash-escaping.
    public static readonly JsonWriteOptions Plain = new(SortKeys: false, EscapeSlashes: true);
}

/// <summary>Deterministic JSON tree writer.</summary>
public static class JsonWriter
{
    public static byte[] Write(JNode node, JsonWriteOptions? options = null)
    {
        options ??= JsonWriteOptions.Canonical;
        var sb = new StringBuilder();
        Append(sb, node, options);
        return Enc.Utf8Bytes(sb.ToString());
    }

    public static string WriteString(JNode node, JsonWriteOptions? options = null)
        => Enc.Utf8String(Write(node, options));

    private static void Append(StringBuilder sb, JNode node, JsonWriteOptions options)
    {
        switch (node)
        {
            case JString s:
                AppendString(sb, s.Value, options);
                break;
            case JInt i:
                sb.Append(i.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case JUInt u:
                sb.Append(u.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case JDouble d:
                sb.Append(FormatDouble(d.Value));
                break;
            case JBool b:
                sb.Append(b.Value ? "true" : "false");
                break;
            case JNull:
                sb.Append("null");
                break;
            case JArray arr:
                sb.Append('[');
                for (var idx = 0; idx < arr.Items.Count; idx++)
                {
                    if (idx > 0) sb.Append(',');
                    Append(sb, arr.Items[idx], options);
                }
                sb.Append(']');
                break;
            case JObject obj:
                sb.Append('{');
                IEnumerable<KeyValuePair<string, JNode>> fields = obj.Fields;
                // OrderBy is stable, so duplicate keys keep their insertion order. Ordinal
                // compares UTF-16 code units, with no culture rules.
                if (options.SortKeys) fields = obj.Fields.OrderBy(f => f.Key, StringComparer.Ordinal);
                var first = true;
                foreach (var field in fields)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendString(sb, field.Key, options);
                    sb.Append(':');
                    Append(sb, field.Value, options);
                }
                sb.Append('}');
                break;
            default:
                // Any JNode subclass other than those above ends up here.
                throw new InvalidOperationException("unknown JSON node");
        }
    }

    private static void AppendString(StringBuilder sb, string value, JsonWriteOptions options)
    {
        sb.Append('"');
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // "\/" and "/" decode to the same string, but the bytes differ, so output depends
                // on the option.
                case '/': sb.Append(options.EscapeSlashes ? "\\/" : "/"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u00").Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Takes the shortest round-trip digits from "R" and re-lays them out. A value whose
    /// leading-digit exponent lies from -4 to 16 is written as a plain decimal, and any other value
    /// uses exponent form. For 123.45 the text "123.45" gives digits 12345 and point 2, which
    /// renders as "123.45". For 1.5E-05 it gives digits 15 and point -5, which renders as
    /// "1.5e-05".
    /// </summary>
    public static string FormatDouble(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new InvalidOperationException("non-finite double");
        // -0.0 == 0.0 is true, so the sign comes from IsNegative. The value < 0 test below would
        // miss it.
        if (value == 0.0) return double.IsNegative(value) ? "-0" : "0";

        var negative = value < 0;
        var text = value.ToString("R", CultureInfo.InvariantCulture);
        // The sign is removed so only digits are parsed, and it is restored at the end.
        if (text.StartsWith('-')) text = text[1..];
        int? exp = null;
        var exponentIndex = text.IndexOfAny(['E', 'e']);
        string mantissa;
        if (exponentIndex >= 0)
        {
            // int.Parse accepts the signed exponent text, such as "+20" or "-05".
            exp = int.Parse(text[(exponentIndex + 1)..], CultureInfo.InvariantCulture);
            mantissa = text[..exponentIndex];
        }
        else mantissa = text;

        var dot = mantissa.IndexOf('.');
        string intPart = dot >= 0 ? mantissa[..dot] : mantissa;
        string frac = dot >= 0 ? mantissa[(dot + 1)..] : "";
        var digits = (intPart + frac).TrimStart('0');
        // Counts the zeros before the first significant digit across both parts, for example 4 for
        // "0.00012".
        var leadZeros = (intPart + frac).Length - (intPart + frac).TrimStart('0').Length;
        // point is the decimal exponent of the first significant digit. For "0.00012" it is
        // 1-1-4+0 = -4, so the value renders as "0.00012".
        var point = intPart.Length - 1 - leadZeros + (exp ?? 0);
        // Trailing zeros do not affect point and are dropped. For 100, digits becomes "1" with
        // point 2.
        digits = digits.TrimEnd('0');
        if (digits.Length == 0) digits = "0";

        string rendered;
        // For example, 1e-5 (point -5) and 1e17 (point 17) take exponent form, while 0.0001 and
        // 1e16 are written out in full.
        if (point < -4 || point >= 17)
        {
            var m = digits.Length == 1 ? digits : $"{digits[0]}.{digits[1..]}";
            // The exponent has at least two digits, so 1e-5 becomes "1e-05" and 1e20 becomes
            // "1e+20".
            var e = Math.Abs(point).ToString("00", CultureInfo.InvariantCulture);
            rendered = $"{m}e{(point < 0 ? "-" : "+")}{e}";
        }
        else if (point >= 0)
        {
            // Pads with zeros when the digits end before the decimal point. For 100, digits "1"
            // and point 2 give "100".
            if (digits.Length <= point + 1) rendered = digits + new string('0', point + 1 - digits.Length);
            else rendered = digits[..(point + 1)] + "." + digits[(point + 1)..];
        }
        else rendered = "0." + new string('0', -point - 1) + digits;

        return negative ? "-" + rendered : rendered;
    }
}
