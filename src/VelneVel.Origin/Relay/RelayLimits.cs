namespace VelneVel.Origin.Relay;

/// <summary>Per-connection limits the bridge enforces on relayed streams.</summary>
public static class RelayLimits
{
    public const int ServerMaxConcurrentStreams = 64;
    /// <summary>
    /// Kept equal to the frame layer's initial window, so a new stream starts with exactly that
    /// credit.
    /// </summary>
    public const int InitialStreamCredit = RelayFrame.InitialWindowBytes;
}
