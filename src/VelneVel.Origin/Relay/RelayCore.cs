/*
 * Two immutable records carry a relayed request and its response as plain data.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text.Json;
#pragma warning disable CS8618
#pragma warning disable CS8625
using VelneVel.Protocol;
using VelneVel.Protocol.V3;
namespace VelneVel.Origin.Relay;
/// <summary>
/// Headers are a dictionary, so each name holds at most one value.
/// </summary>
public sealed record RelayedRequest(string Method, string RawTarget, IReadOnlyDictionary<string,string> Headers, byte[] Body);
/// <summary>
/// Headers are a list of pairs, which keeps their order and allows repeated names.
/// </summary>
public sealed record RelayedResponse(int Status, IReadOnlyList<KeyValuePair<string,string>> Headers, byte[] Body);
#pragma warning restore CS8618, CS8625
