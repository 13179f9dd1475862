/*
 * Carries the client's protocol number and build string for the hello exchange, round-tripped as
 * clientProtocol and clientBuild.
 */
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.V3;

/// <summary>Version negotiation before the session exists (<c>velnevel.v3.md</c> §6.1).</summary>
public sealed record V3HelloRequest(int ClientProtocol, string ClientBuild)
{
    public JObject ToJson() => new JObject().Add("clientProtocol", ClientProtocol).Add("clientBuild", ClientBuild);

    /// <summary>
    /// The long from JsonRead.Int is cast to int.
    /// </summary>
    public static V3HelloRequest FromJson(JsonElement o) =>
        new((int)JsonRead.Int(o, "clientProtocol"), JsonRead.Str(o, "clientBuild"));
}
