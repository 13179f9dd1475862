using System.Net;
using System.Security.Cryptography;
using VelneVel.Index;
using VelneVel.Origin;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.V3;

namespace VelneVel.Tests.Origin;

/// <summary>The origin's HTTPS surface end to end: an OriginHost on loopback (free port) serving a
/// temporary folder, and a phone built from the protocol library.</summary>
public sealed class OriginEndToEndTests : IAsyncLifetime
{
    readonly string _temp = Directory.CreateTempSubdirectory("velnevel-origin-").FullName;
    string Root => Path.Combine(_temp, "share");
    OriginHost _host = null!;
    Phone _phone = null!;
    IssuedInvitation _invite = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(Root, "docs"));
        File.WriteAllText(Path.Combine(Root, "docs", "readme.txt"), "hello origin");
        File.WriteAllBytes(Path.Combine(Root, "photo.jpg"), new byte[100]);
        _host = new OriginHost(Path.Combine(_temp, "state"), bind: IPAddress.Loopback);
        await _host.UpdateSettingsAsync(s => s with { Folders = [Root], Port = 0 });
        await _host.StartAsync();
        _invite = _host.CreatePairingInvite();
        _phone = new Phone(_invite.QrText);
    }

    public async Task DisposeAsync()
    {
        _phone.Dispose();
        await _host.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task PairedPhoneReadsStatusEndpointsAndTheIndexUntilRevoked()
    {
        var phone = _phone;
        Assert.Equal((200, null), await phone.PairAsync());
        Assert.Equal(phone.DeviceID, _host.PairedDevice(_invite.InviteID));
        Assert.Equal("https://127.0.0.1:" + _host.Status()!.Port, phone.Invitation.Endpoints[0].Url);

        var status = Phone.Json((await phone.SendAsync("GET", OriginServer.StatusPath)).Body);
        Assert.Equal(4, JsonRead.Int(status, "itemCount")); // the root, docs, readme.txt, photo.jpg
        var endpoints = Phone.Json((await phone.SendAsync("GET", OriginServer.EndpointsPath)).Body);
        Assert.Equal(phone.Invitation.Endpoints[0].Url,
            JsonRead.Str(JsonRead.Array(endpoints, "endpoints", e => e)[0], "url"));

        var hello = await phone.V3Async(V3Route.Hello, new V3HelloRequest(1, "test").ToJson(), V3HelloResponse.FromJson);
        var root = Assert.Single(hello.Roots);
        var list = await phone.V3Async(V3Route.List, new V3ListRequest(root.RootItemID).ToJson(), V3ListResponse.FromJson);
        Assert.Equal(["docs", "photo.jpg"], list.Items.Select(i => i.Name).Order());
        var search = await phone.V3Async(V3Route.Search, new V3SearchRequest("txt").ToJson(), V3SearchResponse.FromJson);
        Assert.Equal("readme.txt", Assert.Single(search.Hits).Item.Name);

        Assert.True(_host.RemoveDevice(phone.DeviceID));
        Assert.Equal(401, (await phone.SendAsync("GET", OriginServer.StatusPath)).Status);
        Assert.Equal(401, (await phone.SendAsync("POST", V3Route.Hello.Path(),
            V3Protocol.Encode(new V3HelloRequest(1, "test").ToJson()))).Status);
    }

    [Fact]
    public async Task PairedPhoneCreatesUploadsReplacesDownloadsRenamesAndDeletes()
    {
        await _phone.PairAsync();
        var hello = await _phone.V3Async(V3Route.Hello, new V3HelloRequest(1, "test").ToJson(), V3HelloResponse.FromJson);
        var rootID = hello.Roots[0].RootItemID;

        var folder = await _phone.V3Async(V3Route.Create, new V3CreateRequest(rootID, "new", V3ItemKind.Folder).ToJson(),
            V3MutationEffect.FromJson);
        Assert.True(Directory.Exists(Path.Combine(Root, "new")));
        var note = await _phone.V3Async(V3Route.Create,
            new V3CreateRequest(folder.ItemID, "note.txt", V3ItemKind.File, "note"u8.ToArray()).ToJson(), V3MutationEffect.FromJson);
        Assert.Equal("note", File.ReadAllText(Path.Combine(Root, "new", "note.txt")));
        var changes = await _phone.V3Async(V3Route.Changes, new V3ChangesRequest(hello.Anchor).ToJson(), V3ChangesResponse.FromJson);
        Assert.Equal([folder.ItemID, note.ItemID],
            changes.Changes.Where(c => c.Op == V3ChangeOp.Created).Select(c => c.ItemID));

        // Upload in two chunks, commit, then replace the uploaded file.
        var data = RandomNumberGenerator.GetBytes(OriginWriter.ChunkSize + 1000);
        var uploaded = await UploadAsync(new V3UploadStartRequest(folder.ItemID, "data.bin", data.Length), data);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(Root, "new", "data.bin")));
        var replacement = RandomNumberGenerator.GetBytes(3000);
        var replaced = await UploadAsync(new V3UploadStartRequest(folder.ItemID, "data.bin", replacement.Length,
            uploaded.ItemID, Convert.ToHexStringLower(SHA256.HashData(data))), replacement);
        Assert.Equal((V3ChangeOp.Updated, uploaded.ItemID), (replaced.Op, replaced.ItemID));
        Assert.Equal(replacement, File.ReadAllBytes(Path.Combine(Root, "new", "data.bin")));

        // Content, whole and ranged.
        var content = "/macasnas/v1/files/" + uploaded.ItemID + "/content";
        var whole = await _phone.SendAsync("GET", content, responseType: "application/octet-stream");
        Assert.Equal(200, whole.Status);
        Assert.Equal(replacement, whole.Body);
        var ranged = await _phone.SendAsync("GET", content, responseType: "application/octet-stream", range: "bytes=10-19");
        Assert.Equal((206, "bytes 10-19/3000"), (ranged.Status, ranged.ContentRange));
        Assert.Equal(replacement[10..20], ranged.Body);

        // Rename, then delete into the trash.
        var item = "/macasnas/v1/items/" + note.ItemID;
        var moved = await _phone.SendAsync("PATCH", item,
            JsonWriter.Write(new JObject().Add("parentID", folder.ItemID).Add("name", "renamed.txt")));
        Assert.Equal("moved", JsonRead.Str(Phone.Json(moved.Body), "status"));
        Assert.True(File.Exists(Path.Combine(Root, "new", "renamed.txt")));
        var deleted = await _phone.SendAsync("DELETE", item);
        Assert.Equal(("deleted", IOriginTrash.Trashed), (JsonRead.Str(Phone.Json(deleted.Body), "status"),
            JsonRead.Str(Phone.Json(deleted.Body), "disposition")));
        Assert.False(File.Exists(Path.Combine(Root, "new", "renamed.txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(Root, PortableTrash.FolderName), "renamed.txt", SearchOption.AllDirectories));
    }

    async Task<V3MutationEffect> UploadAsync(V3UploadStartRequest start, byte[] data)
    {
        var session = await _phone.V3Async(V3Route.UploadStart, start.ToJson(), V3UploadStartResponse.FromJson);
        for (int offset = 0; offset < data.Length; offset += session.ChunkSize)
        {
            var chunk = data[offset..Math.Min(data.Length, offset + session.ChunkSize)];
            var received = await _phone.V3Async(V3Route.UploadChunk,
                new V3UploadChunkRequest(session.UploadID, offset, chunk).ToJson(), V3UploadChunkResponse.FromJson);
            Assert.Equal((V3UploadChunkStatus.Accepted, offset + chunk.Length), (received.Status, received.ReceivedBytes));
        }
        return await _phone.V3Async(V3Route.UploadCommit,
            new V3UploadCommitRequest(session.UploadID, Convert.ToHexStringLower(SHA256.HashData(data))).ToJson(),
            V3MutationEffect.FromJson);
    }

    [Fact]
    public async Task TamperedEnvelopeAndReplayedRequestAreRefused()
    {
        await _phone.PairAsync();
        var hello = V3Protocol.Encode(new V3HelloRequest(1, "test").ToJson());
        // A sealed box changed in transit no longer opens, even under a valid signature.
        var tampered = await _phone.SendAsync("POST", V3Route.Hello.Path(), hello, tamper: envelope =>
        {
            var message = DirectTransportCrypto.Decode(envelope, EnvelopeEncoding.Json);
            message.CombinedSealedBox[20] ^= 1;
            return DirectTransportCrypto.Encode(message, EnvelopeEncoding.Json);
        });
        Assert.Equal(426, tampered.Status);

        Assert.Equal(200, (await _phone.SendAsync("GET", OriginServer.StatusPath)).Status);
        var replay = await _phone.ReplayLastAsync();
        Assert.Equal((401, "replayed request\n"), (replay.Status, System.Text.Encoding.UTF8.GetString(replay.Body)));
    }

    [Fact]
    public async Task LowDiskRefusesWritesButServesReads()
    {
        await _host.StopAsync();
        await using var server = await OriginServer.StartAsync(new OriginOptions
        {
            Roots = [new IndexRoot(Root)],
            StateDirectory = Path.Combine(_temp, "state"),
            Port = 0,
            Bind = IPAddress.Loopback,
            Watch = false,
            DiskSpace = new FixedDiskSpace(1024),
        });
        using var phone = new Phone(server.IssueInvitation().QrText);
        await phone.PairAsync();
        var hello = await phone.V3Async(V3Route.Hello, new V3HelloRequest(1, "test").ToJson(), V3HelloResponse.FromJson);
        var error = await Assert.ThrowsAsync<V3Error>(() => phone.V3Async(V3Route.Create,
            new V3CreateRequest(hello.Roots[0].RootItemID, "x", V3ItemKind.Folder).ToJson(), V3MutationEffect.FromJson));
        Assert.Equal(V3ErrorCode.DiskLow, error.Code);
        Assert.False(Directory.Exists(Path.Combine(Root, "x")));
        Assert.True(server.Status().DiskLow);
    }

    sealed class FixedDiskSpace(long free) : IDiskSpace
    {
        public long? FreeBytes(string path) => free;
    }
}
