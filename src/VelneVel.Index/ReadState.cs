using VelneVel.Protocol.V3;

namespace VelneVel.Index;

/// <summary>
/// The durable read state of one root (≤ 8 small columns per PROTOCOL-v3 §3.3). Pushed through the
/// channel alongside the data ops, it is the single source of truth for a snapshot read: it replaces the
/// in-memory frozen map and confirmed set, so a SEARCH's verdict filter, visibility, drain bound and
/// frozen anchor are all mutually consistent by construction (INV-V3-8).
/// </summary>
/// <remarks>The anchor frozen by a ROOTS snapshot is the pair <c>(Epoch, HighWater)</c>; <see cref="Anchor"/>
/// hands it back as a <see cref="V3Anchor"/> for the caller.</remarks>
internal sealed record ReadState(string Epoch, long HighWater, long Floor, long RootsVersion)
{
    /// <summary>The snapshot anchor the searchd freezes (anchor = (epoch, high_water), §3.8).</summary>
    public V3Anchor Anchor => new(Epoch, HighWater);
}
