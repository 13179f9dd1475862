/*
 * Keeps a SQLite index of every item under the configured root folders, plus a journal of changes
 * and a version number per folder, and answers protocol reads and writes from it. The constructor
 * derives a stable id for each root from its normalized path. Initialize then creates the schema
 * and, on first run or when the root set changes, wipes items and journal, starts a new epoch and
 * inserts one root item per root. Each read goes through Read, which opens a pooled connection and
 * pins one deferred-transaction snapshot together with its meta state (epoch, high-water seq,
 * floor, roots version). Writes are serialized by _writeLock: Rescan reconciles the disk into rows
 * and journal entries, and the *Locked methods validate in a read and then apply their change
 * through Perform. Journal seqs continue from high_water_seq, so a write commits its rows and the
 * new high water together.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VelneVel.Protocol;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.V3;
using Microsoft.Data.Sqlite;

namespace VelneVel.Index;

/// <summary>
/// The server's index of shared structure — a SQLite journal (WAL on from the first opening) over
/// a table of items keyed by `item-`-prefixed ids, kept in step with disk by a reconciling scan.
///
/// * synchronous reads run inside one transaction-wide snapshot, returning the single
///   `(Epoch, Anchor)` pair that every value inside shows;
/// * commands stat disk BEFORE entering the writing transaction and apply the mutation PLUS its
///   journal row PLUS the anchor bump as ONE SQLite transaction, preceded by that command's own
///   synchronous name check.
/// </summary>
public sealed partial class ItemIndex : IDisposable
{
    /// <summary>
    /// Column order must match the ordinal reads in Rows and the ItemRow constructor arguments.
    /// Reordering, adding or removing a column here means changing Rows in step.
    /// </summary>
    private const string Columns =
        "rowid, item_id, root_id, parent_rowid, name, sort_key, kind, size, mtime, content_hash, generation, seq, file_key, version_seq";

    public IndexOptions Options { get; }

    /// <summary>Whether the startup reconcile has finished.</summary>
    public bool InitialScanDone { get; private set; }

    /// <summary>
    /// Built once in the constructor. Every Open creates a new connection from it, and pooling lets
    /// those short-lived connections reuse handles.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes Rescan and Mutate within this process. Readers never take it, because each read
    /// works on its own SQLite snapshot.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// One entry per configured root, in configuration order: a path-derived id, the normalized
    /// absolute path and the display name. The order feeds the roots signature in Initialize and
    /// the root list in Hello.
    /// </summary>
    private readonly List<(string RootId, string Path, string DisplayName)> _roots = [];
    /// <summary>
    /// Assigned at the end of Initialize from the persisted cursor_key. Cursors made before a
    /// restart therefore open with the same key for as long as the epoch lasts.
    /// </summary>
    private V3CursorCodec _codec = null!;

    public ItemIndex(IndexOptions options)
    {
        Options = options;
        // The directory must exist before SQLite can create index.sqlite inside it.
        // CreateDirectory does nothing if it already exists.
        Directory.CreateDirectory(options.StateDirectory);

        var dbPath = Path.Combine(options.StateDirectory, "index.sqlite");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        }.ToString();

        foreach (var root in options.Roots)
        {
            // Normalization makes the same folder always hash to the same root id. For example,
            // "/data/" and "/data" both become "/data".
            var normalized = Path.GetFullPath(root.Path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming can leave nothing, as with the Unix root "/", which would become "". In
            // that case the untrimmed full path is kept.
            if (normalized.Length == 0) normalized = Path.GetFullPath(root.Path);
            // The root id is "root-" followed by the first 16 hex characters of the SHA-256 of the
            // normalized path's UTF-8 bytes. It is stable across restarts, and any change of path
            // yields a different id.
            var rootId = "root-" +
                Enc.Sha256Hex(Enc.Utf8Bytes(normalized)).AsSpan(0, 16).ToString();
            // Without a configured display name, the last segment of the normalized path is used.
            _roots.Add((rootId, normalized, root.DisplayName ?? new DirectoryInfo(normalized).Name));
        }

        // Runs last because it needs _roots for the roots signature and for the root items it may
        // insert.
        Initialize();
    }

    // -------- Connections --------

    private SqliteConnection Open()
    {
        // Each caller owns and disposes the returned connection.
        var c = new SqliteConnection(_connectionString);
        c.Open();
        // The bounded busy wait that keeps a reader from failing while a writing transaction is
        // open — 10 seconds.
        using var pragma = c.CreateCommand();
        // busy_timeout is a per-connection setting in SQLite, so it is set again on every
        // connection opened here.
        pragma.CommandText = "PRAGMA busy_timeout = 10000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    private void Initialize()
    {
        using var c = Open();
        // SQLite can't change the journal mode inside a transaction, so this runs before any
        // transaction. WAL lets readers keep their snapshot while one writer commits.
        Exec(c, null, "PRAGMA journal_mode = WAL;");
        // Every statement uses IF NOT EXISTS, so running this on each start leaves existing data
        // untouched.
        foreach (var sql in new[]
        {
            """
            CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY, value TEXT NOT NULL)
            """,
            """
            CREATE TABLE IF NOT EXISTS items(
              rowid INTEGER PRIMARY KEY, item_id TEXT NOT NULL UNIQUE, root_id TEXT NOT NULL, parent_rowid INTEGER,
              name TEXT NOT NULL, sort_key BLOB NOT NULL, kind INTEGER NOT NULL, size INTEGER NOT NULL, mtime INTEGER NOT NULL,
              content_hash TEXT, generation INTEGER NOT NULL, seq INTEGER NOT NULL, file_key TEXT, version_seq INTEGER NOT NULL)
            """,
            "CREATE UNIQUE INDEX IF NOT EXISTS items_children ON items(parent_rowid, sort_key, rowid)",
            "CREATE INDEX IF NOT EXISTS items_sort ON items(sort_key, rowid)",
            "CREATE INDEX IF NOT EXISTS items_file_key ON items(root_id, file_key)",
            """
            CREATE TABLE IF NOT EXISTS journal(
              seq INTEGER PRIMARY KEY, op TEXT NOT NULL, item_id TEXT NOT NULL, parent_id TEXT, previous_parent_id TEXT,
              record BLOB, created_at INTEGER NOT NULL)
            """,
        })
            Exec(c, null, sql);

        // The check, the optional reset and the read of the cursor key share one transaction. A
        // reset is therefore all-or-nothing, and the key read always matches what was written.
        using var tx = c.BeginTransaction();
        // The signature hashes "id=path" lines joined by newlines in configuration order. Adding,
        // removing, repointing or merely reordering roots changes it.
        var rootsSig = Enc.Sha256Hex(Enc.Utf8Bytes(
            string.Join('\n', _roots.Select(r => $"{r.RootId}={r.Path}"))));
        // The reset runs when there is no epoch yet (a fresh database) or when the root set
        // differs from the one stored.
        if (Meta(c, tx, "epoch") is null || Meta(c, tx, "roots_signature") != rootsSig)
        {
            // New epoch on an empty journal: nothing stale can chain into the new lineage, and a
            // changed root SET bumps rootsVersion on the same rule.
            var rootsVersion = (long.TryParse(Meta(c, tx, "roots_version"), out var rv) ? rv : 0) + 1;
            // The roots_version read just above treats a missing or non-numeric value as 0. A
            // fresh database therefore stores 1, and each later reset adds one.
            Exec(c, tx, "DELETE FROM items");
            Exec(c, tx, "DELETE FROM journal");
            // A fresh random epoch per reset. Changes compares a client's epoch to this value, so
            // anchors from before the reset stop matching.
            SetMeta(c, tx, "epoch", "1-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
            // With high water 0, the first journal row of the new epoch gets seq 1.
            SetMeta(c, tx, "high_water_seq", "0");
            SetMeta(c, tx, "floor_seq", "0");
            SetMeta(c, tx, "roots_version", rootsVersion.ToString(CultureInfo.InvariantCulture));
            SetMeta(c, tx, "roots_signature", rootsSig);
            // A new random key per reset is what _codec is built from below.
            SetMeta(c, tx, "cursor_key",
                Convert.ToHexString(V3CursorCodec.RandomCursorKey()).ToLowerInvariant());
            // Each root gets a parentless folder item (size 0, mtime 0, generation 1, seq 0, no
            // file key). RootRow, Rescan and Locate find a root item by its NULL parent_rowid.
            foreach (var r in _roots)
                Insert(c, tx, NewItemId(), r.RootId, null,
                    r.DisplayName, V3ItemKind.Folder, 0, 0, 1, 0, null, 0);
        }

        // The `!` relies on cursor_key being written by the same reset that writes the epoch, so
        // it exists whenever the reset branch was skipped.
        _codec = new V3CursorCodec(Convert.FromHexString(Meta(c, tx, "cursor_key")!));
        tx.Commit();
    }

    // -------- Primitives --------

    private static void Exec(SqliteConnection c, SqliteTransaction? tx, string sql,
        params object?[] args)
    {
        using var cmd = Command(c, tx, sql, args);
        cmd.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection c, SqliteTransaction? tx, string sql,
        object?[] args)
    {
        // Binding the command to tx is needed because a SQLite connection with an open transaction
        // rejects commands not enlisted in it.
        var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // Arguments bind positionally as $1, $2, ... with null mapped to DBNull. For example, args
        // ("a", null) bind $1 = "a" and $2 = SQL NULL.
        for (var i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("$" + (i + 1).ToString(CultureInfo.InvariantCulture), args[i] ?? DBNull.Value);
        return cmd;
    }

    private static object? Scalar(SqliteConnection c, SqliteTransaction? tx, string sql,
        params object?[] args)
    {
        using var cmd = Command(c, tx, sql, args);
        var v = cmd.ExecuteScalar();
        // SQL NULL comes back as DBNull and no row comes back as null; both become null here, so
        // callers check only one case.
        return v is DBNull ? null : v;
    }

    private static List<ItemRow> Rows(SqliteConnection c, SqliteTransaction? tx, string where,
        params object?[] args)
    {
        using var cmd = Command(c, tx,
            "SELECT " + Columns + " FROM items " + where, args);
        using var r = cmd.ExecuteReader();
        var list = new List<ItemRow>();
        // Columns are read by ordinal in Columns order. Only parent_rowid, content_hash and
        // file_key are nullable, and sort_key is read as a raw byte array.
        while (r.Read())
            list.Add(new ItemRow(
                r.GetInt64(0), r.GetString(1), r.GetString(2),
                r.IsDBNull(3) ? null : r.GetInt64(3),
                r.GetString(4), (byte[])r[5], (V3ItemKind)r.GetInt64(6), r.GetInt64(7), r.GetInt64(8),
                r.IsDBNull(9) ? null : r.GetString(9),
                r.GetInt64(10), r.GetInt64(11),
                r.IsDBNull(12) ? null : r.GetString(12),
                r.GetInt64(13)));
        return list;
    }

    /// <summary>
    /// A missing key yields null, and the `as string` cast also turns any non-text value into null.
    /// </summary>
    private static string? Meta(SqliteConnection c, SqliteTransaction? tx, string key) =>
        Scalar(c, tx, "SELECT value FROM meta WHERE key = $1", key) as string;

    /// <summary>
    /// An upsert, so each meta key holds exactly one value.
    /// </summary>
    private static void SetMeta(SqliteConnection c, SqliteTransaction? tx, string key, string value) =>
        Exec(c, tx,
            "INSERT INTO meta(key, value) VALUES($1, $2) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            key, value);

    private static long Insert(SqliteConnection c, SqliteTransaction? tx, string itemId,
        string rootId, long? parentRowId, string name, V3ItemKind kind, long size, long mtime,
        long generation, long seq, string? fileKey, long versionSeq)
    {
        // content_hash always starts NULL, and sort_key is computed from name and kind so that
        // ordering and name lookups work on it.
        Exec(c, tx,
            """
            INSERT INTO items(item_id, root_id, parent_rowid, name, sort_key, kind, size, mtime,
                              content_hash, generation, seq, file_key, version_seq)
            VALUES($1, $2, $3, $4, $5, $6, $7, $8, NULL, $9, $10, $11, $12)
            """,
            itemId, rootId, parentRowId, name, V3SortKey.Make(name, kind), (long)kind, size,
            mtime, generation, seq, fileKey, versionSeq);
        // last_insert_rowid is per connection, so within this connection's transaction it is the
        // row just inserted.
        return (long)Scalar(c, tx, "SELECT last_insert_rowid()")!;
    }

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters after the prefix. The id is not derived
    /// from the path, so an item keeps its id through renames and moves only because those paths
    /// update the row in place.
    /// </summary>
    private static string NewItemId() =>
        "item-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Missing meta values fall back to an empty epoch, high water 0, floor 0 and roots version 1.
    /// A non-numeric stored value makes long.Parse throw.
    /// </summary>
    private static ReadState State(SqliteConnection c, SqliteTransaction tx) => new(
        Epoch: Meta(c, tx, "epoch") ?? "",
        HighWater: long.Parse(Meta(c, tx, "high_water_seq") ?? "0", CultureInfo.InvariantCulture),
        Floor: long.Parse(Meta(c, tx, "floor_seq") ?? "0", CultureInfo.InvariantCulture),
        RootsVersion: long.Parse(Meta(c, tx, "roots_version") ?? "1", CultureInfo.InvariantCulture));

    /// <summary>
    /// Run a synchronous read over a transaction-wide snapshot: every row bound, and every value
    /// serialized, inside the body all reflect the one committed state whose anchor rides the
    /// response.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, SqliteTransaction, ReadState, T> body)
    {
        using var c = Open();
        // A deferred transaction takes its snapshot at the first read, which is State on the next
        // line. Everything the body reads afterwards sees that same commit.
        using var tx = c.BeginTransaction(deferred: true);
        var s = State(c, tx);
        var result = body(c, tx, s);
        // Commit only ends the read. If the body throws, disposing tx rolls it back and the
        // exception propagates.
        tx.Commit();
        return result;
    }

    // -------- Location assembly --------

    private static string? ItemIdOfRow(SqliteConnection c, SqliteTransaction? tx, long? rowId) =>
        rowId is { } id ? Scalar(c, tx, "SELECT item_id FROM items WHERE rowid = $1", id) as string : null;

    /// <summary>
    /// item_id is UNIQUE, so the list has at most one row.
    /// </summary>
    private static ItemRow? RowByItemId(SqliteConnection c, SqliteTransaction? tx, string itemId) =>
        Rows(c, tx, "WHERE item_id = $1", itemId).FirstOrDefault();

    private static ItemRow? RowByRowId(SqliteConnection c, SqliteTransaction? tx, long rowId) =>
        Rows(c, tx, "WHERE rowid = $1", rowId).FirstOrDefault();

    private static V3ItemRecord Record(SqliteConnection c, SqliteTransaction? tx, ItemRow row,
        string epoch, string? knownParentId = null, bool parentKnown = false)
    {
        // Every non-file kind is treated as a folder here and gets a child count and a folder
        // version.
        var isFolder = row.Kind != V3ItemKind.File;
        return new V3ItemRecord
        {
            ItemID = row.ItemID,
            ParentID = parentKnown ? knownParentId : ItemIdOfRow(c, tx, row.ParentRowID),
            RootID = row.RootID,
            Name = row.Name,
            Kind = row.Kind,
            Size = row.Size,
            ModifiedAt = row.MTime,
            ContentHash = row.ContentHash,
            Generation = row.Generation,
            Seq = row.Seq,
            ChildCount = isFolder
                ? (int)(long)Scalar(c, tx, "SELECT COUNT(*) FROM items WHERE parent_rowid = $1", row.RowID)!
                : null,
            FolderVersion = isFolder ? new V3FolderVersion(epoch, row.VersionSeq) : null,
        };
    }

    private static ItemRow FolderRow(SqliteConnection c, SqliteTransaction? tx, string itemId)
    {
        // An unknown id throws NotFound, and a file id throws NotAFolder, so callers can use the
        // returned row as a parent.
        var row = RowByItemId(c, tx, itemId)
                  ?? throw V3Error.NotFound(itemId);
        if (row.Kind == V3ItemKind.File) throw new V3Error(V3ErrorCode.NotAFolder, itemId);
        return row;
    }

    /// <summary>
    /// The strict ancestors of one row, nearest parent first and rootItem last, found by walking
    /// the parent links the rows already carry (at most 4096 of them).
    /// </summary>
    private static List<ItemRow> Ancestors(SqliteConnection c, SqliteTransaction? tx, ItemRow row)
    {
        var result = new List<ItemRow>();
        var parent = row.ParentRowID;
        while (parent is { } rowId)
        {
            var p = RowByRowId(c, tx, rowId);
            // The walk stops at a dangling parent link or after 4096 rows, which bounds it even if
            // parent links form a loop. For example, the row of /a/b/c yields [b, a, root item].
            if (p is null || result.Count >= 4096) break;
            result.Add(p);
            parent = p.ParentRowID;
        }

        return result;
    }

    /// <summary>
    /// One keyset page of rows in `(sort_key, rowid)` order — `limit` bounds the fetch (the caller
    /// over-fetches by one for `hasMore`), `extraFilter`'s `{n}` placeholders are bound to
    /// `extraValues` and narrow the scope.
    /// </summary>
    private static List<ItemRow> KeysetPage(SqliteConnection c, SqliteTransaction? tx,
        long? parentRowId, V3CursorPosition? position, int limit, string? extraFilter,
        params object?[] extraValues)
    {
        var clauses = new List<string>();
        var values = new List<object?>();

        // Each call appends a value and returns the next $n name, so parameter numbers follow the
        // order of binding.
        string Bind(object? v)
        {
            values.Add(v);
            return "$" + values.Count;
        }

        if (parentRowId is { } pid) clauses.Add($"parent_rowid = {Bind(pid)}");

        if (extraFilter is not null)
        {
            var filter = extraFilter;
            // Each {i} placeholder is replaced with the parameter name bound for extraValues[i].
            // For example, with a parent bound first, "{0}" becomes "$2".
            for (var i = 0; i < extraValues.Length; i++)
                filter = filter.Replace("{" + i + "}", Bind(extraValues[i]));
            clauses.Add(filter);
        }

        if (position is not null)
        {
            // An exact position begins strictly after that element; otherwise the sort key
            // boundary is inclusive.
            var exact = position.ExactKey(
                rowId => Scalar(c, tx, "SELECT sort_key FROM items WHERE rowid = $1", rowId) as byte[]);
            // When ExactKey yields a key (looked up from the cursor row's current sort_key), the
            // row-value comparison matches the ORDER BY and resumes just after that row. When it
            // yields null, only the cursor's stored SortKey bounds the start.
            clauses.Add(exact != null
                ? $"(sort_key, rowid) > ({Bind(exact)}, {Bind(position.RowID)})"
                : $"sort_key >= {Bind(position.SortKey)}");
        }

        var where = clauses.Count == 0 ? "" : "WHERE " + string.Join(" AND ", clauses);
        // The limit is bound last, after every filter value, so its placeholder number comes after
        // theirs.
        return Rows(c, tx, where + " ORDER BY sort_key, rowid LIMIT " + Bind(limit), values.ToArray());
    }

    // -------- Reads --------

    /// <summary>`hello`.</summary>
    public V3HelloResponse Hello() => Read((c, tx, s) => new V3HelloResponse
    {
        Epoch = s.Epoch,
        Anchor = s.Anchor,
        Roots = _roots.Select(r => new V3Root
        {
            RootID = r.RootId,
            RootItemID = RootRow(c, tx, r.RootId).ItemID,
            DisplayName = r.DisplayName,
            NameRules = Options.NameRules,
            DeleteDisposition = V3DeleteDisposition.OriginTrash,
        }).ToList(),
        RootsVersion = s.RootsVersion,
        Index = Status(c, tx),
        Limits = Options.Limits,
    });

    private static ItemRow RootRow(SqliteConnection c, SqliteTransaction? tx, string rootId) =>
        // Strict after init — exactly one root item per root. A missing row is a corruption, so it
        // fails here instead of later.
        Rows(c, tx, "WHERE root_id = $1 AND parent_rowid IS NULL", rootId).Single();

    /// <summary>
    /// The count of rows other than kind 2 is reported only once the first Rescan has committed.
    /// Before that the state is Crawling and the count reported is 0.
    /// </summary>
    private V3IndexStatus Status(SqliteConnection c, SqliteTransaction? tx)
    {
        var items = (long)Scalar(c, tx, "SELECT COUNT(*) FROM items")!;
        var included = (long)Scalar(c, tx, "SELECT COUNT(*) FROM items WHERE kind != 2")!;
        return new V3IndexStatus(InitialScanDone ? V3IndexState.Ready : V3IndexState.Crawling,
            items, InitialScanDone ? included : 0);
    }

    /// <summary>`list`, every value on one consistent cut.</summary>
    public V3ListResponse List(V3ListRequest request, int maxPlaintextBytes)
    {
        // The request is validated against the configured limits before any database work.
        V3RequestRules.Check(request, Options.Limits);
        return Read((c, tx, s) =>
        {
            var folder = FolderRow(c, tx, request.FolderID);
            // The scope ties a cursor to this folder id, and the cursor is opened against the
            // current epoch.
            var scope = V3CursorCodec.ListScope(request.FolderID);
            var position = request.Cursor is { } cursor ? _codec.Open(cursor, scope, s.Epoch) : null;
            // +1 to observe hasMore, then cut at the byte ceiling.
            var raw = KeysetPage(c, tx, folder.RowID, position, request.Limit + 1, null);

            var folderRecord = Record(c, tx, folder, s.Epoch);
            // The starting cost is the response with no children and
            // V3PlaintextBudget.LongestCursor as its cursor. Whatever is admitted still fits once
            // a real cursor is attached.
            var budget = new V3PlaintextBudget(maxPlaintextBytes,
                new V3ListResponse(folderRecord, s.Anchor, [],
                    V3PlaintextBudget.LongestCursor).ToJson());
            var emitted = new List<ItemRow>();
            var children = new List<V3ItemRecord>();
            // Take drops the over-fetched row. The first child that doesn't fit ends the page
            // rather than being skipped. For example, with limit 50, 51 rows fetched and room for
            // 30, the page carries 30 children and a cursor after the 30th.
            foreach (var r in raw.Take(request.Limit))
            {
                var record = Record(c, tx, r, s.Epoch, knownParentId: folder.ItemID, parentKnown: true);
                if (!budget.Admit(V3PlaintextBudget.ElementSize(record.ToJson()))) break;

                emitted.Add(r);
                children.Add(record);
            }

            // A cursor exactly when more rows exist AND this page actually emitted something.
            var moreFound = raw.Count > emitted.Count;
            var nextCursor = moreFound && emitted.Count > 0
                ? _codec.Make(scope, s.Epoch, emitted[^1].SortKey, emitted[^1].RowID)
                : (V3Cursor?)null;

            return new V3ListResponse(folderRecord, s.Anchor, children, nextCursor);
        });
    }

    /// <summary>`items`.</summary>
    public V3ItemsResponse Items(V3ItemsRequest request, int maxPlaintextBytes)
    {
        V3RequestRules.Check(request, Options.Limits);
        return Read((c, tx, s) =>
        {
            // A missing id is reported once per occurrence in the request. A found id that repeats
            // yields its row only once, because byId.Add fails on the repeat.
            var missing = new List<string>();
            var rows = new List<ItemRow>();
            var byId = new HashSet<string>();
            foreach (var id in request.Ids)
            {
                var row = RowByItemId(c, tx, id);
                if (row is null) missing.Add(id);
                else if (byId.Add(id)) rows.Add(row);
            }

            // The starting cost is an empty item list with every requested id reported as missing,
            // plus the extra 14 given to the budget.
            var budget = new V3PlaintextBudget(maxPlaintextBytes,
                new V3ItemsResponse([], request.Ids, s.Anchor).ToJson(), 14);
            var items = new List<V3ItemRecord>();
            var ancestorRecords = new List<V3ItemRecord>();
            var seenAncestors = new HashSet<string>();
            var unavailable = new List<string>();
            foreach (var row in rows)
            {
                // After the first refusal, every later row is marked unavailable without being
                // costed, so unavailable keeps request order from the first refusal on.
                if (unavailable.Count > 0)
                {
                    unavailable.Add(row.ItemID);
                    continue;
                }

                var record = Record(c, tx, row, s.Epoch);
                var cost = V3PlaintextBudget.ElementSize(record.ToJson());
                var ancestors = new List<V3ItemRecord>();
                // Ancestors already present as requested items, or already emitted for an earlier
                // item, are neither repeated nor charged.
                if (request.IncludeAncestors)
                    foreach (var a in Ancestors(c, tx, row))
                    {
                        if (byId.Contains(a.ItemID) || seenAncestors.Contains(a.ItemID)) continue;
                        ancestors.Add(Record(c, tx, a, s.Epoch));
                        cost += V3PlaintextBudget.ElementSize(ancestors[^1].ToJson());
                    }

                // An item and its new ancestors are admitted or refused together, so a returned
                // item never lacks the ancestors it was charged for.
                if (!budget.Admit(cost))
                {
                    unavailable.Add(row.ItemID);
                    continue;
                }

                items.Add(record);
                // seenAncestors changes only after admission, so a refused item never marks
                // ancestors as sent.
                foreach (var ancestor in ancestors)
                    if (seenAncestors.Add(ancestor.ItemID)) ancestorRecords.Add(ancestor);
            }

            // The requested items come first, then the ancestors, each in first-seen order.
            return new V3ItemsResponse([.. items, .. ancestorRecords], missing, s.Anchor, unavailable);
        });
    }

    /// <summary>`changes`.</summary>
    public V3ChangesResponse Changes(V3ChangesRequest request, int maxPlaintextBytes)
    {
        V3RequestRules.Check(request, Options.Limits);
        return Read((c, tx, s) =>
        {
            // A foreign epoch, or a seq below the floor or above the high water, yields no changes
            // and the true flag with the current anchor instead of an error.
            if (request.Since.Epoch != s.Epoch || request.Since.Seq < s.Floor || request.Since.Seq > s.HighWater)
                return new V3ChangesResponse([], s.Anchor, false, true, s.RootsVersion);

            var budget = new V3PlaintextBudget(maxPlaintextBytes, new V3ChangesResponse(
                [], s.Anchor, false, false, s.RootsVersion).ToJson());
            // Changes are coalesced per item: a later journal row for the same item replaces the
            // earlier change, and admittedBytes keeps its current cost.
            var byItem = new Dictionary<string, V3Change>();
            var admittedBytes = new Dictionary<string, int>();
            // lastSeq advances only for admitted rows, so a page cut short ends exactly where the
            // next request should resume.
            var lastSeq = request.Since.Seq;
            using (var cmd = Command(c, tx,
                       "SELECT seq, op, item_id, parent_id, previous_parent_id, record FROM journal " +
                       "WHERE seq > $1 AND seq <= $2 ORDER BY seq", [request.Since.Seq, s.HighWater]))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var itemId = r.GetString(2);
                    // At most `limit` distinct ITEMS; a new item past the limit is excluded
                    // (moreChanges) even when its bytes would fit this budget.
                    if (!byItem.ContainsKey(itemId) && byItem.Count >= request.Limit) break;

                    var change = new V3Change
                    {
                        Op = V3Enums.Ops[r.GetString(1)],
                        ItemID = itemId,
                        Seq = r.GetInt64(0),
                        ParentID = r.IsDBNull(3) ? null : r.GetString(3),
                        PreviousParentID = r.IsDBNull(4) ? null : r.GetString(4),
                        Item = r.IsDBNull(5)
                            ? null
                            : V3ItemRecord.FromJson(JsonRead.Parse((byte[])r[5])),
                    };
                    // The per-item COALESCED record must fit the same budget.
                    var cost = V3PlaintextBudget.ElementSize(change.ToJson());
                    // A repeated item swaps its old cost for the new one through Resize. A first
                    // sighting is admitted as new. Either refusal ends the page at the previous
                    // row.
                    if (admittedBytes.TryGetValue(itemId, out var prev))
                    {
                        if (!budget.Resize(prev, cost)) break;
                    }
                    else if (!budget.Admit(cost))
                    {
                        break;
                    }

                    byItem[itemId] = change;
                    admittedBytes[itemId] = cost;
                    lastSeq = change.Seq;
                }
            }

            // Output is ordered by each item's latest retained seq. For example, with since 10,
            // limit 3 and rows 11 A, 12 B, 13 A, 14 C, 15 D, the result is B(12), A(13), C(14),
            // with anchor 14 and more set.
            var changes = byItem.Values.OrderBy(ch => ch.Seq).ToList();
            // The returned anchor is the highest seq covered.
            var anchor = new V3Anchor(s.Epoch, lastSeq);
            // moreChanges means exactly "not caught up".
            var more = lastSeq < s.HighWater;
            return new V3ChangesResponse(changes, anchor, more, false, s.RootsVersion);
        });
    }

    /// <summary>`revalidate`.</summary>
    public V3RevalidateResponse Revalidate(V3RevalidateRequest request)
    {
        V3RequestRules.Check(request, Options.Limits);
        return Read((c, tx, s) =>
        {
            var changed = new List<V3FolderVersionClaim>();
            var missing = new List<string>();
            foreach (var claim in request.Folders)
            {
                var row = RowByItemId(c, tx, claim.FolderID);
                // A folder id that is unknown or now names a file is reported as missing rather
                // than as changed.
                if (row is null || row.Kind == V3ItemKind.File)
                {
                    missing.Add(claim.FolderID);
                    continue;
                }

                var current = new V3FolderVersion(s.Epoch, row.VersionSeq);
                // The current version pairs this epoch with the row's version_seq. A changed claim
                // is answered with that current value.
                if (claim.Version.IsChanged(current))
                    changed.Add(new V3FolderVersionClaim(claim.FolderID, current));
            }

            return new V3RevalidateResponse(changed, missing, s.Anchor);
        });
    }

    /// <summary>`search`.</summary>
    public V3SearchResponse Search(V3SearchRequest request, int maxPlaintextBytes)
    {
        V3RequestRules.Check(request, Options.Limits);
        // An empty folded query returns an empty page without opening the database.
        var folded = V3SortKey.FoldedName(request.Query);
        if (folded.Length == 0)
            return new V3SearchResponse([], [], null);
        // The scope covers the query and root filter, so a cursor from a different search isn't
        // accepted for this one.
        var scope = V3CursorCodec.SearchScope(request.Query, request.RootID);

        // A row's sort key minus its leading kind byte holds its folded name, so the folded query
        // is matched as a substring there; rootItems (no parent) never surface.
        return Read((c, tx, s) =>
        {
            V3CursorPosition? position = request.Cursor is { } cur
                ? _codec.Open(cur, scope, s.Epoch)
                : null;

            var where =
                "parent_rowid IS NOT NULL AND instr(substr(sort_key, 2), {0}) > 0";
            // The folded query is bound as UTF-8 bytes, a blob, to compare against the blob sort
            // keys.
            object[] whereValues = [Enc.Utf8Bytes(folded)];
            if (request.RootID is { } root)
            {
                where += " AND root_id = {1}";
                whereValues = [.. whereValues, root];
            }

            // No parent filter is given, so the keyset runs over all matching rows in (sort_key,
            // rowid) order, with one extra row fetched to detect more.
            var raw = KeysetPage(c, tx, null, position, request.Limit + 1, where, whereValues);

            var budget = new V3PlaintextBudget(maxPlaintextBytes,
                new V3SearchResponse([], [], V3PlaintextBudget.LongestCursor).ToJson());
            var admitted = new List<ItemRow>();
            var items = new List<V3ItemRecord>();
            var seen = new HashSet<string>();
            var hits = new List<V3SearchHit>();
            foreach (var row in raw)
            {
                // The limit counts admitted hits, and the extra fetched row serves only to decide
                // moreFound.
                if (admitted.Count >= request.Limit) break;

                // The nearest ancestor supplies the hit's parent id, and the full ancestor id list
                // travels with the hit.
                var ancestors = Ancestors(c, tx, row);
                var hit = new V3SearchHit(
                    Record(c, tx, row, s.Epoch, knownParentId: ancestors.FirstOrDefault()?.ItemID,
                        parentKnown: true),
                    ancestors.Select(a => a.ItemID).ToList());
                // Only ancestors not already sent become item records. The hit rows themselves are
                // never added to items.
                var newItems = ancestors.Where(a => !seen.Contains(a.ItemID))
                    .Select(a => Record(c, tx, a, s.Epoch)).ToList();
                var cost = newItems.Aggregate(V3PlaintextBudget.ElementSize(hit.ToJson()),
                    (sum, a) => sum + V3PlaintextBudget.ElementSize(a.ToJson()));
                if (!budget.Admit(cost)) break;

                admitted.Add(row);
                hits.Add(hit);
                foreach (var a in newItems)
                    if (seen.Add(a.ItemID)) items.Add(a);
            }

            // The cursor rule matches List: a cursor after the last admitted row only when rows
            // remain and at least one was admitted.
            var moreFound = raw.Count > admitted.Count;
            var nextCursor = moreFound && admitted.Count > 0
                ? _codec.Make(scope, s.Epoch, admitted[^1].SortKey, admitted[^1].RowID)
                : (V3Cursor?)null;

            return new V3SearchResponse(hits, items, nextCursor);
        });
    }

    /// <summary>`locate`, the index half.</summary>
    public (V3ItemRecord Record, string FullPath, string RootPath) Locate(string itemID) =>
        Read((c, tx, s) =>
        {
            var row = RowByItemId(c, tx, itemID) ?? throw V3Error.NotFound(itemID);
            // An unknown root id gives the default tuple, whose null Path is reported as
            // RootUnavailable.
            var root = _roots.FirstOrDefault(r => r.RootId == row.RootID);
            if (root.Path is null) throw new V3Error(V3ErrorCode.RootUnavailable, itemID);

            // Walk the parent links up to the root row, collecting names on the way.
            var components = new List<string>();
            // The loop adds a name only while the current row has a parent, so the root item's
            // display name never enters the path. For example, root /data holding docs/a.txt gives
            // [a.txt, docs], which becomes /data/docs/a.txt.
            for (var cur = row; cur.ParentRowID is { } parentRowId; )
            {
                components.Add(cur.Name);
                // A parent that isn't in the table is index corruption, not a not-found.
                cur = RowByRowId(c, tx, parentRowId)
                      ?? throw new V3Error(V3ErrorCode.InternalError, itemID);
                // A parent_rowid cycle can't come from this writer — it is a durable corruption.
                if (components.Count > 4096)
                    throw new V3Error(V3ErrorCode.InternalError, itemID);
            }

            components.Reverse();
            // The components are combined onto the root path in order, nearest the root first.
            var fullPath = components.Aggregate(root.Path, Path.Combine);
            return (Record(c, tx, row, s.Epoch), fullPath, root.Path);
        });

    /// <summary>`status`, inside one consistency cut.</summary>
    public V3IndexStatus CurrentStatus() => Read((c, tx, _) => Status(c, tx));

    // -------- Disk scan / reconcile --------

    public sealed record ScanResult(int Created, int Updated, int Moved, int Deleted);

    private sealed record DiskEntry(string Name, V3ItemKind Kind, long Size, long MTime, string? FileKey,
        string FullPath);

    /// <summary>
    /// The reconciling scan: walks every root breadth-first and applies every created / updated /
    /// reparented / deleted item plus its journal rows through one committed transaction.
    /// Idempotent: a quiet disk produces no journal rows and advances no anchor.
    /// </summary>
    public ScanResult Rescan()
    {
        // Holding the same lock as Mutate keeps a scan and a command from interleaving their seq
        // numbering.
        lock (_writeLock)
        {
            var created = 0;
            var updated = 0;
            var moved = 0;
            var deleted = 0;
            using var c = Open();
            // Unlike Read, this transaction is not deferred, and every change of the scan commits
            // or rolls back together.
            using var tx = c.BeginTransaction();
            var s = State(c, tx);
            // Each journal row takes the next seq after the stored high water. The final value is
            // written back before commit.
            var seq = s.HighWater;
            // One timestamp is shared by every journal row this scan writes.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (var root in _roots)
            {
                // All rows of the root are loaded once. Matching runs on these in-memory lists, so
                // rows updated during the scan keep their old values in the maps.
                var rows = Rows(c, tx, "WHERE root_id = $1", root.RootId);
                var rootRow = rows.Single(r => r.ParentRowID is null);
                var byRowId = rows.ToDictionary(r => r.RowID);
                // Rows are indexed by parent and by file identity: a disk child whose
                // `(root, filekey)` matches an UNCLAIMED row under a DIFFERENT parent is a MOVED
                // child of that row, not a creation.
                var byParent = rows.Where(r => r.ParentRowID is not null)
                    .GroupBy(r => r.ParentRowID!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());
                // When several rows share a file key, only the first is a move candidate.
                var byFileKey = rows.Where(r => r.FileKey is not null)
                    .GroupBy(r => r.FileKey!).ToDictionary(g => g.Key, g => g.First());
                // The root row is claimed up front, so it is never treated as gone.
                var claimed = new HashSet<long> { rootRow.RowID };
                // A missing root directory skips the root entirely, including the deletion pass,
                // so its rows survive until the directory returns.
                if (!Directory.Exists(root.Path)) continue;

                // The walk is breadth-first. Each entry carries the owning folder's rowid, its
                // item id and its disk path.
                var pending = new Queue<(long OwnerRow, string OwnerId, string Path)>();
                pending.Enqueue((rootRow.RowID, rootRow.ItemID, root.Path));
                while (pending.Count > 0)
                {
                    var (ownerRow, ownerId, dirPath) = pending.Dequeue();
                    foreach (var disk in ListDirectory(dirPath))
                    {
                        ItemRow? match = null;
                        // The first match tried is an unclaimed row under the same parent with the
                        // same name and kind class. A file-key match under the same parent with a
                        // new name counts as a rename, journaled as updated.
                        if (byParent.TryGetValue(ownerRow, out var under))
                            match = under.FirstOrDefault(r =>
                                !claimed.Contains(r.RowID) && r.Name == disk.Name &&
                                SameKindClass(r.Kind, disk.Kind));
                        // Same identity, new parent: a move, not a create-and-delete.
                        if (match is null && disk.FileKey is not null &&
                            byFileKey.TryGetValue(disk.FileKey, out var moving) &&
                            !claimed.Contains(moving.RowID) && SameKindClass(moving.Kind, disk.Kind))
                            match = moving;

                        long itemRow;
                        string itemId;
                        if (match is null)
                        {
                            // A new item gets the next seq as both its seq and version_seq,
                            // generation 1 and a size only if it is a file. It is journaled as
                            // created, and its folder's version moves to that seq.
                            seq += 1;
                            itemId = NewItemId();
                            itemRow = Insert(c, tx, itemId, root.RootId, ownerRow, disk.Name, disk.Kind,
                                disk.Kind == V3ItemKind.File ? disk.Size : 0, disk.MTime,
                                generation: 1, seq, disk.FileKey, seq);
                            Journal(c, tx, s.Epoch, seq, "created", itemRow, ownerId, null, now);
                            BumpVersion(c, tx, ownerRow, seq);
                            created++;
                        }
                        else
                        {
                            itemRow = match.RowID;
                            itemId = match.ItemID;
                            // Only a move, a rename or a file size or mtime change is journaled. A
                            // folder whose only change is mtime isn't.
                            var reparented = match.ParentRowID != ownerRow;
                            var renamed = match.Name != disk.Name;
                            var contentChanged = disk.Kind == V3ItemKind.File &&
                                (match.Size != disk.Size || match.MTime != disk.MTime);
                            var timeOnly = disk.Kind != V3ItemKind.File && match.MTime != disk.MTime;
                            if (reparented || renamed || contentChanged)
                            {
                                seq += 1;
                                Exec(c, tx,
                                    """
                                    UPDATE items SET parent_rowid = $1, name = $2, sort_key = $3,
                                      size = $4, mtime = $5, generation = generation + 1,
                                      seq = $6, file_key = $7 WHERE rowid = $8
                                    """,
                                    ownerRow, disk.Name, V3SortKey.Make(disk.Name, disk.Kind),
                                    disk.Kind == V3ItemKind.File ? disk.Size : 0, disk.MTime,
                                    seq, disk.FileKey, match.RowID);
                                // A move is reported toward BOTH parents.
                                var prev = reparented ? byRowId[match.ParentRowID!.Value].ItemID : null;
                                Journal(c, tx, s.Epoch, seq, reparented ? "moved" : "updated",
                                    match.RowID, ownerId, prev, now);
                                BumpVersion(c, tx, ownerRow, seq);
                                if (reparented)
                                    BumpVersion(c, tx, match.ParentRowID!.Value, seq);
                                if (reparented) moved++;
                                else updated++;
                            }
                            else if (timeOnly || match.FileKey != disk.FileKey)
                            {
                                Exec(c, tx,
                                    "UPDATE items SET mtime = $1, file_key = $2 WHERE rowid = $3",
                                    disk.MTime, disk.FileKey, match.RowID);
                            }
                        }

                        // Claiming stops the row from matching a second disk entry. Every non-file
                        // entry, new or matched, is queued so its contents are walked.
                        claimed.Add(itemRow);
                        if (disk.Kind != V3ItemKind.File)
                            pending.Enqueue((itemRow, itemId, disk.FullPath));
                    }
                }

                // Rows never claimed by the walk no longer exist on disk.
                var goneRows = rows.Where(r => !claimed.Contains(r.RowID)).ToList();
                var goneIds = goneRows.Select(r => r.RowID).ToHashSet();
                // Only the topmost gone rows, those whose parent survives, are journaled. For
                // example, a deleted folder x holding file y yields one deleted row for x, while
                // both rows are removed.
                foreach (var gone in goneRows.Where(r => r.ParentRowID is { } pid && !goneIds.Contains(pid)))
                {
                    // The parent id is read while the rows still exist, and the deletes follow
                    // below.
                    var parentId = ItemIdOfRow(c, tx, gone.ParentRowID);
                    seq += 1;
                    Exec(c, tx,
                        """
                        INSERT INTO journal(seq, op, item_id, parent_id, previous_parent_id, record, created_at)
                        VALUES($1, 'deleted', $2, $3, NULL, NULL, $4)
                        """,
                        seq, gone.ItemID, parentId, now);
                    BumpVersion(c, tx, gone.ParentRowID!.Value, seq);
                    deleted++;
                }

                foreach (var gone in goneRows)
                    Exec(c, tx, "DELETE FROM items WHERE rowid = $1", gone.RowID);
            }

            // Written even when unchanged. An idempotent scan rewrites the same value.
            SetMeta(c, tx, "high_water_seq", seq.ToString(CultureInfo.InvariantCulture));
            tx.Commit();
            // Set only after a successful commit. A scan that throws leaves it as it was.
            InitialScanDone = true;
            return new ScanResult(created, updated, moved, deleted);
        }
    }

    /// <summary>
    /// Files match only files; every non-file kind matches every other non-file kind.
    /// </summary>
    private static bool SameKindClass(V3ItemKind a, V3ItemKind b) =>
        (a == V3ItemKind.File) == (b == V3ItemKind.File);

    /// <summary>
    /// The folder version is set to the seq of the change, not incremented, so it equals the seq of
    /// the latest journaled change recorded against that folder.
    /// </summary>
    private static void BumpVersion(SqliteConnection c, SqliteTransaction? tx, long folderRowId,
        long seq) =>
        Exec(c, tx, "UPDATE items SET version_seq = $1 WHERE rowid = $2", seq, folderRowId);

    /// <summary>
    /// Builds the journal record from the row as it stands after this transaction's write, with the
    /// parent id the caller supplies, and stores it as the encoded JSON blob.
    /// </summary>
    private static void Journal(SqliteConnection c, SqliteTransaction? tx, string epoch, long seq,
        string op, long rowId, string? parentId, string? previousParentId, long now)
    {
        var row = RowByRowId(c, tx, rowId)!;
        var record = Record(c, tx, row, epoch, knownParentId: parentId, parentKnown: true);
        Exec(c, tx,
            """
            INSERT INTO journal(seq, op, item_id, parent_id, previous_parent_id, record, created_at)
            VALUES($1, $2, $3, $4, $5, $6, $7)
            """,
            seq, op, row.ItemID, parentId, previousParentId,
            V3Protocol.Encode(record.ToJson()), now);
    }

    /// <summary>
    /// ClearAllPools clears every Microsoft.Data.Sqlite pool in the process, not only this index's
    /// connections.
    /// </summary>
    public void Dispose() => SqliteConnection.ClearAllPools();

    // -------- Commands --------

    public T Mutate<T>(Func<IndexMutation, T> body)
    {
        // The body runs under the same lock as Rescan, with an IndexMutation bound to this index.
        lock (_writeLock)
            return body(new IndexMutation(this));
    }

    /// <summary>
    /// A read-only pre-check outside the lock. Nothing here writes, so the outcome can change
    /// before a later write repeats the check.
    /// </summary>
    public void CheckNewChild(string parentID, string name, V3ItemKind kind) =>
        Read((c, tx, _) =>
        {
            CheckName(c, tx, FolderRow(c, tx, parentID), name, kind, null);
            return 0;
        });

    public void CheckMove(string itemID, string parentID, string name) =>
        Read((c, tx, _) =>
        {
            ValidateMove(c, tx, itemID, parentID, name);
            return 0;
        });

    private void CheckName(SqliteConnection c, SqliteTransaction? tx, ItemRow parent, string name,
        V3ItemKind kind, long? excluding)
    {
        // Platform name rules run first, and a problem they report is returned as NameInvalid.
        if (WindowsNameRules.Problem(Options.NameRules, name, kind) is { } problem)
            throw V3Error.NameInvalid(problem);

        // A sibling with the same folded name may carry either key prefix.
        var folded = Enc.Utf8Bytes(V3SortKey.FoldedName(name));
        // Two candidate keys are built: prefix byte 0 or 1 followed by the folded name bytes.
        // SameName then makes the final comparison among the matches.
        var keys = new byte[] { 0, 1 }.Select(byte[] (b) => [b, .. folded]).ToArray();
        // excluding skips the item's own row. For example, renaming a.txt to A.txt in its own
        // folder doesn't collide with itself.
        if (Rows(c, tx, "WHERE parent_rowid = $1 AND (sort_key = $2 OR sort_key = $3)",
                parent.RowID, keys[0], keys[1])
            .Any(r => r.RowID != excluding && Options.NameRules.SameName(r.Name, name)))
            throw new V3Error(V3ErrorCode.NameExists);
    }

    private (ItemRow Item, ItemRow Parent) ValidateMove(SqliteConnection c, SqliteTransaction? tx,
        string itemId, string parentId, string name)
    {
        var item = RowByItemId(c, tx, itemId) ?? throw V3Error.NotFound(itemId);
        // A root item has no parent and can't be moved.
        if (item.ParentRowID is null)
            throw new V3Error(V3ErrorCode.Conflict, itemId, "rootItem");
        var parent = FolderRow(c, tx, parentId);
        // Moves stay within one root, because each root maps to its own disk path.
        if (parent.RootID != item.RootID)
            throw new V3Error(V3ErrorCode.Conflict, itemId, "crossRoot");

        // The new parent may not be the item itself or lie below it.
        for (long? cur = parent.RowID; cur is { } rowId; cur = RowByRowId(c, tx, rowId)?.ParentRowID)
            if (rowId == item.RowID)
                throw new V3Error(V3ErrorCode.Conflict, itemId, "cycle");

        CheckName(c, tx, parent, name, item.Kind, item.RowID);
        return (item, parent);
    }

    /// <summary>
    /// Apply one mutation, its journal row and the anchor bump as ONE transaction, reporting the
    /// before/after versions of the given folders.
    /// </summary>
    private V3MutationEffect Perform(IEnumerable<long> folderRowIds,
        Func<SqliteConnection, SqliteTransaction, Written> change)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        var s = State(c, tx);
        // Duplicate folder ids collapse, and each folder's row is captured before the change for
        // the before/after versions.
        var folders = folderRowIds.Distinct().ToList();
        var before = folders.Select(id => RowByRowId(c, tx, id)).ToList();
        // The change runs inside this same transaction, so its own re-validation sees the state
        // being written.
        var written = change(c, tx);
        // A single journal row per mutation, so the high water advances by exactly one.
        var seq = s.HighWater + 1;
        // The new parent and, on a move, the previous parent both take the new seq as their
        // version.
        BumpVersion(c, tx, written.ParentRowID, seq);
        if (written.PreviousParentRowID is { } previousParent)
            BumpVersion(c, tx, previousParent, seq);

        V3ItemRecord? record = null;
        // The parent id is resolved after the change, so a move reports its new parent.
        var parentId = ItemIdOfRow(c, tx, written.ParentRowID);
        // Deletions carry no record, since their rows are gone. Other changes stamp the item's seq
        // and capture its record.
        if (written.Op != V3ChangeOp.Deleted && written.RowID is { } rowId)
        {
            Exec(c, tx, "UPDATE items SET seq = $1 WHERE rowid = $2", seq, rowId);
            record = Record(c, tx, RowByRowId(c, tx, rowId)!, s.Epoch, parentId, parentKnown: true);
        }

        Exec(c, tx,
            """
            INSERT INTO journal(seq, op, item_id, parent_id, previous_parent_id, record, created_at)
            VALUES($1, $2, $3, $4, $5, $6, $7)
            """,
            seq, V3Enums.Raw(written.Op), written.ItemID, parentId,
            ItemIdOfRow(c, tx, written.PreviousParentRowID),
            record is null ? null : V3Protocol.Encode(record.ToJson()),
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        SetMeta(c, tx, "high_water_seq", seq.ToString(CultureInfo.InvariantCulture));

        // A folder missing before or after the change, such as a deleted one, contributes no step.
        var steps = new List<V3FolderVersionStep>();
        for (var i = 0; i < folders.Count; i++)
        {
            if (before[i] is not { } old) continue;
            if (RowByRowId(c, tx, folders[i]) is not { } current) continue;
            steps.Add(new V3FolderVersionStep(old.ItemID,
                new V3FolderVersion(s.Epoch, old.VersionSeq),
                new V3FolderVersion(s.Epoch, current.VersionSeq)));
        }

        tx.Commit();
        return new V3MutationEffect(written.Op, written.ItemID, seq, record, steps);
    }

    private (long Size, long MTime, string? FileKey) DiskFacts(string fullPath, V3ItemKind kind)
    {
        // The item kind decides whether the path is examined as a file or a directory.
        FileSystemInfo info = kind == V3ItemKind.File ? new FileInfo(fullPath) : new DirectoryInfo(fullPath);
        // A path that doesn't exist yields size 0, the current time and no file key.
        if (!info.Exists)
            return (0, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null);
        // Size counts only for files. mtime is the last write time in Unix seconds, and the file
        // key comes from the configured FileIdentity.
        return (info is FileInfo file ? file.Length : 0,
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToUnixTimeSeconds(),
            Options.FileIdentity.FileKey(fullPath));
    }

    internal V3MutationEffect CreatedLocked(string parentId, string name, V3ItemKind kind, string fullPath)
    {
        var disk = DiskFacts(fullPath, kind);
        // The parent rowid is read in a separate snapshot for the before/after versions. Inside
        // the write, the parent is looked up and the name checked again.
        return Perform(Read((c, tx, _) => new[] { FolderRow(c, tx, parentId).RowID }), (c, tx) =>
        {
            var parent = FolderRow(c, tx, parentId);
            CheckName(c, tx, parent, name, kind, null);
            // The disk identity now belongs to the new item alone.
            if (disk.FileKey is not null)
                Exec(c, tx, "UPDATE items SET file_key = NULL WHERE root_id = $1 AND file_key = $2",
                    parent.RootID, disk.FileKey);
            var itemId = NewItemId();
            var rowId = Insert(c, tx, itemId, parent.RootID, parent.RowID, name, kind,
                kind == V3ItemKind.File ? disk.Size : 0, disk.MTime, 1, 0, disk.FileKey, 0);
            return new Written(V3ChangeOp.Created, itemId, rowId, parent.RowID, null);
        });
    }

    internal V3MutationEffect ReplacedContentLocked(string itemId, string fullPath)
    {
        var disk = DiskFacts(fullPath, V3ItemKind.File);
        // The item's parent is the one folder whose version is reported.
        return Perform(Read((c, tx, _) => new[] { ParentRowIdOf(c, tx, itemId) }), (c, tx) =>
        {
            var row = RowByItemId(c, tx, itemId) ?? throw V3Error.NotFound(itemId);
            // Only a file with a parent may take new content.
            if (row.Kind != V3ItemKind.File || row.ParentRowID is not { } parentRowId)
                throw new V3Error(V3ErrorCode.Conflict, itemId, "contentsNotAllowed");
            if (disk.FileKey is not null)
                Exec(c, tx,
                    "UPDATE items SET file_key = NULL WHERE root_id = $1 AND file_key = $2 AND rowid != $3",
                    row.RootID, disk.FileKey, row.RowID);
            // New content clears the stored hash and adds one to generation. A missing disk key
            // keeps the row's existing key.
            Exec(c, tx,
                "UPDATE items SET size = $1, mtime = $2, content_hash = NULL, generation = generation + 1, file_key = $3 WHERE rowid = $4",
                disk.Size, disk.MTime, disk.FileKey ?? row.FileKey, row.RowID);
            return new Written(V3ChangeOp.Updated, itemId, row.RowID, parentRowId, null);
        });
    }

    internal V3MutationEffect MovedLocked(string itemId, string parentId, string name)
    {
        // Validation runs once here to learn the old and new parents, then again inside the write
        // transaction.
        var folders = Read((c, tx, _) =>
        {
            var (item, parent) = ValidateMove(c, tx, itemId, parentId, name);
            return new[] { item.ParentRowID!.Value, parent.RowID };
        });
        return Perform(folders, (c, tx) =>
        {
            var (item, parent) = ValidateMove(c, tx, itemId, parentId, name);
            var previousParent = item.ParentRowID!.Value;
            // Size, mtime and file key stay as they are, and generation rises by one.
            Exec(c, tx,
                "UPDATE items SET parent_rowid = $1, name = $2, sort_key = $3, generation = generation + 1 WHERE rowid = $4",
                parent.RowID, name, V3SortKey.Make(name, item.Kind), item.RowID);
            // Staying in the same folder is journaled as a rename (updated) with no previous
            // parent. Perform's Distinct then folds the two folder ids into one.
            return previousParent != parent.RowID
                ? new Written(V3ChangeOp.Moved, itemId, item.RowID, parent.RowID, previousParent)
                : new Written(V3ChangeOp.Updated, itemId, item.RowID, parent.RowID, null);
        });
    }

    internal V3MutationEffect DeletedLocked(string itemId) =>
        Perform(Read((c, tx, _) => new[] { ParentRowIdOf(c, tx, itemId) }), (c, tx) =>
        {
            var row = RowByItemId(c, tx, itemId) ?? throw V3Error.NotFound(itemId);
            if (row.ParentRowID is not { } parentRowId)
                throw new V3Error(V3ErrorCode.Conflict, itemId, "rootItem");
            // The recursive query collects the item and every descendant and deletes them all.
            // Only the item itself gets a journal row, through Perform.
            Exec(c, tx,
                """
                WITH RECURSIVE subtree(id) AS (SELECT $1 UNION ALL SELECT items.rowid FROM items JOIN subtree ON items.parent_rowid = subtree.id)
                DELETE FROM items WHERE rowid IN (SELECT id FROM subtree)
                """,
                row.RowID);
            // A null RowID tells Perform there is no row left to stamp or record.
            return new Written(V3ChangeOp.Deleted, itemId, null, parentRowId, null);
        });

    private static long ParentRowIdOf(SqliteConnection c, SqliteTransaction? tx, string itemId)
    {
        var row = RowByItemId(c, tx, itemId) ?? throw V3Error.NotFound(itemId);
        // A parentless row is refused with contentsNotAllowed if it is a file and rootItem
        // otherwise.
        return row.ParentRowID ?? throw new V3Error(V3ErrorCode.Conflict, itemId,
            row.Kind == V3ItemKind.File ? "contentsNotAllowed" : "rootItem");
    }

    /// <summary>
    /// An unknown root id gives the default tuple with a null Path, which is reported as
    /// RootUnavailable.
    /// </summary>
    public string RootPath(string rootID) =>
        _roots.FirstOrDefault(r => r.RootId == rootID).Path ?? throw new V3Error(V3ErrorCode.RootUnavailable);

    /// <summary>
    /// RowID is null for a deletion, and PreviousParentRowID is set only for a move.
    /// </summary>
    private sealed record Written(V3ChangeOp Op, string ItemID, long? RowID, long ParentRowID,
        long? PreviousParentRowID);
}
