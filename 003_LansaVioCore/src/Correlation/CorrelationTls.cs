using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Protocol;
using LansaVio.Core.Upgrade;

namespace LansaVio.Core.Correlation;

/// <summary>
/// The pinned mutual-TLS posture and a sensor's own certificate/CA set:
/// TLS >= 1.2 with both certificate chains built to the
/// configured CA; the peer's SAN identity is enforced separately.
/// </summary>
public sealed class CorrelationTls : IDisposable
{
    public const SslProtocols Protocols = SslProtocols.Tls12 | SslProtocols.Tls13;
    private static readonly Oid ServerAuthentication =
        new("1.3.6.1.5.5.7.3.1", "Server Authentication");
    private static readonly Oid ClientAuthentication =
        new("1.3.6.1.5.5.7.3.2", "Client Authentication");

    private CorrelationTls(X509Certificate2Collection anchors, X509Certificate2 certificate)
    {
        Anchors = anchors;
        this.certificate = certificate;
    }

    public X509Certificate2Collection Anchors { get; }

    private readonly object gate = new();
    private readonly List<X509Certificate2> retired = new();
    private X509Certificate2 certificate;

    public X509Certificate2 Certificate => Volatile.Read(ref certificate);

    /// <summary>
    /// Atomically installs a newly signed local certificate:
    /// new handshakes use it at once while the old one stays usable for
    /// handshakes already in flight. A certificate that does not chain to both
    /// local TLS roles under the configured CA or carries another identity is
    /// refused.
    /// </summary>
    public void ReloadCertificate(string certificateFile, string keyFile)
    {
        X509Certificate2 replacement = Usable(X509Certificate2.CreateFromPemFile(
            certificateFile, keyFile), owned: true);
        try
        {
            // The identity is compared with the one in the current certificate, so a reload cannot
            // change which sensor this host claims to be.
            if (PeerIdentity.SensorIdFromCertificate(replacement)
                != AegisUpgrade.SensorIdOrAegis(Certificate, out _))
                throw new CorrelationException(
                    "the new certificate carries another sensor identity");
            // Both EKUs are required because the same certificate serves as server certificate for
            // the listener and client certificate for the agent.
            if (!Trusts(replacement, clientRole: true) || !Trusts(replacement, clientRole: false))
                throw new CorrelationException(
                    "the new certificate does not chain to the configured CA for both TLS roles");
        }
        catch
        {
            // The replacement is disposed only on refusal; once installed, this instance owns it.
            replacement.Dispose();
            throw;
        }
        lock (gate)
        {
            // Kept until Dispose: an in-flight TLS operation may still
            // reference it.
            retired.Add(certificate);
            // Volatile write pairs with the read in Certificate, so option builders on other
            // threads see the fully built replacement.
            Volatile.Write(ref certificate, replacement);
        }
    }

    /// <summary>Loads the anchors file (one or many certificates) and one PEM pair.</summary>
    public static CorrelationTls Load(string caFile, string certificateFile, string keyFile)
    {
        X509Certificate2Collection anchors = new();
        anchors.ImportFromPemFile(caFile);
        if (anchors.Count == 0)
            throw new CorrelationException("correlation CA file holds no certificate");
        X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(
            certificateFile, keyFile);
        return new CorrelationTls(anchors, Usable(certificate, owned: true));
    }

    public static CorrelationTls Create(X509Certificate2Collection anchors, X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        ArgumentNullException.ThrowIfNull(certificate);
        if (anchors.Count == 0)
            throw new CorrelationException("correlation CA set is empty");
        X509Certificate2Collection owned = new();
        // Anchors are copied from raw data so Dispose may release them without touching the
        // caller's collection.
        foreach (X509Certificate2 anchor in anchors)
            owned.Add(X509CertificateLoader.LoadCertificate(anchor.RawData));
        // A borrowed certificate is never disposed here; Usable copies it.
        return new CorrelationTls(owned, Usable(certificate, owned: false));
    }

    /// <summary>True when the certificate chains to the configured CA set with the role's EKU.</summary>
    public bool Trusts(X509Certificate2 certificate, bool clientRole)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        using X509Chain chain = new();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(Anchors);
        // Revocation is not checked; trust rests only on the configured anchors and the EKU.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ApplicationPolicy.Add(clientRole ? ClientAuthentication : ServerAuthentication);
        return chain.Build(certificate);
    }

    public SslClientAuthenticationOptions ClientOptions(string targetHost) => new()
    {
        TargetHost = targetHost,
        ClientCertificates = [Certificate],
        LocalCertificateSelectionCallback = (_, _, _, _, _) => Certificate,
        EnabledSslProtocols = Protocols,
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
            certificate != null
            && (errors & (SslPolicyErrors.RemoteCertificateNotAvailable
                | SslPolicyErrors.RemoteCertificateNameMismatch)) == 0
            && Trusts(AsCertificate2(certificate), clientRole: false),
    };

    /// <summary>
    /// The listener's side: a client certificate is required and must chain to the CA in the client role; one
    /// signed with MD5 or SHA-1 is refused unless <paramref name="allowWeakHash"/>.
    /// </summary>
    public SslServerAuthenticationOptions ServerOptions(bool allowWeakHash = false) => new()
    {
        ServerCertificate = Certificate,
        ClientCertificateRequired = true,
        EnabledSslProtocols = Protocols,
        CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
        RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
            certificate != null
            && (errors & SslPolicyErrors.RemoteCertificateNotAvailable) == 0
            && Trusts(AsCertificate2(certificate), clientRole: true)
            && (allowWeakHash || !WeakSignatures.Contains(AsCertificate2(certificate).SignatureAlgorithm.Value ?? "")),
    };

    // md5WithRSAEncryption, sha1WithRSAEncryption, ecdsa-with-SHA1 and dsa-with-sha1.
    private static readonly HashSet<string> WeakSignatures = new(StringComparer.Ordinal)
    {
        "1.2.840.113549.1.1.4", "1.2.840.113549.1.1.5", "1.2.840.10045.4.1", "1.2.840.10040.4.3",
    };

    public static X509Certificate2 AsCertificate2(X509Certificate certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return certificate as X509Certificate2
            ?? X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
    }

    public void Dispose()
    {
        lock (gate)
        {
            certificate.Dispose();
            foreach (X509Certificate2 old in retired)
                old.Dispose();
            retired.Clear();
        }
        // Anchors are disposed outside the lock since they are never replaced.
        foreach (X509Certificate2 anchor in Anchors)
            anchor.Dispose();
    }

    /// <summary>
    /// On Windows a freshly imported private key may not be readable by
    /// Schannel at handshake; the PFX round trip re-imports it with a
    /// persisted key reference. Elsewhere an owned certificate is returned
    /// untouched and a borrowed one is copied with an ephemeral key.
    /// </summary>
    private static X509Certificate2 Usable(X509Certificate2 certificate, bool owned)
    {
        if (!certificate.HasPrivateKey)
            throw new CorrelationException("correlation certificate has no private key");
        if (!OperatingSystem.IsWindows() && owned)
            return certificate;
        byte[] pfx = certificate.Export(X509ContentType.Pfx);
        try
        {
            if (!OperatingSystem.IsWindows())
                return X509CertificateLoader.LoadPkcs12(pfx, null,
                    X509KeyStorageFlags.EphemeralKeySet);
            // The default key store is tried first; when that import fails
            // the key is placed in the machine key store.
            try
            {
                return X509CertificateLoader.LoadPkcs12(pfx, null,
                    X509KeyStorageFlags.DefaultKeySet);
            }
            catch (CryptographicException)
            {
                return X509CertificateLoader.LoadPkcs12(pfx, null,
                    X509KeyStorageFlags.MachineKeySet);
            }
        }
        finally
        {
            // The exported PFX holds the private key unencrypted, so it is wiped whatever the
            // outcome.
            CryptographicOperations.ZeroMemory(pfx);
            // An owned input is always replaced by the re-imported copy, so it is released here.
            if (owned)
                certificate.Dispose();
        }
    }
}
