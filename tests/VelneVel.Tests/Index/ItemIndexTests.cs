using VelneVel.Index;
using VelneVel.Protocol.V3;

namespace VelneVel.Tests.Index;

/// <summary>The index over a temporary folder tree, used the way the origin uses it.</summary>
public sealed class ItemIndexTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velnevel-index-").FullName;
    private readonly string _root;
    private readonly ItemIndex _index;

    public ItemIndexTests()
    {
        _root = Path.Combine(_dir, "Shared");
        foreach (var folder in new[] { "docs/sub", "old", ".trash" })
            Directory.CreateDirectory(Path.Combine(_root, folder));
        foreach (var file in new[] { "a.txt", "docs/b.txt", "docs/report.pdf", "old/c.txt", ".trash/gone.txt" })
            File.WriteAllText(Path.Combine(_root, file), file);
        _index = new ItemIndex(new IndexOptions
        {
            Roots = [new IndexRoot(_root)],
            StateDirectory = Path.Combine(_dir, "state"),
        });
        _index.Rescan();
    }

    public void Dispose()
    {
        _index.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private int Budget => _index.Options.Limits.ResponsePlaintextMaxBytes;
    private string RootItem => _index.Hello().Roots.Single().RootItemID;

    private V3ListResponse List(string folderId, V3Cursor? cursor = null, int limit = 1000) =>
        _index.List(new V3ListRequest(folderId, cursor, limit), Budget);

    private string Child(string folderId, string name) => List(folderId).Items.Single(i => i.Name == name).ItemID!;

    [Fact]
    public void RescanReportsRenameMoveAndDeleteThroughChanges()
    {
        var root = RootItem;
        var (docs, old) = (Child(root, "docs"), Child(root, "old"));
        var (a, b, c) = (Child(root, "a.txt"), Child(docs, "b.txt"), Child(old, "c.txt"));
        Assert.Equal(["a.txt", "docs", "old"], List(root).Items.Select(i => i.Name).Order());
        var since = _index.Hello().Anchor;

        File.Move(Path.Combine(_root, "a.txt"), Path.Combine(_root, "a2.txt"));
        File.Move(Path.Combine(_root, "docs/b.txt"), Path.Combine(_root, "old/b.txt"));
        File.Delete(Path.Combine(_root, "old/c.txt"));
        Assert.Equal(new ItemIndex.ScanResult(0, 1, 1, 1), _index.Rescan());
        Assert.Equal(new ItemIndex.ScanResult(0, 0, 0, 0), _index.Rescan());

        var changes = _index.Changes(new V3ChangesRequest(since), Budget);
        Assert.False(changes.Reset);
        Assert.False(changes.MoreComing);
        var byItem = changes.Changes.ToDictionary(ch => ch.ItemID);
        Assert.Equal(3, byItem.Count);
        Assert.Equal((V3ChangeOp.Updated, root, "a2.txt"), (byItem[a].Op, byItem[a].ParentID, byItem[a].Item?.Name));
        Assert.Equal((V3ChangeOp.Moved, old, docs), (byItem[b].Op, byItem[b].ParentID, byItem[b].PreviousParentID));
        Assert.Equal((V3ChangeOp.Deleted, old), (byItem[c].Op, byItem[c].ParentID));
        Assert.Equal(changes.Anchor, _index.Hello().Anchor);
    }

    [Fact]
    public void ListPagesWithCursorsThatOnlyTheirFolderAccepts()
    {
        var root = RootItem;
        var old = Child(root, "old");
        foreach (var name in new[] { "e.txt", "d.txt", "B", "f.txt" })
            File.WriteAllText(Path.Combine(_root, "old", name), name);
        _index.Rescan();

        var names = new List<string>();
        V3Cursor? cursor = null;
        var pages = 0;
        do
        {
            var page = List(old, cursor, limit: 2);
            names.AddRange(page.Items.Select(i => i.Name!));
            cursor = page.NextCursor;
            pages++;
        } while (cursor is not null && pages < 10);

        Assert.Equal(3, pages);
        Assert.Equal(["B", "c.txt", "d.txt", "e.txt", "f.txt"], names);

        var foreign = List(old, limit: 2).NextCursor;
        var error = Assert.Throws<V3Error>(() => List(root, foreign));
        Assert.Equal(V3ErrorCode.CursorInvalid, error.Code);
    }

    [Fact]
    public void SearchFindsItemsBelowTheRootWithTheirAncestors()
    {
        var docs = Child(RootItem, "docs");
        var result = _index.Search(new V3SearchRequest("REPORT"), Budget);
        var hit = Assert.Single(result.Hits);
        Assert.Equal("report.pdf", hit.Item.Name);
        Assert.Equal([docs, RootItem], hit.AncestorIDs);
        Assert.Contains(result.Ancestors, i => i.ItemID == docs);
        Assert.Empty(_index.Search(new V3SearchRequest("gone"), Budget).Hits);
    }

    [Theory]
    [InlineData("A.TXT", V3ErrorCode.NameExists, null)]
    [InlineData("", V3ErrorCode.NameInvalid, "empty")]
    [InlineData("..", V3ErrorCode.NameInvalid, "dotName")]
    [InlineData("a:b", V3ErrorCode.NameInvalid, "forbiddenCharacter")]
    [InlineData("tab\t", V3ErrorCode.NameInvalid, "forbiddenCharacter")]
    [InlineData(".trash", V3ErrorCode.NameInvalid, "hidden")]
    [InlineData("con.txt", V3ErrorCode.NameInvalid, "excluded")]
    [InlineData("name.", V3ErrorCode.NameInvalid, "excluded")]
    public void NewNamesAreRefused(string name, V3ErrorCode code, string? detail)
    {
        var error = Assert.Throws<V3Error>(() => _index.CheckNewChild(RootItem, name, V3ItemKind.File));
        Assert.Equal((code, detail), (error.Code, error.Detail));
    }

    [Fact]
    public void NamesAtTheLengthLimitPassAndLongerOnesAreRefused()
    {
        _index.CheckNewChild(RootItem, new string('x', 255), V3ItemKind.File);
        var error = Assert.Throws<V3Error>(() => _index.CheckNewChild(RootItem, new string('x', 256), V3ItemKind.File));
        Assert.Equal("tooLong", error.Detail);
    }

    [Fact]
    public void AFolderCannotMoveIntoItsOwnSubtree()
    {
        var docs = Child(RootItem, "docs");
        var sub = Child(docs, "sub");
        foreach (var target in new[] { docs, sub })
        {
            var error = Assert.Throws<V3Error>(() => _index.CheckMove(docs, target, "docs"));
            Assert.Equal((V3ErrorCode.Conflict, "cycle"), (error.Code, error.Detail));
        }

        _index.CheckMove(sub, RootItem, "sub");
    }

    [Fact]
    public void TheWatcherPicksUpANewFile()
    {
        using var watcher = new IndexWatcher(_index, TimeSpan.FromHours(1), log: null);
        File.WriteAllText(Path.Combine(_root, "docs/sub/new.txt"), "new");
        var sub = Child(Child(RootItem, "docs"), "sub");
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (List(sub).Items.Count == 0 && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        Assert.Equal("new.txt", Assert.Single(List(sub).Items).Name);
    }
}
