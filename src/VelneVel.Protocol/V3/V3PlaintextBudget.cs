using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

/// <summary>
/// Keeps a response's plaintext (the encoded result envelope) within a byte ceiling: the empty response
/// and a reserve are charged up front, then each element is admitted while it still fits.
/// </summary>
public sealed class V3PlaintextBudget
{
    private readonly long _available;
    private long _used;

    public V3PlaintextBudget(int maxBytes, JNode emptyResponseJson, int reserveBytes = 0)
    {
        var empty = V3Protocol.Encode(new JObject().Add("result", emptyResponseJson)).Length;
        // What is left after the encoded empty envelope and the reserve. It can go negative, and
        // then every Admit and Resize fails.
        _available = (long)maxBytes - empty - reserveBytes;
    }

    /// <summary>A longest valid cursor, to charge for a next cursor before knowing it.</summary>
    public static V3Cursor LongestCursor { get; } = V3Cursor.Parse(new string('A', V3Cursor.MaxLength));

    /// <summary>An element's canonical bytes plus one separator.</summary>
    public static int ElementSize(JNode json) => V3Protocol.Encode(json).Length + 1;

    /// <summary>
    /// A refused element leaves the running total unchanged.
    /// </summary>
    public bool Admit(int cost)
    {
        if (_used + cost > _available) return false;
        _used += cost;
        return true;
    }

    /// <summary>Replaces an admitted element's cost with a new one, if the new one still fits.</summary>
    public bool Resize(int previousCost, int cost)
    {
        if (_used - previousCost + cost > _available) return false;
        _used += cost - previousCost;
        return true;
    }
}
