/*
 * Represents an anchor as an epoch and a sequence number, written "epoch:seq" with
 * invariant-culture digits. TryParse returns null if the epoch fails V3Epoch.IsValid or the
 * sequence fails V3Epoch.ParseSeq, while Parse throws MalformedAnchor instead.
 */
using System.Globalization;

namespace VelneVel.Protocol.V3;

public readonly record struct V3Anchor(string Epoch, long Seq)
{
    public override string ToString() => $"{Epoch}:{Seq.ToString(CultureInfo.InvariantCulture)}";

    public static V3Anchor? TryParse(string text)
    {
        // The split is at the last colon, so "a:b:7" gives the epoch text "a:b" and the sequence
        // text "7".
        var separator = text.LastIndexOf(':');
        if (separator < 0)
        {
            return null;
        }

        var epoch = text[..separator];
        if (!V3Epoch.IsValid(epoch))
        {
            return null;
        }

        var seq = V3Epoch.ParseSeq(text[(separator + 1)..]);
        return seq is { } value ? new V3Anchor(epoch, value) : null;
    }

    public static V3Anchor Parse(string text)
        => TryParse(text) ?? throw new V3WireFormatException(V3WireFormatError.MalformedAnchor);

    public Json.JNode ToJson() => new Json.JString(ToString());
}
