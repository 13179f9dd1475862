/*
 * Names the two envelope serializations; by declaration order Json is 0 and Binary is 1.
 */
namespace VelneVel.Protocol.Crypto;

public enum EnvelopeEncoding
{
	Json,
	Binary,
}
