/*
 * Marks an endpoint as Lan or Public; by declaration order Lan is 0 and Public is 1.
 */
namespace VelneVel.Protocol.Pairing;

public enum EndpointKind
{
	Lan,
	Public,
}
