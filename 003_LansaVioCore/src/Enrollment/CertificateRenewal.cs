using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Enrollment;

/// <summary>
/// Renewal is enrollment under a valid certificate: the request names the sensor and carries a signing request for a new key, and the server answers with a certificate for that key.
/// The configured servers are tried in order, and the renewed certificate's identity, key and chain are verified before it is returned.
/// </summary>
public static class CertificateRenewal
{
    /// <summary>The request path on a server.</summary>
    public const string Path = "/v1/renew";

    /// <summary>The largest request accepted.</summary>
    public const int MaxRequestBytes = 32 * 1024;

    /// <summary>The size of an answer; a certificate and its chain fit inside this.</summary>
    public const int MaxResponseBytes = 64 * 1024;

    /// <summary>The request body: the sensor id and a CSR for a key only this host holds.</summary>
    public static byte[] RequestBody(string sensorId, string csrPem)
    {
        // Ordinal sorted keys give byte-identical bodies for the same input, with csr_pem before
        // sensor_id.
        var body = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["csr_pem"] = csrPem, ["sensor_id"] = sensorId };
        return JsonSerializer.SerializeToUtf8Bytes(body);
    }

    /// <summary>Renews the certificate on the wire, trying the configured servers in order, so a renewal succeeds over any one reachable server.</summary>
    public static async Task<RenewedCertificate> RenewAsync(CorrelationSettings settings, CorrelationTls tls,
        AsymmetricAlgorithm newKey, string userAgent, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(tls);
        ArgumentNullException.ThrowIfNull(newKey);
        ArgumentException.ThrowIfNullOrEmpty(userAgent);
        // Validation runs before indexing, since the loop reads PeerSensorIds by the same index as
        // Endpoints and relies on the two lists lining up.
        settings.Validate();
        // One body is built and signed once, so every server is asked to certify the same new key.
        var body = RequestBody(settings.SensorId, EnrollmentClient.CreateSigningRequest(newKey, settings.SensorId));
        var notOffered = new List<string>();
        Exception? unreachable = null;
        for (var index = 0; index < settings.Endpoints.Count; index++)
        {
            var endpoint = settings.Endpoints[index];
            SensorPortExchange.Exchange answered;
            try
            {
                answered = await SensorPortExchange.RunAsync(endpoint, settings.PeerSensorIds[index], settings.SensorId,
                    tls, "POST", Path, body, userAgent, MaxResponseBytes, Timeout, "renewal", token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or System.Net.Sockets.SocketException
                                                  or System.Security.Authentication.AuthenticationException
                                                  or CorrelationException or TimeoutException)
            {
                // A server that is down is skipped; one that answers wins.
                unreachable ??= exception;
                // Only the first connection failure is kept; its message explains the error if no
                // server answers at all.
                continue;
            }
            // A 404 means the route is absent, so the next server may still renew; it is
            // remembered for the final error.
            if (answered.Status == 404)
            {
                // Old peers that offer bootstrapping but no renewal. Continue to peers that do.
                notOffered.Add(endpoint.Url);
                continue;
            }
            // Any other non-200 answer is a deliberate refusal and ends the loop at once rather
            // than trying further servers, keeping the status and Retry-After.
            if (answered.Status != 200)
            {
                throw new CertificateRenewalException($"the server refused the renewal (HTTP {answered.Status.ToString(CultureInfo.InvariantCulture)}): {ErrorText(answered.Body)}", answered.Status, answered.RetryAfter);
            }
            // The identity the answer claims must equal the pinned peer id of the TLS connection,
            // so an answer relayed from another server is rejected.
            if (!string.Equals(answered.Identity, answered.PeerId, StringComparison.Ordinal))
            {
                throw new CertificateRenewalException("the renewal answer's identity does not match the server certificate");
            }
            return Verify(settings.SensorId, answered.Body, tls, newKey, endpoint.Url, answered.PeerId);
        }
        // Nothing reachable at all is the ordinary infrastructure error, not a refusal to renew.
        if (unreachable is not null)
        {
            throw new CertificateRenewalException($"the LansaVio server could not be reached for renewal: {unreachable.Message}", unreachable);
        }
        // Reached only when every server answered 404, or when there are no endpoints, in which
        // case the list is empty.
        throw new CertificateRenewalException($"no configured peer offers certificate renewal ({string.Join(", ", notOffered)}); renewal needs a LansaVio Server", 404);
    }

    private static RenewedCertificate Verify(string sensorId, byte[] answer, CorrelationTls tls,
        AsymmetricAlgorithm newKey, string peerUrl, string peerId)
    {
        string certificatePem;
        string? license;
        try
        {
            // A missing certificate_pem raises KeyNotFoundException and a non-object root raises
            // InvalidOperationException; both are reported as malformed.
            using var document = JsonDocument.Parse(answer);
            var root = document.RootElement;
            var pem = root.GetProperty("certificate_pem");
            certificatePem = pem.ValueKind == JsonValueKind.String && pem.GetString() is { Length: > 0 } text
                ? text
                : throw new InvalidOperationException("certificate_pem must be a non-empty string");
            license = EnrollmentClient.OptionalText(document.RootElement, "license");
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new CertificateRenewalException("the renewal answer is malformed", exception);
        }
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(certificatePem);
            // The subject must name this sensor, or installing it would change the host's
            // identity.
            if (PeerIdentity.SensorIdFromCertificate(certificate) != sensorId)
            {
                throw new CertificateRenewalException("the renewed certificate carries another sensor identity");
            }
            // The certificate must belong to the key the request was signed with: installing a renewal under another
            // key would strand the host.
            byte[] expectedKey = newKey switch
            {
                ECDsa ecdsa => ecdsa.ExportSubjectPublicKeyInfo(),
                RSA rsa => rsa.ExportSubjectPublicKeyInfo(),
                _ => throw new ArgumentException("the sensor key must be ECDSA or RSA")
            };
            // Comparing whole SubjectPublicKeyInfo bytes checks algorithm, parameters and key in a
            // single step.
            if (!certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(expectedKey))
            {
                throw new CertificateRenewalException("the renewed certificate does not carry the new key");
            }
            // The certificate serves as both client and server in peer TLS, so it must chain to
            // the configured CA in both roles.
            if (!tls.Trusts(certificate, true) || !tls.Trusts(certificate, false))
            {
                throw new CertificateRenewalException("the renewed certificate does not chain to the configured CA for both TLS roles");
            }
            DateTime notAfter = certificate.NotAfter;
            // NotAfter is local time; converting to UTC before a zero offset gives a correct
            // absolute expiry, for example 23:00 at +02:00 becomes 21:00Z.
            DateTimeOffset expires = new(notAfter.ToUniversalTime(), TimeSpan.Zero);
            return new RenewedCertificate(certificate.ExportCertificatePem(), expires, peerUrl, peerId) { License = license };
        }
        catch (Exception exception) when (exception is CryptographicException or CorrelationException or ArgumentException)
        {
            // Only crypto, identity and key-type errors are wrapped; renewal exceptions thrown
            // above pass through unchanged.
            throw new CertificateRenewalException("the renewal answer failed verification: " + exception.Message, exception);
        }
    }

    /// <summary>The text of a refusal, whose body is a tagged error when the server speaks the protocol.</summary>
    private static string ErrorText(byte[] answer) => SensorPortExchange.ErrorText(answer);

    /// <summary>How long one renewal exchange with a server may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
}
