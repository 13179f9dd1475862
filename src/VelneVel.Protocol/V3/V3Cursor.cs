/*
 * Wraps a cursor string that can be built only through validation. TryCreate returns null on
 * invalid input and Parse throws MalformedCursor, so a created cursor is always 1 to 256
 * characters long.
 */
namespace VelneVel.Protocol.V3;

public readonly record struct V3Cursor
{
    public const int MaxLength = 256;

    public string Value { get; }

    private V3Cursor(string value) => Value = value;

    public static bool IsValid(string value)
    {
        if (value.Length is 0 or > MaxLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            // char.IsAsciiLetterOrDigit rejects non-ASCII letters such as 'é', so only A-Z, a-z,
            // 0-9, '-' and '_' pass.
            if (!char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '_')
            {
                return false;
            }
        }

        return true;
    }

    public static V3Cursor? TryCreate(string value)
        => IsValid(value) ? new V3Cursor(value) : null;

    public static V3Cursor Parse(string value)
        => TryCreate(value) ?? throw new V3WireFormatException(V3WireFormatError.MalformedCursor);

    public override string ToString() => Value;

    public Json.JNode ToJson() => new Json.JString(Value);
}
