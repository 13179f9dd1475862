/*
 * Declares the protocol's enums and the wire-format exception. Only V3ItemKind pins its numbers;
 * the rest number by declaration order, so reordering them changes their values.
 */
namespace VelneVel.Protocol.V3;

// Wire enums; the string forms live in V3Enums, V3Routes and V3NameProblems.
public enum V3ItemKind { Folder = 0, Package = 1, File = 2 }

public enum V3ChangeOp { Created, Updated, Moved, Deleted, FolderChanged }

public enum V3IndexState { Crawling, Ready, Rebuilding }

public enum V3DeleteDisposition { OriginTrash, Permanent }

public enum V3Normalization { Nfc, Nfd, None }

public enum V3UploadChunkStatus { Accepted, AlreadyReceived, OffsetMismatch }

public enum V3ChunkAction { Append, Restart, SkipAlreadyReceived, SkipOffsetMismatch }

public enum V3Route { Hello, List, Items, Changes, Revalidate, Search, Create, UploadStart, UploadChunk, UploadCommit }

public enum V3NameProblem { Empty, DotName, ForbiddenCharacter, TooLong, Hidden, Excluded }

public enum V3ErrorCode
{
    NotFound, NotAFolder, CursorInvalid, AnchorMalformed, LimitExceeded, NameInvalid,
    NameExists, Conflict, DiskLow, RootUnavailable, ProtocolUnsupported, InternalError,
}

/// <summary>A wire-format failure, as opposed to a protocol error (V3Error).</summary>
public enum V3WireFormatError { MalformedAnchor, MalformedCursor, MalformedFolderVersion, ResponseShape }

/// <summary>
/// The message uses the enum's name, e.g. "wire format: MalformedCursor".
/// </summary>
public sealed class V3WireFormatException(V3WireFormatError error) : Exception($"wire format: {error}")
{
    public V3WireFormatError Error { get; } = error;
}
