using System;
using VelneVel.Protocol;
using VelneVel.Protocol.V3;
using VelneVel.Index;

namespace VelneVel.Origin;

/// <summary>V3 dispatcher: route, decode, write, domain errors.</summary>
public sealed class V3Dispatcher {
  ItemIndex itemIndex;
  OriginWriter originWriter;
  public V3Dispatcher(ItemIndex index, OriginWriter writer) { itemIndex = index; originWriter = writer; }

  /// <summary>
  /// Every failure becomes an error response and nothing is rethrown. While disk is low, only read
  /// routes run, and a write is refused before its body is decoded.
  /// </summary>
  public byte[] Respond(V3Route route, byte[] body, string deviceID = "", bool diskLow = false) {
    try {
      if (diskLow && !V3Routes.IsRead(route))
        throw new V3Error(V3ErrorCode.DiskLow);
      // The "in use" condition from the writer keeps its own error. Any other unexpected exception
      // becomes InternalError.
      return Route(route, body, deviceID);
    }
    catch (V3Error e) { return V3Response.Error(e); }
    catch (Exception e) { return V3Response.Error(OriginWriter.IsInUse(e) ? OriginWriter.InUse() : new V3Error(V3ErrorCode.InternalError)); }
  }

  byte[] Route(V3Route route, byte[] body, string deviceID) {
    V3Limits limits = itemIndex.Options.Limits;
    switch (route) {
      case V3Route.Hello:
        V3RequestRules.CheckHello(V3Protocol.DecodeRequest(body, V3HelloRequest.FromJson));
        return V3Response.Result(itemIndex.Hello().ToJson());
      case V3Route.List: {
        var r = V3Protocol.DecodeRequest(body, V3ListRequest.FromJson);
        V3RequestRules.Check(r, limits);
        return V3Response.Result(itemIndex.List(r, limits.ResponsePlaintextMaxBytes).ToJson());
      }
      case V3Route.Items: {
        var r = V3Protocol.DecodeRequest(body, V3ItemsRequest.FromJson);
        V3RequestRules.Check(r, limits);
        return V3Response.Result(itemIndex.Items(r, limits.ResponsePlaintextMaxBytes).ToJson());
      }
      case V3Route.Changes: {
        var r = V3Protocol.DecodeRequest(body, V3ChangesRequest.FromJson);
        V3RequestRules.Check(r, limits);
        return V3Response.Result(itemIndex.Changes(r, limits.ResponsePlaintextMaxBytes).ToJson());
      }
      case V3Route.Revalidate: {
        var r = V3Protocol.DecodeRequest(body, V3RevalidateRequest.FromJson);
        V3RequestRules.Check(r, limits);
        // Revalidate is the only read route that gets no response-size cap.
        return V3Response.Result(itemIndex.Revalidate(r).ToJson());
      }
      case V3Route.Search: {
        var r = V3Protocol.DecodeRequest(body, V3SearchRequest.FromJson);
        V3RequestRules.Check(r, limits);
        return V3Response.Result(itemIndex.Search(r, limits.ResponsePlaintextMaxBytes).ToJson());
      }
      case V3Route.Create: {
        var r = V3Protocol.DecodeRequest(body, V3CreateRequest.FromJson);
        V3RequestRules.Check(r, limits);
        return V3Response.Result(originWriter.Create(r).ToJson());
      }
      case V3Route.UploadStart: {
        var r = V3Protocol.DecodeRequest(body, V3UploadStartRequest.FromJson);
        // Upload start and commit rules take no limits. Chunks are checked against the writer's
        // fixed chunk size instead.
        V3RequestRules.Check(r);
        return V3Response.Result(originWriter.StartUpload(r, deviceID).ToJson());
      }
      case V3Route.UploadChunk: {
        var r = V3Protocol.DecodeRequest(body, V3UploadChunkRequest.FromJson);
        V3UploadRules.Check(r, OriginWriter.ChunkSize);
        return V3Response.Result(originWriter.ReceiveChunk(r, deviceID).ToJson());
      }
      // Any route without a case of its own lands here and is decoded as an upload commit.
      default: {
        var r = V3Protocol.DecodeRequest(body, V3UploadCommitRequest.FromJson);
        V3UploadRules.Check(r);
        return V3Response.Result(originWriter.CommitUpload(r, deviceID).ToJson());
      }
    }
  }
}
