/*
 * Tests pure protocol v3 rules with no origin or transport: sort keys, signed paging cursors, the
 * response size budget, request limits, upload chunk decisions and replace conflicts. It also
 * covers the project's JSON writer and reader. Refusal turns a rule check into a value, so
 * accepted and refused cases are asserted the same way. Epoch is one fixed epoch string shared by
 * the cursor, anchor and folder-version values.
 */
using VelneVel.Protocol;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.V3;

namespace VelneVel.Tests.Protocol;

public sealed class V3RulesTests
{
    const string Epoch = "1-0123456789abcdef";

    /// <summary>
    /// Returns the code of a thrown V3Error, or null when the check passes; any other exception
    /// propagates and fails the test.
    /// </summary>
    static V3ErrorCode? Refusal(Action check)
    {
        try { check(); return null; }
        catch (V3Error e) { return e.Code; }
    }

    [Fact]
    public void SortKeyIsKindByteThenFoldedName()
    {
        // Expected key layout: one kind byte, then the UTF-8 bytes of the folded name.
        static byte[] Key(byte kind, string folded) => [kind, .. Enc.Utf8Bytes(folded)];
        // A decomposed A with a combining diaeresis and the precomposed capital both fold to the
        // precomposed small letter. Folder and Package share kind byte 0, while File uses 1, and
        // the extension is lower-cased as well.
        Assert.Equal(Key(0, "\u00e4"), V3SortKey.Make("A\u0308", V3ItemKind.Folder));
        Assert.Equal(Key(0, "\u00e4"), V3SortKey.Make("\u00c4", V3ItemKind.Package));
        Assert.Equal(Key(1, "\u00e4.txt"), V3SortKey.Make("\u00c4.TXT", V3ItemKind.File));
    }

    [Fact]
    public void CursorReopensWhereItLeftOffEvenAfterALongestName()
    {
        // Each codec gets its own random key, so a cursor made by one codec does not open in
        // another.
        var codec = new V3CursorCodec(V3CursorCodec.RandomCursorKey());
        // 255 copies of a three-byte UTF-8 character give a 765-byte name, 766 bytes with the kind
        // byte.
        var key = V3SortKey.Make(new string('\u3042', 255), V3ItemKind.File);
        var scope = V3CursorCodec.SearchScope("\u3042", null);

        var cursor = codec.Make(scope, Epoch, key, 42);
        var position = codec.Open(V3Cursor.Parse(cursor.Value), scope, Epoch);

        // Even with that key, the cursor text stays within V3Cursor.MaxLength.
        Assert.InRange(cursor.Value.Length, 1, V3Cursor.MaxLength);
        Assert.Equal(42, position.RowID);
        // The opened sort key may be shorter than the full key, so it is compared with the key's
        // leading bytes only.
        Assert.Equal(key[..position.SortKey.Length], position.SortKey);
        // ExactKey asks the lookup for the row's current key and returns it only when it matches
        // the stored position.
        Assert.Equal(key, position.ExactKey(row => row == 42 ? key : null));
        // The row was renamed or deleted since: no exact position.
        Assert.Null(position.ExactKey(_ => V3SortKey.Make("other", V3ItemKind.File)));
        // A lookup that returns null, because the row is gone, also gives no exact key.
        Assert.Null(position.ExactKey(_ => null));
    }

    [Theory]
    [InlineData("forged")]
    [InlineData("altered")]
    [InlineData("respelled")]
    [InlineData("otherFolder")]
    [InlineData("otherEpoch")]
    [InlineData("short")]
    public void CursorOutsideItsScopeEpochOrKeyIsInvalid(string change)
    {
        var codec = new V3CursorCodec(V3CursorCodec.RandomCursorKey());
        var scope = V3CursorCodec.ListScope("item-1");
        var cursor = codec.Make(scope, Epoch, V3SortKey.Make("a.txt", V3ItemKind.File), 7).Value;
        // Changes one base64url character in the middle of the cursor text.
        var flipped = cursor[..10] + (cursor[10] == 'A' ? 'B' : 'A') + cursor[11..];
        // The last character's lowest bit lies beyond the encoded bytes: same bytes, another spelling.
        const string base64Url = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        // XOR 1 picks the neighbouring alphabet character, which differs from the original only in
        // that lowest bit.
        var respelled = cursor[..^1] + base64Url[base64Url.IndexOf(cursor[^1]) ^ 1];

        // Every variant must be refused with CursorInvalid: another codec's key, altered text, a
        // non-canonical spelling, another folder's scope, another epoch, or only the first 20
        // characters.
        var code = Refusal(() => _ = change switch
        {
            "forged" => new V3CursorCodec(V3CursorCodec.RandomCursorKey()).Open(V3Cursor.Parse(cursor), scope, Epoch),
            "altered" => codec.Open(V3Cursor.Parse(flipped), scope, Epoch),
            "respelled" => codec.Open(V3Cursor.Parse(respelled), scope, Epoch),
            "otherFolder" => codec.Open(V3Cursor.Parse(cursor), V3CursorCodec.ListScope("item-2"), Epoch),
            "otherEpoch" => codec.Open(V3Cursor.Parse(cursor), scope, "1-fedcba9876543210"),
            _ => codec.Open(V3Cursor.Parse(cursor[..20]), scope, Epoch),
        });
        Assert.Equal(V3ErrorCode.CursorInvalid, code);
    }

    [Fact]
    public void BudgetCutsThePageBeforeTheResponseOutgrowsTheCeiling()
    {
        var folder = new V3ItemRecord { ItemID = "item-0", RootID = "r", Name = "Folder", Kind = V3ItemKind.Folder, Size = 0, ModifiedAt = 0, Generation = 1, Seq = 1 };
        var anchor = new V3Anchor(Epoch, 9);
        // Twenty file records under item-0, the same except for ID and name.
        var records = Enumerable.Range(1, 20).Select(i => folder with { ItemID = $"item-{i}", ParentID = "item-0", Name = $"file {i}.txt", Kind = V3ItemKind.File }).ToList();
        const int max = 1500;
        // The budget starts from the size of an empty list response carrying the longest cursor,
        // so what remains is the room for elements.
        var budget = new V3PlaintextBudget(max, new V3ListResponse(folder, anchor, [], V3PlaintextBudget.LongestCursor).ToJson());

        // Admit returns false once the next element no longer fits, which ends TakeWhile.
        var admitted = records.TakeWhile(r => budget.Admit(V3PlaintextBudget.ElementSize(r.ToJson()))).ToList();

        // At least one record fits and at least one is cut, so the 1500-byte ceiling actually
        // takes effect.
        Assert.InRange(admitted.Count, 1, records.Count - 1);
        var response = V3Response.Result(new V3ListResponse(folder, anchor, admitted, V3PlaintextBudget.LongestCursor).ToJson());
        // The full response, with the admitted records and the longest cursor, stays within max
        // bytes.
        Assert.InRange(response.Length, 1, max);
        // A coalesced element may shrink, but not grow past what is left.
        Assert.True(budget.Resize(100, 10));
        Assert.False(budget.Resize(10, max));
        // With the folder record as base JSON, no reserve and a 100-byte ceiling, not even one
        // more byte is admitted.
        Assert.False(new V3PlaintextBudget(100, folder.ToJson(), reserveBytes: 0).Admit(1));
    }

    [Fact]
    public void RequestRulesRefuseOutOfBoundRequests()
    {
        // Small limits make each boundary cheap to reach: a value at the limit passes and one
        // above it fails.
        var limits = new V3Limits { ListMax = 10, ItemsMax = 2, ChangesMax = 5, RevalidateMax = 1, SearchMax = 3, InlineCreateMaxBytes = 4 };
        var anchor = new V3Anchor(Epoch, 1);
        var claim = new V3FolderVersionClaim("f", new V3FolderVersion(Epoch, 1));
        // Beyond the at-limit and over-limit pairs: a list count of 0 is refused, and a folder
        // created with inline content is refused even within the byte limit. An upload size of 0
        // passes while -1 fails, and a hello below MinimumClientProtocol gets ProtocolUnsupported.
        var cases = new (Action Check, V3ErrorCode? Expected)[]
        {
            (() => V3RequestRules.Check(new V3ListRequest("f", null, 10), limits), null),
            (() => V3RequestRules.Check(new V3ListRequest("f", null, 0), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3ListRequest("f", null, 11), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3ChangesRequest(anchor, 6), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3SearchRequest("mp4", null, 4), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3ItemsRequest(["a", "b"], false), limits), null),
            (() => V3RequestRules.Check(new V3ItemsRequest(["a", "b", "c"], false), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3RevalidateRequest([claim, claim]), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3CreateRequest("f", "a.txt", V3ItemKind.File, [1, 2, 3, 4]), limits), null),
            (() => V3RequestRules.Check(new V3CreateRequest("f", "a.txt", V3ItemKind.File, [1, 2, 3, 4, 5]), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3CreateRequest("f", "dir", V3ItemKind.Folder, [1]), limits), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.Check(new V3UploadStartRequest("f", "a.bin", 0)), null),
            (() => V3RequestRules.Check(new V3UploadStartRequest("f", "a.bin", -1)), V3ErrorCode.LimitExceeded),
            (() => V3RequestRules.CheckHello(new V3HelloRequest(V3Protocol.MinimumClientProtocol, "1")), null),
            (() => V3RequestRules.CheckHello(new V3HelloRequest(V3Protocol.MinimumClientProtocol - 1, "1")), V3ErrorCode.ProtocolUnsupported),
        };
        // Each expectation is paired with its index, so a failure names the case that broke.
        Assert.All(cases.Select((c, i) => (i, c.Expected, Actual: Refusal(c.Check))), r => Assert.Equal((r.i, r.Expected), (r.i, r.Actual)));
    }

    /// <summary>
    /// Arguments are offset, staged bytes, total size, chunk length and restart flag. An offset
    /// equal to staged appends, and a chunk wholly inside what is staged (0 to 4 with 8 staged) is
    /// skipped as already received. An offset past staged is a mismatch, and a restart at offset 0
    /// restarts.
    /// </summary>
    [Theory]
    [InlineData(4, 4, 10, 4, false, V3ChunkAction.Append)]
    [InlineData(0, 8, 10, 4, false, V3ChunkAction.SkipAlreadyReceived)]
    [InlineData(8, 4, 10, 2, false, V3ChunkAction.SkipOffsetMismatch)]
    [InlineData(0, 8, 10, 4, true, V3ChunkAction.Restart)]
    public void UploadChunkDecision(long offset, long staged, long total, int length, bool restart, V3ChunkAction expected) =>
        Assert.Equal(expected, V3UploadRules.Decide(new V3UploadChunkRequest("u1", offset, new byte[length], restart), staged, total));

    /// <summary>
    /// With nothing staged, offset 8 plus length 4 runs past the total of 10 and gets
    /// LimitExceeded, and a restart at offset 4 instead of 0 gets Conflict.
    /// </summary>
    [Theory]
    [InlineData(8, 10, 4, false, V3ErrorCode.LimitExceeded)]
    [InlineData(4, 10, 4, true, V3ErrorCode.Conflict)]
    public void UploadChunkOutsideTheFileOrRestartMidwayIsRefused(long offset, long total, int length, bool restart, V3ErrorCode expected) =>
        Assert.Equal(expected, Refusal(() => V3UploadRules.Decide(new V3UploadChunkRequest("u1", offset, new byte[length], restart), 0, total)));

    /// <summary>
    /// The current file has size 10, modification time 1_700_000_000_400 ms and content hash
    /// "abcdef". A weak base version matches on size 10 and 1700000000 seconds, with the 400 ms
    /// dropped, and changing either gives metadataChanged. A hash base matches "abcdef" regardless
    /// of letter case, and any other hash gives contentChanged. A null base never conflicts.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("weak-v1:10:1700000000", null)]
    [InlineData("weak-v1:11:1700000000", "metadataChanged")]
    [InlineData("weak-v1:10:1699999990", "metadataChanged")]
    [InlineData("ABCDEF", null)]
    [InlineData("abcdee", "contentChanged")]
    public void ReplaceConflictComparesTheBaseVersion(string? baseVersion, string? expected) =>
        Assert.Equal(expected, V3UploadRules.ReplaceConflict(baseVersion, 10, DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_400), () => "abcdef"));

    [Fact]
    public void JsonWriterOrdersKeysPerOptions()
    {
        // Keys are added out of order, including two that differ only in case, along with slashes
        // and a ulong beyond the range of long.
        var node = new JObject().Add("b", 1).Add("a/", "x/y").Add("B", true).Add("n", new JArray([JNull.Instance, new JUInt(ulong.MaxValue)]));
        // By default keys are sorted by ordinal code, so B precedes a/ and b, and slashes stay
        // unescaped; Plain keeps insertion order and escapes each slash as \/.
        Assert.Equal("{\"B\":true,\"a/\":\"x/y\",\"b\":1,\"n\":[null,18446744073709551615]}", JsonWriter.WriteString(node));
        Assert.Equal("{\"b\":1,\"a\\/\":\"x\\/y\",\"B\":true,\"n\":[null,18446744073709551615]}", JsonWriter.WriteString(node, JsonWriteOptions.Plain));
        Assert.Equal("{\"k\":\"\\\"\\\\\\n\\u0001\"}", JsonWriter.WriteString(new JObject().Add("k", "\"\\\n\u0001")));
    }

    /// <summary>
    /// Values up to 1e16 print without an exponent, 0.00001 and 1e17 switch to exponent form with a
    /// sign and two or more digits, and -0 keeps its sign.
    /// </summary>
    [Theory]
    [InlineData(0.0, "0")]
    [InlineData(-0.0, "-0")]
    [InlineData(100.0, "100")]
    [InlineData(-1.5, "-1.5")]
    [InlineData(0.0001, "0.0001")]
    [InlineData(0.00001, "1e-05")]
    [InlineData(1e16, "10000000000000000")]
    [InlineData(1e17, "1e+17")]
    [InlineData(1.2345678901234567e20, "1.2345678901234567e+20")]
    [InlineData(0.1 + 0.2, "0.30000000000000004")]
    public void FormatDoubleRendersShortestRoundTrip(double value, string expected) =>
        Assert.Equal(expected, JsonWriter.FormatDouble(value));

    [Fact]
    public void JsonReaderBuildsTheTreeTheRelayBridgeReads()
    {
        // A frame with a nested object, a ulong too large for long, a double and an array.
        var frame = JsonReader.Parse("{\"method\":\"GET\",\"target\":\"/x\",\"headers\":{\"range\":\"bytes=0-1\"},\"contentLength\":5,\"big\":18446744073709551615,\"d\":1.5,\"a\":[true,null]}"u8.ToArray());
        var fields = frame.As<JObject>()!.AsObject();

        Assert.Equal("GET", fields["method"].AsString());
        Assert.Equal("bytes=0-1", fields["headers"].As<JObject>()!.AsObject()["range"].AsString());
        Assert.Equal(5, fields["contentLength"].AsInteger());
        // Accessors return null for a value of the wrong type rather than throwing.
        Assert.Null(fields["method"].AsInteger());
        Assert.Null(fields["contentLength"].AsString());
        Assert.Null(fields["a"].As<JObject>());
        Assert.Equal(ulong.MaxValue, fields["big"].As<JUInt>()!.Value);
        // ulong.MaxValue read as an integer overflows and throws.
        Assert.Throws<OverflowException>(() => fields["big"].AsInteger());
        Assert.Equal(1.5, fields["d"].As<JDouble>()!.Value);
        // Writing the parsed tree back lists keys in sorted order, not in input order.
        Assert.Equal("{\"a\":[true,null],\"big\":18446744073709551615,\"contentLength\":5,\"d\":1.5,\"headers\":{\"range\":\"bytes=0-1\"},\"method\":\"GET\",\"target\":\"/x\"}",
            JsonWriter.WriteString(frame));
    }

    /// <summary>
    /// Trailing content after the value and a missing value are both refused.
    /// </summary>
    [Theory]
    [InlineData("{\"a\":1} {}")]
    [InlineData("{\"a\":}")]
    public void JsonReaderRefusesMalformedInput(string text) =>
        Assert.Throws<JsonShapeException>(() => JsonReader.Parse(Enc.Utf8Bytes(text)));
}
