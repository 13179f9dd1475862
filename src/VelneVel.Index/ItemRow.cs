using VelneVel.Protocol.V3;

namespace VelneVel.Index;

/// <summary>A row in the <c>items</c> table.</summary>
internal sealed record ItemRow(
    long RowID,
    string? ItemID,
    string? RootID,
    long? ParentRowID,
    string? Name,
    byte[]? SortKey,
    V3ItemKind Kind,
    long Size,
    long MTime,
    string? ContentHash,
    /// <summary>INV-V3-3, INV-V3-9a (i): 0 = candidate, ≥ 1 = confirmed.</summary>
    long Generation,
    /// <summary>Per-version writer order (INV-V3-9). 0 for candidates. Distinct from <see cref="Generation"/> (VR-1).</summary>
    long Seq,
    string? FileKey,
    long VersionSeq);
