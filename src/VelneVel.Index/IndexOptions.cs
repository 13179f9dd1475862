using VelneVel.Protocol.V3;

namespace VelneVel.Index;

/// <summary>What the index serves and where it keeps its state.</summary>
public sealed record IndexOptions
{
    /// <summary>The shared folders, each one root.</summary>
    public required IReadOnlyList<IndexRoot> Roots { get; init; }

    /// <summary>The folder that holds index.sqlite.</summary>
    public required string StateDirectory { get; init; }

    /// <summary>
    /// Every read request is checked against these limits, and hello announces them to clients.
    /// </summary>
    public V3Limits Limits { get; init; } = new();

    /// <summary>The naming rules every root announces and every name is checked against.</summary>
    public V3NameRules NameRules { get; init; } = WindowsNameRules.Rules;

    /// <summary>The disk identity that tells a move from a delete and a create.</summary>
    public IFileIdentity FileIdentity { get; init; } = global::VelneVel.Index.FileIdentity.Current;
}

/// <summary>One shared folder; the display name defaults to the folder's own name.</summary>
public sealed record IndexRoot(string Path, string? DisplayName = null);
