using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace VelneVel.Protocol.Crypto;

public static class P256
{
	private static readonly BigInteger P = Parse("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
	private static readonly BigInteger N = Parse("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");
	private static readonly BigInteger B = Parse("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
	private static readonly BigInteger Gx = Parse("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
	private static readonly BigInteger Gy = Parse("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");

	private static BigInteger Parse(string hex)
	{
		return BigInteger.Parse("0" + hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
	}

	private static BigInteger Mod(BigInteger v, BigInteger m)
	{
		var r = v % m;
		return r.Sign < 0 ? r + m : r;
	}

	private static BigInteger FromBytes(ReadOnlySpan<byte> bytes)
	{
		return new BigInteger(bytes, true, true);
	}

	private static byte[] ToBytes32(BigInteger v)
	{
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
		var y = BigInteger.ModPow(y2, (P + BigInteger.One) / 4, P);
		if (Mod(y * y, P) != y2)
			throw new CryptographicException("point not on curve");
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
			key = RandomNumberGenerator.GetBytes(32);
		} while (!IsValidScalar(key));
		return key;
	}

	// Jacobian-coordinate arithmetic for P-256.
	private static (BigInteger X, BigInteger Y) Multiply(BigInteger k, BigInteger x, BigInteger y)
	{
		var acc = (X: BigInteger.Zero, Y: BigInteger.One, Z: BigInteger.Zero);
		var pt = (X: x, Y: y, Z: BigInteger.One);
		for (var i = (int)k.GetBitLength() - 1; i >= 0; i--)
		{
			acc = Double(acc);
			if (!(k >> i).IsEven)
				acc = Add(acc, pt);
		}
		if (acc.Z.IsZero)
			throw new CryptographicException("point at infinity");
		var zInv = BigInteger.ModPow(acc.Z, P - 2, P);
		var zInv2 = Mod(zInv * zInv, P);
		return (Mod(acc.X * zInv2, P), Mod(acc.Y * zInv2 * zInv, P));
	}

	private static (BigInteger X, BigInteger Y, BigInteger Z) Double((BigInteger X, BigInteger Y, BigInteger Z) p)
	{
		if (p.Z.IsZero || p.Y.IsZero)
			return (BigInteger.Zero, BigInteger.One, BigInteger.Zero);
		var zz = Mod(p.Z * p.Z, P);
		var m = Mod(3 * (p.X - zz) * (p.X + zz), P);
		var yy = Mod(p.Y * p.Y, P);
		var s = Mod(4 * p.X * yy, P);
		var x = Mod(m * m - 2 * s, P);
		var y = Mod(m * (s - x) - 8 * yy * yy, P);
		var z = Mod(2 * p.Y * p.Z, P);
		return (x, y, z);
	}

	private static (BigInteger X, BigInteger Y, BigInteger Z) Add(
		(BigInteger X, BigInteger Y, BigInteger Z) p,
		(BigInteger X, BigInteger Y, BigInteger Z) q
	)
	{
		if (p.Z.IsZero)
			return q;
		if (q.Z.IsZero)
			return p;
		var z1z1 = Mod(p.Z * p.Z, P);
		var z2z2 = Mod(q.Z * q.Z, P);
		var u1 = Mod(p.X * z2z2, P);
		var u2 = Mod(q.X * z1z1, P);
		var s1 = Mod(p.Y * q.Z * z2z2, P);
		var s2 = Mod(q.Y * p.Z * z1z1, P);
		if (u1 == u2)
		{
			if (s1 != s2)
				return (BigInteger.Zero, BigInteger.One, BigInteger.Zero);
			return Double(p);
		}
		var h = Mod(u2 - u1, P);
		var r = Mod(s2 - s1, P);
		var hh = Mod(h * h, P);
		var hhh = Mod(hh * h, P);
		var x = Mod(r * r - hhh - 2 * u1 * hh, P);
		var y = Mod(r * (u1 * hh - x) - s1 * hhh, P);
		var z = Mod(h * p.Z * q.Z, P);
		return (x, y, z);
	}
}
