/*
 * Loads the origin's long-lived identity from the state directory, or creates it on first use. The
 * identity holds a device ID, a display name, two P-256 private keys and a self-signed TLS
 * certificate. Private keys and the PFX bytes go through the ISecretProtector before reaching
 * disk, and are unprotected on load. The identity JSON is rewritten on every load, while the
 * certificate file is written only when first created. Public keys, the key ID and the certificate
 * hash are recomputed from the stored private data on each property read.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using VelneVel.Protocol;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;

namespace VelneVel.Origin;

/// <summary>
/// Origin の恒久的な身元: 機器 ID、2 組の鍵、自己署名の TLS 証明書。
/// 秘密鍵と証明書は保護してから保存する。
/// </summary>
public sealed class OriginIdentity
{
    const string IdentityFile = "identity.json";
    const string CertificateFile = "tls-identity.pfx.protected";

    public required string DeviceID { get; init; }
    public required string DisplayName { get; init; }
    /// <summary>鍵合意の P-256 鍵。</summary>
    public required byte[] AgreementPrivateKey { get; init; }
    /// <summary>身元の P-256 鍵（鍵 ID は <see cref="MacIdentity"/> で作る）。</summary>
    public required byte[] IdentityPrivateKey { get; init; }
    public required X509Certificate2 Certificate { get; init; }

    /// <summary>
    /// Derived on each access; nothing is cached.
    /// </summary>
    public byte[] AgreementPublicKey => P256.PublicKeyRaw(AgreementPrivateKey);
    public byte[] IdentityPublicKey => P256.PublicKeyRaw(IdentityPrivateKey);
    public string IdentityKeyID => MacIdentity.KeyID(IdentityPublicKey);
    /// <summary>
    /// SHA-256 over the certificate's DER bytes.
    /// </summary>
    public byte[] CertificateSha256 => SHA256.HashData(Certificate.RawData);
    public string CertificateSha256Hex => Enc.Hex(CertificateSha256);

    /// <summary>
    /// 保存済みの身元を読む。無ければ作って<i>まず</i>ファイルに置いてから使う
    /// （起動の途中で死んでも、次の起動で同じ身元に戻れるように）。
    /// </summary>
    public static OriginIdentity LoadOrCreate(StateDirectory state, ISecretProtector protector,
                                              string? displayName = null)
    {
        string identityPath = state.File(IdentityFile);
        string deviceID;
        string name;
        byte[] agreementKey, identityKey;
        if (File.Exists(identityPath))
        {
            var o = JsonRead.Object(JsonRead.Parse(File.ReadAllBytes(identityPath)));
            deviceID = JsonRead.Str(o, "deviceID");
            // An explicit displayName overrides the stored name and is saved below, so passing one
            // renames the origin for later loads.
            name = displayName ?? JsonRead.Str(o, "displayName");
            agreementKey = protector.Unprotect(JsonRead.Data(o, "agreementPrivateKey"));
            identityKey = protector.Unprotect(JsonRead.Data(o, "identityPrivateKey"));
            // Stored keys that are not valid P-256 scalars abort loading rather than being
            // regenerated, so a damaged file never silently changes the identity.
            if (!P256.IsValidScalar(agreementKey) || !P256.IsValidScalar(identityKey))
                throw new InvalidOperationException("stored origin keys are invalid");
        }
        else
        {
            // Twelve random bytes give "pc-" followed by 24 lowercase hex characters.
            deviceID = "pc-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            name = displayName ?? Environment.MachineName;
            agreementKey = P256.NewPrivateKey();
            identityKey = P256.NewPrivateKey();
        }
        // 再起動を跨いで同じ文字列になるように丸めてから保存する
        name = PairingInvitation.TruncateUtf8(name, PairingInvitation.MaximumDisplayNameBytes);
        // Runs on every call, loads included. The "protection" value is only a label chosen by
        // platform; nothing here reads it back.
        state.WriteAtomic(IdentityFile, JsonWriter.Write(new JObject()
            .Add("schemaVersion", 1L)
            .Add("deviceID", deviceID)
            .Add("displayName", name)
            .Add("agreementPrivateKey", Enc.Base64(protector.Protect(agreementKey)))
            .Add("identityPrivateKey", Enc.Base64(protector.Protect(identityKey)))
            .Add("protection", OperatingSystem.IsWindows() ? "dpapi-current-user" : "file-permissions")));

        // Handled independently of the identity file. If the identity exists but this file does
        // not, a new certificate is made for the same device ID, which changes CertificateSha256
        // while the keys stay the same.
        string tlsPath = state.File(CertificateFile);
        X509Certificate2 cert;
        if (File.Exists(tlsPath))
        {
            cert = X509CertificateLoader.LoadPkcs12(protector.Unprotect(File.ReadAllBytes(tlsPath)),
                password: null, keyStorageFlags: X509KeyStorageFlags.Exportable);
        }
        else
        {
            byte[] pfx = CreateCertificatePfx(deviceID);
            state.WriteAtomic(CertificateFile, protector.Protect(pfx));
            // Loaded from the in-memory PFX rather than reading the protected file back.
            // Exportable lets the private key be exported again later.
            cert = X509CertificateLoader.LoadPkcs12(pfx, password: null,
                keyStorageFlags: X509KeyStorageFlags.Exportable);
        }
        return new OriginIdentity
        {
            DeviceID = deviceID,
            DisplayName = name,
            AgreementPrivateKey = agreementKey,
            IdentityPrivateKey = identityKey,
            Certificate = cert,
        };
    }

    /// <summary>
    /// 自己署名の TLS 証明書（P-256、有効期間 10 年）を PFX で返す。
    /// </summary>
    public static byte[] CreateCertificatePfx(string deviceID)
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN=VelneVel {deviceID}", ecdsa, HashAlgorithmName.SHA256);
        // Marked as not a certificate authority, with the key usable only for digital signatures.
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(certificateAuthority: false, hasPathLengthConstraint: false,
                                              pathLengthConstraint: 0, critical: true));
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        // 1.3.6.1.5.5.7.3.1 is the TLS server authentication extended key usage.
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: false));
        var san = new SubjectAlternativeNameBuilder();
        // localhost is the only subject alternative name; no IP addresses are added.
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build(critical: false));

        var notBefore = DateTimeOffset.UtcNow.AddMinutes(-5); // 時刻のゆらぎよけ
        // Valid from five minutes before now until ten years after that start.
        using var cert = request.CreateSelfSigned(notBefore, notBefore.AddYears(10));
        // Exported without a password; the key and certificate objects are disposed once the bytes
        // are returned.
        return cert.Export(X509ContentType.Pfx);
    }
}
