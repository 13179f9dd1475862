using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using VelneVel.Index;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.V3;

namespace VelneVel.Origin;

/// <summary>The origin's filesystem writer for the V3 write API. Resolves
/// targets through the index, applies filesystem-before-index order, and
/// cleans up partially created entries on index failure. Uploads stream into
/// `.part` files; the target appears only on commit, via a temporary file and
/// an atomic no-overwrite rename or replacement.</summary>
public sealed class OriginWriter {
    /// <summary>
    /// 512 KiB, that is 524,288 bytes, per chunk, announced to the client at upload start.
    /// </summary>
    public const int ChunkSize = 512 * 1024;
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes, kept free beyond every upload's remaining bytes.
    /// </summary>
    public const long FreeSpaceReserveBytes = 256L * 1024 * 1024;
    public static readonly TimeSpan StaleUploadAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Marks staging and rename temporaries placed beside their targets.
    /// </summary>
    public const string TemporaryPrefix = ".macasnas-v3-";
    public const double InUseRetryAfterSeconds = 30;

    private readonly ItemIndex _index;
    private readonly string _uploads;
    private readonly IOriginTrash _trash;
    private readonly IDiskSpace _disk;
    private readonly ConcurrentDictionary<string, object> _uploadLocks = new();

    public OriginWriter(ItemIndex index, string uploadsDirectory, IOriginTrash trash, IDiskSpace disk) {
        _index = index;
        _uploads = uploadsDirectory;
        _trash = trash;
        _disk = disk;
        Directory.CreateDirectory(_uploads);
        // Residue left from earlier runs is swept once at construction.
        PurgeStaleUploads();
    }

    // ---------- Create ----------
    /// <summary>Validate-before-work: the parent is resolved and the name
    /// checked before any file is written. Files are written into a temporary
    /// and renamed into place.</summary>
    public V3MutationEffect Create(V3CreateRequest request) {
        var (parentPath, parentRoot, _) = CheckedTarget(request.ParentID, request.Name, request.Kind);
        var targetPath = Path.Combine(parentPath, request.Name);
        string? staged = request.Kind == V3ItemKind.File
            ? Stage(targetPath, temporary => File.WriteAllBytes(temporary, request.Contents ?? []))
            : null;
        try {
            return _index.Mutate(mutation => {
                // The real type and containment are re-checked under the index
                // lock, so a parent swapped for a non-folder mid-flight yields
                // notFound, not a half-done create.
                if (!IsRealFolder(parentPath, parentRoot))
                    throw V3Error.NotFound(request.ParentID);
                // Existence and index rules are checked again under the lock, since they may have
                // changed after CheckedTarget.
                if (Exists(targetPath))
                    throw new V3Error(V3ErrorCode.NameExists);
                _index.CheckNewChild(request.ParentID, request.Name, request.Kind);
                if (staged is not null)
                    RenameExclusively(staged, targetPath);
                else
                    Directory.CreateDirectory(targetPath);
                try {
                    return mutation.Created(request.ParentID, request.Name, request.Kind, targetPath);
                } catch {
                    // Undoing the create keeps the filesystem from holding an entry the index
                    // never recorded.
                    if (request.Kind == V3ItemKind.File) File.Delete(targetPath);
                    else Directory.Delete(targetPath);
                    throw;
                }
            });
        } finally {
            // After a successful rename the temporary no longer exists, and File.Delete ignores a
            // missing file.
            if (staged is not null) File.Delete(staged);
        }
    }

    /// <summary>Validation order: parent kind, name syntax, index rules, real
    /// parent folder, then collision.</summary>
    private (string path, string root, string rootID) CheckedTarget(string parentID, string name, V3ItemKind kind) {
        var (parent, parentPath, parentRoot) = _index.Locate(parentID);
        if (parent.Kind == V3ItemKind.File) throw new V3Error(V3ErrorCode.NotAFolder, parentID);
        if (name.Length == 0) throw V3Error.NameInvalid(V3NameProblem.Empty);
        if (name is "." or "..") throw V3Error.NameInvalid(V3NameProblem.DotName);
        // Both separators and NUL are rejected on every platform.
        if (name.Contains('/') || name.Contains('\0') || name.Contains('\\')) throw V3Error.NameInvalid(V3NameProblem.ForbiddenCharacter);
        _index.CheckNewChild(parentID, name, kind);
        if (!IsRealFolder(parentPath, parentRoot)) throw V3Error.NotFound(parentID);
        if (Exists(Path.Combine(parentPath, name))) throw new V3Error(V3ErrorCode.NameExists);
        return (parentPath, parentRoot, parent.RootID);
    }

    // ---------- Uploads ----------
    /// <summary>Starts an upload session. A create is validated like any new
    /// child; a replacement must target a regular file inside its containment
    /// root, and takes its parent and name from that item. The declared size
    /// is checked against free space before the session is recorded.</summary>
    public V3UploadStartResponse StartUpload(V3UploadStartRequest request, string deviceID) {
        var parentID = request.ParentID;
        var name = request.Name;
        if (request.ReplacingItemID is { } replacementID) {
            // Type and containment only at start; the target's state is
            // compared again at commit.
            var (record, _, _) = ReplaceTarget(replacementID);
            // A record without a parent takes the item's own ID as the session's parent.
            parentID = record.ParentID ?? replacementID;
            name = record.Name;
        } else {
            CheckedTarget(request.ParentID, request.Name, V3ItemKind.File);
        }
        // Purging first lets expired residue free its space before the capacity check.
        PurgeStaleUploads();
        EnsureCapacity(request.Size);
        // 16 random bytes give 32 lowercase hex characters after the "upl-" prefix; the ID also
        // names files in the uploads directory.
        var uploadID = "upl-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // The replacement base hash is kept with the session and checked again
        // at commit.
        var session = new UploadSession(parentID, name, request.Size, deviceID, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            request.ReplacingItemID, request.ReplacingItemID is null ? null : request.BaseContentHash);
        // The sidecar is written atomically so a crash cannot leave a half-written session, which
        // LoadSession would report as notFound.
        WriteAtomic(SidecarPath(uploadID), JsonWriter.Write(session.ToJson()));
        return new V3UploadStartResponse(uploadID, ChunkSize);
    }

    /// <summary>Offset continuity is absolute; the upload rules decide whether
    /// a chunk is appended, an idempotent replay, a conflict, or a restart.</summary>
    public V3UploadChunkResponse ReceiveChunk(V3UploadChunkRequest request, string deviceID) {
        // One gate per upload ID serializes chunks and commit for the same upload while different
        // uploads proceed in parallel.
        var gate = _uploadLocks.GetOrAdd(request.UploadID, _ => new object());
        lock (gate) {
            var session = LoadSession(request.UploadID, deviceID);
            var stagingPath = StagingPath(request.UploadID);
            var existing = File.Exists(stagingPath) ? new FileInfo(stagingPath).Length : 0L;
            switch (V3UploadRules.Decide(request, existing, session.Size)) {
                case V3ChunkAction.SkipAlreadyReceived:
                    return new V3UploadChunkResponse(V3UploadChunkStatus.AlreadyReceived, existing, session.Size);
                case V3ChunkAction.SkipOffsetMismatch:
                    return new V3UploadChunkResponse(V3UploadChunkStatus.OffsetMismatch, existing, session.Size);
                case V3ChunkAction.Restart:
                    File.Delete(stagingPath);
                    existing = 0;
                    break;
            }
            // Only the bytes still missing are checked against free space; with Size 10 MiB and 4
            // MiB already staged, 6 MiB must fit above the reserve.
            EnsureCapacity(session.Size - existing);
            using var stream = new FileStream(stagingPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            // Pinning the length to the measured offset makes the write land exactly at existing
            // and leaves nothing stale past it.
            stream.SetLength(existing);
            stream.Seek(existing, SeekOrigin.Begin);
            stream.Write(request.Bytes);
            stream.Flush(flushToDisk: true); // temporary-file durability before acknowledgment
            return new V3UploadChunkResponse(V3UploadChunkStatus.Accepted, existing + request.Bytes.Length, session.Size);
        }
    }

    /// <summary>Commit recomputes the staged SHA256 as a check, never an
    /// identity source: mismatch removes all upload artifacts and leaves the
    /// target untouched.</summary>
    public V3MutationEffect CommitUpload(V3UploadCommitRequest request, string deviceID) {
        var gate = _uploadLocks.GetOrAdd(request.UploadID, _ => new object());
        lock (gate) {
            var session = LoadSession(request.UploadID, deviceID);
            var stagingPath = StagingPath(request.UploadID);
            // A zero-byte upload may never receive a chunk, so an empty staging file is made for
            // the size check and hash to run on.
            if (session.Size == 0 && !File.Exists(stagingPath)) File.WriteAllBytes(stagingPath, []);
            // A missing staging file is reported as -1, so it never matches a declared size of
            // zero or more.
            var stagedSize = File.Exists(stagingPath) ? new FileInfo(stagingPath).Length : -1L;
            // An incomplete upload keeps its files, so the client can send the missing chunks and
            // commit again.
            if (stagedSize != session.Size) throw new V3Error(V3ErrorCode.Conflict, detail: "uploadIncomplete");
            // The request hash is lowercased because the computed hex is lowercase.
            if (Sha256Hex(stagingPath) != request.ContentHash.ToLowerInvariant()) {
                Discard(request.UploadID);
                throw new V3Error(V3ErrorCode.Conflict, detail: "hashMismatch");
            }
            // Conflict, DiskLow and RootUnavailable leave the session in place for a retry; any
            // other V3Error is final and discards it.
            try {
                var effect = session.ReplacingItemID is { } replacementID
                    ? CommitReplace(replacementID, session, stagingPath)
                    : CommitCreate(session, stagingPath);
                Discard(request.UploadID);
                return effect;
            } catch (Exception e) when (IsInUse(e)) {
                // A busy target keeps the upload so the commit can be retried.
                throw InUse();
            } catch (V3Error e) when (e.Code is not V3ErrorCode.Conflict
                                            and not V3ErrorCode.DiskLow
                                            and not V3ErrorCode.RootUnavailable) {
                Discard(request.UploadID);
                throw;
            }
        }
    }

    private V3MutationEffect CommitCreate(UploadSession session, string stage) {
        // The target is validated again at commit, because the parent or name may have changed
        // since the upload started.
        var (parentPath, parentRoot, _) = CheckedTarget(session.ParentID, session.Name, V3ItemKind.File);
        var targetPath = Path.Combine(parentPath, session.Name);
        // The copy leaves the staged bytes in place, so a failed commit can be retried from them.
        var temporary = Stage(targetPath, t => File.Copy(stage, t));
        try {
            // File creation (including the potentially slow copy above) happens before the
            // origin lock; the create-if-absent rename and index apply run under it.
            return _index.Mutate(mutation => {
                if (!IsRealFolder(parentPath, parentRoot))
                    throw V3Error.NotFound(session.ParentID);
                _index.CheckNewChild(session.ParentID, session.Name, V3ItemKind.File);
                RenameExclusively(temporary, targetPath);
                try {
                    return mutation.Created(session.ParentID, session.Name, V3ItemKind.File, targetPath);
                } catch {
                    File.Delete(targetPath);
                    throw;
                }
            });
        } finally {
            File.Delete(temporary);
        }
    }

    /// <summary>The replacement target must be a file item (otherwise
    /// invalidRequest) and still a regular file inside its containment root
    /// with no links or reparse points on the path (otherwise notFound).</summary>
    private (V3ItemRecord record, string originPath, string rootPath) ReplaceTarget(string itemID) {
        var (record, originPath, rootPath) = _index.Locate(itemID);
        if (record.Kind != V3ItemKind.File)
            throw new V3Error(V3ErrorCode.Conflict, itemID, "contentsNotAllowed");
        if (!IsContained(originPath, rootPath) || !File.Exists(originPath)) throw V3Error.NotFound(itemID);
        return (record, originPath, rootPath);
    }

    /// <summary>Size, last write time and file key of the file at the path,
    /// or null when it does not exist.</summary>
    private static FileStamp? Stamp(string path) {
        var info = new FileInfo(path);
        return info.Exists
            ? new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks, FileIdentity.Current.FileKey(path))
            : null;
    }

    private V3MutationEffect CommitReplace(string itemID, UploadSession session, string stage) {
        var (_, originPath, rootPath) = ReplaceTarget(itemID); // start already checked these shapes
        // A missing target reaches the rules as size -1.
        var stamp = Stamp(originPath); // null when the target is gone
        var modifiedAt = new DateTimeOffset(new FileInfo(originPath).LastWriteTimeUtc, TimeSpan.Zero);
        // The hash is passed as a function so the rules can decide whether the target needs
        // hashing at all.
        var conflict = V3UploadRules.ReplaceConflict(session.BaseContentHash, stamp?.Size ?? -1, modifiedAt,
            () => Sha256Hex(originPath));
        if (conflict is not null) throw new V3Error(V3ErrorCode.Conflict, itemID, conflict);

        // The temporary sits beside the target so the final replacement never
        // crosses filesystems.
        var temporary = Stage(originPath, t => File.Copy(stage, t));
        try {
            // The identity comparison and content swap run under the origin's lock so no
            // mutation can slip between them.
            return _index.Mutate(mutation => {
                if (!IsContained(originPath, rootPath)) throw V3Error.NotFound(itemID);
                var baseContentHash = session.BaseContentHash;
                // The stamp taken before the copy is compared again under the lock: any change to
                // size, write time or file key in between is a conflict. Without a base hash there
                // is no recheck.
                if (baseContentHash is not null && Stamp(originPath) != stamp) {
                    throw new V3Error(V3ErrorCode.Conflict, itemID,
                        baseContentHash.StartsWith("weak-v1:", StringComparison.Ordinal)
                            ? "metadataChanged"
                            : "contentChanged");
                }
                // The temporary is consumed by the replace, so the finally block's delete finds
                // nothing on success.
                File.Replace(temporary, originPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
                return mutation.ReplacedContent(itemID, originPath);
            });
        } finally {
            File.Delete(temporary);
        }
    }

    private UploadSession LoadSession(string uploadID, string deviceID) {
        // The ID is validated before it is used to build a file path.
        if (!V3Routes.IsValidUploadID(uploadID)) throw new V3Error(V3ErrorCode.NotFound);
        try {
            var session = UploadSession.FromJson(JsonRead.Object(JsonRead.Parse(File.ReadAllBytes(SidecarPath(uploadID)))));
            // A session owned by another device reads as not found, the same as a missing one.
            if (session.DeviceID != deviceID) throw new V3Error(V3ErrorCode.NotFound);
            return session;
        } catch (Exception e) when (e is IOException or JsonException or JsonShapeException) {
            throw new V3Error(V3ErrorCode.NotFound);
        }
    }

    private void Discard(string uploadID) {
        File.Delete(StagingPath(uploadID));
        File.Delete(SidecarPath(uploadID));
        _uploadLocks.TryRemove(uploadID, out _);
    }

    public string StagingPath(string uploadID) => Path.Combine(_uploads, uploadID + ".part");
    private string SidecarPath(string uploadID) => Path.Combine(_uploads, uploadID + ".v3upload");

    /// <summary>Upload residue expiry. Files in the uploads directory whose
    /// last write is older than <see cref="StaleUploadAge"/> are removed at
    /// construction and at every upload start, so dropped sessions cannot
    /// accumulate. Removing a live session's files makes its next chunk or
    /// commit fail.</summary>
    private void PurgeStaleUploads() {
        var cutoff = DateTime.UtcNow - StaleUploadAge;
        foreach (var file in Directory.EnumerateFiles(_uploads)) {
            // Only IOException is tolerated; a file still in use is retried on the next sweep.
            try { if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file); } catch (IOException) { /* in use; next sweep */ }
        }
        // A gate whose session is gone (purged, or never started) goes too.
        foreach (var uploadID in _uploadLocks.Keys) {
            // A gate whose sidecar is gone is dropped so the dictionary does not grow with dead
            // IDs.
            if (!File.Exists(SidecarPath(uploadID))) _uploadLocks.TryRemove(uploadID, out _);
        }
    }

    private void EnsureCapacity(long additionalBytes) {
        // The bytes still to be written must fit while keeping the free-space
        // reserve; an unknown free-space figure admits the write.
        if (additionalBytes > 0 && _disk.FreeBytes(_uploads) is { } free
            && free - FreeSpaceReserveBytes < additionalBytes)
            throw new V3Error(V3ErrorCode.DiskLow);
    }

    // ---------- Move / Delete ----------
    /// <summary>Root items cannot move. The new parent must be a real folder
    /// still inside containment at apply time. A move that changes nothing
    /// succeeds without filesystem or index work; a case-only rename goes
    /// through a temporary name.</summary>
    public (String Name, V3MutationEffect? Effect) Move(string itemID, string parentID, string name) {
        var (record, path, root) = _index.Locate(itemID);
        // Only root items lack a parent.
        var previousParentID = record.ParentID ?? throw new V3Error(V3ErrorCode.Conflict, itemID, "rootItem");
        var (parent, parentPath, parentRoot) = _index.Locate(parentID);
        if (parent.Kind == V3ItemKind.File) throw new V3Error(V3ErrorCode.NotAFolder, parentID);
        if (name.Contains('/') || name.Contains('\\') || name.Contains('\0')) throw V3Error.NameInvalid(V3NameProblem.ForbiddenCharacter);
        _index.CheckMove(itemID, parentID, name);
        if (!IsContained(path, root)) throw V3Error.NotFound(itemID);
        if (!IsRealFolder(parentPath, parentRoot)) throw V3Error.NotFound(parentID);

        // Names are compared exactly here; a case-only difference goes on to a real rename.
        if (previousParentID == parentID && record.Name == name)
            return (name, null); // already in place: succeed without filesystem or index work
        var targetPath = Path.Combine(parentPath, name);
        // The rename and the index apply run under one origin mutation; a busy
        // file surfaces as the retryable inUse.
        var effect = InUseIsRetryable(() => _index.Mutate(mutation => {
                // The real type and containment are re-checked under the lock:
                // a parent swapped for a file, symlink, or reparse point
                // mid-flight fails before any rename.
                if (!IsContained(path, root)) throw V3Error.NotFound(itemID);
                if (!IsRealFolder(parentPath, parentRoot)) throw V3Error.NotFound(parentID);
                _index.CheckMove(itemID, parentID, name); // re-lock: order + reservation at apply time
                // A case-only rename in the same folder finds the item itself
                // at the target path, so it skips the collision probe.
                var caseOnly = previousParentID == parentID
                               && string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase);
                if (!caseOnly && Exists(targetPath)) throw new V3Error(V3ErrorCode.NameExists);
                // A case-only rename goes through a temporary name because, on a case-insensitive
                // filesystem, the two names resolve to the same entry.
                Rename(path, targetPath, record.Kind, caseOnly);
                try {
                    return mutation.Moved(itemID, parentID, name);
                } catch {
                    // Reverse the rename, or the item would remain under the new parent with
                    // an index that still reports the old one.
                    Rename(targetPath, path, record.Kind, caseOnly);
                    throw;
                }
            }));
        return (name, effect);
    }

    /// <summary>Moves the item to the trash, or reports it already removed
    /// when its path is gone. Root items cannot be deleted.</summary>
    public (string Outcome, V3MutationEffect? Effect) Delete(string itemID) {
        var (record, path, root) = _index.Locate(itemID);
        if (record.ParentID is null) throw new V3Error(V3ErrorCode.Conflict, itemID, "rootItem");
        // The item's path may legitimately vanish between locate and detach
        // (concurrent delete); only an in-place item outside containment is a
        // failed recheck.
        if (!IsContained(path, root) && Exists(path)) throw V3Error.NotFound(itemID);
        return InUseIsRetryable(() => _index.Mutate(mutation =>
            (Exists(path) ? _trash.Dispose(path, root) : "removed", mutation.Deleted(itemID))));
    }

    /// <summary>Windows sharing or lock violations and failed file
    /// replacements, all of which reflect another handle's lifetime.</summary>
    public static bool IsInUse(Exception e) {
        // The HRESULT must carry the Win32 facility prefix 0x8007 before its low 16 bits are read
        // as a Win32 error code; a sharing violation (32), for example, arrives as 0x80070020.
        if (e is not IOException || (e.HResult & unchecked((int)0xFFFF0000)) != unchecked((int)0x80070000)) return false;
        var win32 = e.HResult & 0xFFFF;
        return win32 is 32 or 33               // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
            || win32 is >= 1175 and <= 1177;   // ERROR_UNABLE_TO_REMOVE_REPLACED, ERROR_UNABLE_TO_MOVE_REPLACEMENT(_2)
    }

    /// <summary>
    /// In-use is reported as RootUnavailable with a retry delay, which CommitUpload treats as
    /// keeping the session.
    /// </summary>
    public static V3Error InUse() => new(V3ErrorCode.RootUnavailable, retryAfter: InUseRetryAfterSeconds);

    private static T InUseIsRetryable<T>(Func<T> body) {
        try {
            return body();
        } catch (Exception e) when (IsInUse(e)) {
            throw InUse();
        }
    }

    // ---------- File system utilities ----------
    /// <summary>Writes a collision-proof temporary sibling of the target; the
    /// caller renames it into place or removes it. A failed write removes the
    /// temporary and surfaces as inUse.</summary>
    private static string Stage(string targetPath, Action<string> write) {
        // The temporary sits in the target's directory so the later rename stays on one
        // filesystem; the prefix marks it as this writer's.
        var temporary = Path.Combine(Path.GetDirectoryName(targetPath)!, TemporaryPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            write(temporary);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            File.Delete(temporary); // failed transfer removes the temporary
            throw new V3Error(V3ErrorCode.RootUnavailable);
        }
        return temporary;
    }

    private static void RenameExclusively(string temporary, string targetPath) {
        // The move refuses an existing target, so the collision check is atomic.
        try {
            // File.Move refuses an existing target; an IOException while the target is absent,
            // such as a sharing violation, propagates unchanged.
            File.Move(temporary, targetPath);
        } catch (IOException) when (Exists(targetPath)) {
            throw new V3Error(V3ErrorCode.NameExists);
        }
    }

    /// <summary>Renames a file or folder without overwriting. With
    /// <paramref name="viaTemporary"/> the item first moves to a temporary
    /// name beside the source, and moves back if the second step fails.</summary>
    private static void Rename(string from, string to, V3ItemKind kind, bool viaTemporary) {
        if (!viaTemporary) { Step(from, to, kind); return; }
        var temporary = Path.Combine(Path.GetDirectoryName(from)!,
            TemporaryPrefix + Guid.NewGuid().ToString("N") + ".rename");
        Step(from, temporary, kind);
        try {
            Step(temporary, to, kind);
        } catch {
            // The item returns to its original name, so a failed second step leaves nothing
            // stranded under the temporary name.
            Step(temporary, from, kind);
            throw;
        }
    }

    private static void Step(string from, string to, V3ItemKind kind) {
        if (kind == V3ItemKind.File) File.Move(from, to);
        else Directory.Move(from, to);
    }

    private static bool Exists(string path) =>
        File.Exists(path) || Directory.Exists(path) || new FileInfo(path).LinkTarget is not null;

    public static bool IsContained(string path, string rootPath) {
        // The trailing separator is trimmed so "root/" and "root" compare equal; the root itself
        // counts as contained only while it exists as a directory.
        var root = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(path);
        if (candidate == root) return Directory.Exists(root);
        // The separator is appended so that a sibling such as "/data/rootX" does not pass as
        // inside root "/data/root".
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return false;
        var cursor = root;
        // Every component below the root is checked in turn, so a link or reparse point at any
        // depth, or a missing component, fails containment.
        foreach (var component in candidate[(root.Length + 1)..].Split(Path.DirectorySeparatorChar)) {
            cursor = Path.Combine(cursor, component);
            // A path that is neither file nor directory becomes a DirectoryInfo whose Exists is
            // false, which fails the check below.
            FileSystemInfo info = File.Exists(cursor) ? new FileInfo(cursor) : new DirectoryInfo(cursor);
            if (!info.Exists || info.LinkTarget is not null || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    /// <summary>Real folder: inside containment (no link or reparse point on
    /// the path) and an existing directory.</summary>
    public static bool IsRealFolder(string path, string rootPath) =>
        IsContained(path, rootPath) && Directory.Exists(path);

    /// <summary>Streamed hash of the file, opened with full sharing so other
    /// handles are not blocked.</summary>
    private static string Sha256Hex(string path) {
        // A 1 MiB buffer streams large files without loading them whole.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void WriteAtomic(string path, byte[] data) {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, data);
        // The temporary shares the uploads directory, so a stale one is also removed by the purge.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Origin-local session state stored beside the staged bytes.
    /// `ReplacingItemID` marks a replacement session; `BaseContentHash` is
    /// the replacement target's expected state, checked again at commit.</summary>
    private sealed record UploadSession(string ParentID, string Name, long Size, string DeviceID, long CreatedAt,
        string? ReplacingItemID, string? BaseContentHash) {
        public JObject ToJson() => new JObject().Add("parentID", ParentID).Add("name", Name).Add("size", Size)
            .Add("deviceID", DeviceID).Add("createdAt", CreatedAt)
            .AddIf("replacingItemID", ReplacingItemID).AddIf("baseContentHash", BaseContentHash);
        public static UploadSession FromJson(JsonElement o) => new(JsonRead.Str(o, "parentID"), JsonRead.Str(o, "name"),
            JsonRead.Int(o, "size"), JsonRead.Str(o, "deviceID"), JsonRead.Int(o, "createdAt"),
            JsonRead.OptStr(o, "replacingItemID"), JsonRead.OptStr(o, "baseContentHash"));
    }

    /// <summary>Identity snapshot for the replacement recheck.</summary>
    private sealed record FileStamp(long Size, long WriteTicks, string Key);
}
