using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace VelneVel.Origin;

/// <summary>How stored secrets are protected: DPAPI for the current user on
/// Windows; elsewhere the bytes pass unchanged and the state files are
/// owner-only (identity.json then says "file-permissions").</summary>
public static class SecretProtector
{
    /// <summary>
    /// Chosen once per process, from the platform.
    /// </summary>
    public static ISecretProtector Current { get; } =
        OperatingSystem.IsWindows() ? new CurrentUserDpapi() : new FilePermissions();

    [SupportedOSPlatform("windows")]
    sealed class CurrentUserDpapi : ISecretProtector
    {
        /// <summary>
        /// With CurrentUser scope, only the same Windows user can unprotect. Secrets copied to
        /// another account fail with CryptographicException.
        /// </summary>
        public byte[] Protect(byte[] plaintext) =>
            ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] stored) =>
            ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
    }

    sealed class FilePermissions : ISecretProtector
    {
        /// <summary>
        /// The bytes are stored as given; only the file modes set by StateDirectory restrict them.
        /// </summary>
        public byte[] Protect(byte[] plaintext) => plaintext;
        public byte[] Unprotect(byte[] stored) => stored;
    }
}
