/*
 * Derives a second P-256 private key from a client key with HKDF-SHA256 over a fixed salt and
 * info. A counter byte from 0 to 15 is appended to the info, and the first output that is a valid
 * scalar is kept along with its counter.
 */
using System.Security.Cryptography;

namespace VelneVel.Protocol.Crypto;

public static class ClientKeys
{
	public static readonly byte[] Salt = "MacAsNas-Direct-Client-Key-Separation-v1"u8.ToArray();
	public static readonly byte[] Info = "MacAsNas-Direct-Client-ECDH-Response-Key"u8.ToArray();

	public static (byte[] PrivateKey, int InfoIndex) AgreementPrivateKey(byte[] clientPrivate)
	{
		if (!P256.IsValidScalar(clientPrivate))
			throw new CryptographicException("invalid client private key");
		for (var i = 0; i <= 15; i++)
		{
			var c = HKDF.DeriveKey(
				HashAlgorithmName.SHA256,
				clientPrivate,
				32,
				Salt,
				[.. Info, (byte)i]
			);
			if (P256.IsValidScalar(c))
				return (c, i);
		}
		throw new CryptographicException("no valid agreement key");
	}

	public static byte[] AgreementPublicKeyRaw(byte[] clientPrivate)
	{
		return P256.PublicKeyRaw(AgreementPrivateKey(clientPrivate).PrivateKey);
	}

	public static byte[][] ResponseKeyCandidates(byte[] clientPrivate)
	{
		// The derived key comes first, followed by the original client key.
		return [AgreementPrivateKey(clientPrivate).PrivateKey, clientPrivate];
	}
}
