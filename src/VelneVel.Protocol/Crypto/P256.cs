/*
 * Provides P-256 helpers that check scalars and points with BigInteger arithmetic and convert
 * between raw 64-byte x‖y, 65-byte 0x04-prefixed and 33-byte compressed points. It also wraps the
 * platform ECDH and ECDsa classes. Public keys reach those classes only through
 * NormalizePublicKey, which rejects points off the curve, and private scalars only through
 * PublicKeyRaw, which rejects scalars outside 1 to N−1. Shared secrets and SHA-256 DER signatures
 * are built on these wrappers.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace VelneVel.Protocol.Crypto;

public static class P256
{
	private static readonly BigInteger P = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
	private static readonly BigInteger N = Parse("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
	private static readonly BigInteger B = Parse("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");

	private static BigInteger Parse(string hex)
	{
		// The leading zero stops HexNumber parsing from reading a first digit of 8 or above as a
		// negative two's-complement value.
		return BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}

	private static BigInteger Mod(BigInteger v, BigInteger m)
	{
		// C# % keeps the dividend's sign, so -5 % 7 gives -5, and adding 7 gives 2.
		var r = v % m;
		return r.Sign < 0 ? r + m : r;
	}

	private static BigInteger FromBytes(ReadOnlySpan<byte> bytes)
	{
		return new BigInteger(bytes, true, true);
	}

	private static byte[] ToBytes32(BigInteger v)
	{
		// Unsigned big-endian bytes drop leading zeros, so a 31-byte value is left-padded with one
		// zero byte.
		var bytes = v.ToByteArray(true, true);
		if (bytes.Length > 32)
			throw new CryptographicException("value too large");
		var result = new byte[32];
		bytes.CopyTo(result, 32 - bytes.Length);
		return result;
	}

	public static bool IsValidScalar(ReadOnlySpan<byte> d)
	{
		if (d.Length != 32)
			return false;
		var v = FromBytes(d);
		return v > BigInteger.Zero && v < N;
	}

	public static bool IsOnCurve(ReadOnlySpan<byte> raw64)
	{
		if (raw64.Length != 64)
			return false;
		var x = FromBytes(raw64[..32]);
		var y = FromBytes(raw64[32..]);
		// Coordinates at or above P are rejected so that each point has one encoding; the check
		// then tests y² = x³ − 3x + B mod P.
		if (x >= P || y >= P)
			return false;
		return Mod(y * y - (x * x * x - 3 * x + B), P).IsZero;
	}

	public static byte[] PublicKeyRaw(ReadOnlySpan<byte> privateScalar)
	{
		if (!IsValidScalar(privateScalar))
			throw new CryptographicException("invalid P-256 private key");
		// The platform derives the point in constant time.
		using var key = ECDiffieHellman.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, D = privateScalar.ToArray() });
		var q = key.ExportParameters(false).Q;
		return [.. q.X!, .. q.Y!];
	}

	public static byte[] X963(ReadOnlySpan<byte> raw64)
	{
		return [4, .. raw64];
	}

	public static byte[] Compressed(ReadOnlySpan<byte> raw64)
	{
		// The prefix is 2 for an even y and 3 for an odd y, taken from the low bit of y's last
		// big-endian byte.
		return [(byte)((raw64[63] & 1) == 1 ? 3 : 2), .. raw64[..32]];
	}

	public static byte[] Decompress(ReadOnlySpan<byte> compressed)
	{
		if (compressed.Length != 33 || (compressed[0] != 2 && compressed[0] != 3))
			throw new CryptographicException("not a compressed point");
		var x = FromBytes(compressed[1..]);
		if (x >= P)
			throw new CryptographicException("x out of range");
		var y2 = Mod(x * x * x - 3 * x + B, P);
		// Because P leaves remainder 3 mod 4, raising y2 to the power (P+1)/4 gives a square root
		// whenever one exists; the next check catches x values that have none.
		var y = BigInteger.ModPow(y2, (P + BigInteger.One) / 4, P);
		if (Mod(y * y, P) != y2)
			throw new CryptographicException("point not on curve");
		// P is odd, so P − y is the other root with the opposite parity. For example, prefix 3
		// with an even root takes P − y.
		if (y % 2 != (compressed[0] & 1))
			y = P - y;
		return [.. ToBytes32(x), .. ToBytes32(y)];
	}

	public static byte[] NormalizePublicKey(ReadOnlySpan<byte> key, bool allowCompressed = false)
	{
		byte[] raw;
		switch (key.Length)
		{
			case 64:
				raw = key.ToArray();
				break;
			// A 65-byte key with any other first byte, or a 33-byte key when allowCompressed is
			// false, falls to the default case and throws.
			case 65 when key[0] == 4:
				raw = key[1..].ToArray();
				break;
			case 33 when allowCompressed:
				raw = Decompress(key);
				break;
			default:
				throw new CryptographicException("invalid P-256 public key length");
		}
		if (!IsOnCurve(raw))
			throw new CryptographicException("P-256 public key not on the curve");
		return raw;
	}

	public static bool IsValidPublicKey(ReadOnlySpan<byte> key)
	{
		// With the default allowCompressed, a 33-byte compressed key returns false here.
		try
		{
			NormalizePublicKey(key);
			return true;
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	private static ECParameters Parameters(ReadOnlySpan<byte> raw64, byte[]? d)
	{
		return new ECParameters
		{
			Curve = ECCurve.NamedCurves.nistP256,
			Q = new ECPoint { X = raw64[..32].ToArray(), Y = raw64[32..].ToArray() },
			D = d,
		};
	}

	public static ECDiffieHellman EcdhPrivate(ReadOnlySpan<byte> scalar)
	{
		// The public point is derived first so the platform gets both Q and D; this step also
		// validates the scalar.
		return ECDiffieHellman.Create(Parameters(PublicKeyRaw(scalar), scalar.ToArray()));
	}

	public static ECDiffieHellman EcdhPublic(ReadOnlySpan<byte> publicKey)
	{
		return ECDiffieHellman.Create(Parameters(NormalizePublicKey(publicKey), null));
	}

	public static ECDsa EcdsaPrivate(ReadOnlySpan<byte> scalar)
	{
		return ECDsa.Create(Parameters(PublicKeyRaw(scalar), scalar.ToArray()));
	}

	public static ECDsa EcdsaPublic(ReadOnlySpan<byte> publicKey)
	{
		return ECDsa.Create(Parameters(NormalizePublicKey(publicKey), null));
	}

	public static byte[] SharedSecret(ReadOnlySpan<byte> privateScalar, ReadOnlySpan<byte> peerPublicKey)
	{
		using var mine = EcdhPrivate(privateScalar);
		using var peer = EcdhPublic(peerPublicKey);
		return mine.DeriveRawSecretAgreement(peer.PublicKey);
	}

	public static byte[] SignDer(ReadOnlySpan<byte> privateScalar, ReadOnlySpan<byte> message)
	{
		using var ecdsa = EcdsaPrivate(privateScalar);
		return ecdsa.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
	}

	public static bool VerifyDer(ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> derSignature)
	{
		try
		{
			using var ecdsa = EcdsaPublic(publicKey);
			return ecdsa.VerifyData(
				message,
				derSignature,
				HashAlgorithmName.SHA256,
				DSASignatureFormat.Rfc3279DerSequence
			);
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	public static byte[] NewPrivateKey()
	{
		byte[] key;
		do
		{
			// Draws that are zero or at least N are discarded and drawn again.
			key = RandomNumberGenerator.GetBytes(32);
		} while (!IsValidScalar(key));
		return key;
	}
}
