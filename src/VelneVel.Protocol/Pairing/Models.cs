/*
 * Converts pairing endpoint kinds to and from the wire strings "lan" and "public". Any kind other
 * than Lan is written as "public", and parsing any other string throws a format exception.
 */
namespace VelneVel.Protocol.Pairing;

public sealed record PairingEndpoint(EndpointKind Kind, string Url)
{
    public string KindRaw => Kind == EndpointKind.Lan ? "lan" : "public";

    public static EndpointKind ParseKind(string raw) => raw switch
    {
        "lan" => EndpointKind.Lan,
        "public" => EndpointKind.Public,
        _ => throw new PairingFormatException("unknown endpoint kind"),
    };
}

public sealed class PairingFormatException(string message) : Exception(message);
