using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

/// <summary>
/// A VELNEVEL error carried by the error side of the response envelope (<c>velnevel.v3.md</c> §8.9). This is a
/// protocol error, not a wire-format failure.
/// </summary>
public sealed partial class V3Error : Exception
{
    public V3ErrorCode Code { get; }
    public string? ItemID { get; }
    public string? Detail { get; }
    public double? RetryAfterSeconds { get; }

    public static V3Error NotFound(string itemID) => new(V3ErrorCode.NotFound, itemID, null, null);

    /// <summary>
    /// The name problem travels in Detail as its raw protocol string, with no item id.
    /// </summary>
    public static V3Error NameInvalid(V3NameProblem problem) =>
        new(V3ErrorCode.NameInvalid, null, V3NameProblems.Raw(problem), null);

    public JObject ToJson() => new JObject().Add("code", V3Enums.Raw(Code))
        .AddIf("itemID", ItemID).AddIf("detail", Detail).AddIf("retryAfterSeconds", RetryAfterSeconds is double d ? new JDouble(d) : null);

    public static V3Error FromJson(JsonElement o) => new(
        V3Protocol.EnumValue<V3ErrorCode>(JsonRead.Str(o, "code"), V3Enums.Codes),
        JsonRead.OptStr(o, "itemID"), JsonRead.OptStr(o, "detail"), JsonRead.OptDouble(o, "retryAfterSeconds"));
}

/// <summary>
/// The response envelope (<c>velnevel.v3.md</c> §3.8, §8.9): a result that is either a success or a VELNEVEL
/// Error, never both.
/// </summary>
public static class V3Response
{
    public static byte[] Result(JNode result) => V3Protocol.Encode(new JObject().Add("result", result));

    public static byte[] Error(V3Error error) => V3Protocol.Encode(new JObject().Add("error", error.ToJson()));

    /// <summary>
    /// Returns a success payload, or throws the carried protocol error, or a wire-format error when the envelope
    /// is malformed (<c>velnevel.v3.md</c> §8.9).
    /// </summary>
    public static T Decode<T>(ReadOnlySpan<byte> body, Func<JsonElement, T> decode)
    {
        JsonElement o = JsonRead.Object(JsonRead.Parse(body));
        bool hasResult = JsonRead.TryGet(o, "result", out JsonElement result);
        bool hasError = JsonRead.TryGet(o, "error", out JsonElement error);
        // Exactly one of "result" and "error" must be present. Both present and neither present
        // fail alike as ResponseShape.
        if (hasResult == hasError)
        {
            throw new V3WireFormatException(V3WireFormatError.ResponseShape);
        }

        // A carried protocol error is thrown rather than returned, so the decode callback runs
        // only on a success payload.
        return hasError ? throw V3Error.FromJson(error) : decode(result);
    }
}

/// <summary>The request of every empty-payload command (<c>velnevel.v3.md</c> §6.2).</summary>
public sealed record V3Empty
{
    public static JObject ToJson() => new();
}
