/*
 * Declares the byte-level secret protection contract and the state values reported for relay and
 * UPnP connectivity.
 */
namespace VelneVel.Origin;

public interface ISecretProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] stored);
}

public enum RelayState { Off, Enrolling, Connecting, Connected, Retrying, Failed }
public enum UpnpState { Off, Discovering, Mapped, Unavailable, Failed }
