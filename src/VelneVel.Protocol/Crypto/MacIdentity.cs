namespace VelneVel.Protocol.Crypto;

/// <summary>Identity derived from a public key.</summary>
public static class MacIdentity
{
    /// Hex of the first 16 bytes of the key's SHA-256 hash.
    public static string KeyID(ReadOnlySpan<byte> publicKeyRaw)
        => Enc.Hex(Enc.Sha256(publicKeyRaw)[..16]);
}
