using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Enrollment;

/// <summary>
/// Collects the certificates for a new sensor over the server's one-shot
/// <c>/api/enroll</c> endpoint. The sensor is the key's only home: the private key
/// stays with the caller and leaves this class solely as a PKCS#10 signing request.
/// </summary>
/// <remarks>
/// The endpoint runs on the server's listening port under plain TLS without client
/// authentication - the sensor has no certificate yet. The matching protection is
/// manual instead: the sensor receives the server fingerprint over an out-of-band
/// channel, sends it here, and the handshake is rejected - before any HTTP byte
/// leaves, because the fingerprint is checked while the certificate is observed and
/// the request waits until the check has happened - when the presented certificate
/// does not hash to it. Against an impostor the code therefore never leaves the
/// client, which is the whole point of the exchange.
/// </remarks>
public sealed class EnrollmentClient
{
    /// <summary>The request path; the only one the server routes.</summary>
    public const string EnrollPath = "/api/enroll";

    /// <summary>
    /// The room an enrollment answer may ever need - identity, server certificate,
    /// CA. Far above that, so a runaway server stream cannot make the client
    /// buffer an unbounded body.
    /// </summary>
    public const int MaxResponseBytes = 64 * 1024;

    // The extended key usages the returned certificates are checked for.
    private static readonly Oid ClientAuthentication = new("1.3.6.1.5.5.7.3.2", "Client Authentication");
    private static readonly Oid ServerAuthentication = new("1.3.6.1.5.5.7.3.1", "Server Authentication");

    private readonly Uri server;
    private readonly string pin;
    private readonly TimeSpan timeout;

    /// <param name="server">
    /// The listener's base address. Must be an absolute https URL; the client
    /// always posts to <see cref="EnrollPath"/> relative to it.
    /// </param>
    /// <param name="pinnedFingerprint">
    /// The listener's certificate fingerprint, as delivered out of band.
    /// </param>
    public EnrollmentClient(
        Uri server,
        string pinnedFingerprint,
        TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        // IsAbsoluteUri is tested after Scheme, but Scheme throws on a relative Uri, so a relative
        // address surfaces as InvalidOperationException rather than this ArgumentException.
        if (server.Scheme != Uri.UriSchemeHttps || !server.IsAbsoluteUri)
        {
            throw new ArgumentException(
                "the enrollment server URL must be an absolute https URL");
        }
        this.server = server;
        // The pin is normalised once here, so the handshake callback can compare with a plain
        // ordinal string match.
        this.pin = NormalizeFingerprint(pinnedFingerprint);
        this.timeout = timeout ?? TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// The fingerprint of a certificate in the listener's one manual-trust form:
    /// <c>sha256:</c> followed by the hex digest of its DER form.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        // RawData is the DER encoding, so the same certificate always yields the same 71-character
        // string: 7 for the prefix plus 64 hex digits.
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
    }

    /// <summary>
    /// Normalises a fingerprint to the canonical form - <c>sha256:</c> plus
    /// lower-case hex, no separators - or rejects it. Accepts the optional
    /// <c>sha256:</c> prefix and ":" separators between the byte pairs.
    /// </summary>
    public static string NormalizeFingerprint(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var text = value.Trim();
        if (text.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            text = text["sha256:".Length..];
        }
        // Separators are stripped before the length check, so "AB:CD:..." with 32 pairs and 31
        // colons becomes 64 digits and passes.
        text = text.Replace(":", "", StringComparison.Ordinal)
            .ToLowerInvariant();
        // A SHA-256 digest is 32 bytes, which is 64 hex digits; anything shorter or longer cannot
        // match any certificate.
        if (text.Length != 64 || !IsHex(text))
        {
            throw new ArgumentException(
                "the server fingerprint must be sha256: followed by 64 hex digits");
        }
        return "sha256:" + text;
    }

    /// <summary>
    /// The PKCS#10 signing request for a sensor - the only thing of this identity
    /// that leaves the machine. The subject carries the sensor identity, and
    /// 127.0.0.1 plus the <c>urn:lansavio:sensor:</c> URI are SANs.
    /// </summary>
    public static string CreateSigningRequest(AsymmetricAlgorithm key, string sensorId)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The identity is validated before it is spliced into the subject and the URN, so an
        // unchecked value never reaches the request.
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        CertificateRequest request = key switch
        {
            ECDsa ec => new CertificateRequest(
                "CN=" + sensorId, ec, HashAlgorithmName.SHA256),
            RSA rsa => new CertificateRequest(
                "CN=" + sensorId, rsa, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1),
            _ => throw new ArgumentException(
                "the sensor key must be ECDSA or RSA"),
        };
        var sans = new SubjectAlternativeNameBuilder();
        // The loopback address and the sensor URN go in as SANs; whether the CA keeps them is
        // checked nowhere here.
        sans.AddIpAddress(IPAddress.Loopback);
        sans.AddUri(new Uri("urn:lansavio:sensor:" + sensorId));
        request.CertificateExtensions.Add(sans.Build(critical: false));
        return request.CreateSigningRequestPem();
    }

    /// <summary>
    /// Enrolls with the caller's key: builds the signing request, posts it, and
    /// returns the material. The caller owns <paramref name="key"/> and keeps it -
    /// it becomes the sensor's client key.
    /// </summary>
    public async Task<EnrollmentResult> EnrollAsync(
        string sensorId,
        string code,
        AsymmetricAlgorithm key,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(key);
        var result = await EnrollAsync(
            sensorId, code, CreateSigningRequest(key, sensorId), token)
            .ConfigureAwait(false);
        // The issued certificate must carry this exact key, so a valid answer for some other
        // request is still refused.
        using var issued = X509Certificate2.CreateFromPem(result.CertificatePem);
        byte[] ours = key switch
        {
            ECDsa ec => ec.ExportSubjectPublicKeyInfo(),
            RSA rsa => rsa.ExportSubjectPublicKeyInfo(),
            _ => throw new ArgumentException("the sensor key must be ECDSA or RSA"),
        };
        // The comparison is over the whole SubjectPublicKeyInfo bytes, so it covers the algorithm
        // parameters as well as the key value.
        if (!issued.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(ours))
        {
            throw new EnrollmentException(
                "the issued certificate does not carry this sensor's key");
        }
        return result;
    }

    /// <summary>Enrolls with a PKCS#10 request for a key the caller keeps.</summary>
    public async Task<EnrollmentResult> EnrollAsync(
        string sensorId,
        string code,
        string csrPem,
        CancellationToken token)
    {
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        ArgumentException.ThrowIfNullOrEmpty(code);
        ArgumentException.ThrowIfNullOrEmpty(csrPem);

        // Both flags are written by the validation callback during the handshake and read only
        // after PostAsync returns or throws.
        byte[]? observed = null;
        var rejected = false;
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                // Revocation is meaningless against a listener with no OCSP
                // endpoint and 24h certificates.
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    if (certificate is null)
                    {
                        return false;
                    }
                    byte[] data = certificate.GetRawCertData();
                    var matches = string.Equals(
                        "sha256:" + Convert.ToHexStringLower(SHA256.HashData(data)),
                        pin, StringComparison.Ordinal);
                    if (matches)
                    {
                        // Only a certificate that matched the pin is kept; Verify later chains
                        // exactly these bytes.
                        observed = data;
                        return true;
                    }
                    // This marks a fingerprint mismatch, so the catch below can tell it apart from
                    // other handshake failures.
                    rejected = true;
                    return false;
                },
            },
        };
        try
        {
            // The handler is disposed in the finally block, so the client is told not to dispose
            // it too.
            using var client = new HttpClient(handler, disposeHandler: false)
            {
                Timeout = timeout,
                MaxResponseContentBufferSize = MaxResponseBytes,
            };
            // A sorted dictionary fixes the key order of the JSON body, whatever order the entries
            // are written in.
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(
                new SortedDictionary<string, string>(StringComparer.Ordinal)
                {
                    ["sensor_id"] = sensorId,
                    ["code"] = code,
                    ["csr_pem"] = csrPem,
                });
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            HttpResponseMessage response;
            try
            {
                response = await client
                    .PostAsync(new Uri(server, EnrollPath), content, token)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
                when (ex.InnerException is AuthenticationException && rejected)
            {
                throw new EnrollmentException(
                    "the server's certificate does not match the pinned fingerprint",
                    ex)
                {
                    WrongFingerprint = true,
                };
            }
            catch (HttpRequestException ex)
                when (ex.InnerException is AuthenticationException)
            {
                throw new EnrollmentException(
                    "the TLS handshake with the enrollment server failed: " + ex.Message, ex);
            }
            catch (HttpRequestException ex)
            {
                throw new EnrollmentException(
                    "the enrollment server could not be reached: " + ex.Message, ex);
            }
            catch (TaskCanceledException ex) when (!token.IsCancellationRequested)
            {
                throw new EnrollmentException(
                    "the enrollment server did not answer in time", ex);
            }
            using (response)
            {
                byte[] answer;
                try
                {
                    answer = await response.Content
                        .ReadAsByteArrayAsync(token)
                        .ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    // The buffer cap fires for a misbehaving server as surely
                    // as for a hostile one; the client's answer is the same.
                    throw new EnrollmentException(
                        "the enrollment answer is too large or was cut off", ex);
                }
                // The body is read before the status is checked, so a refusal can still carry its
                // error text.
                int status = (int)response.StatusCode;
                if (status != 200)
                {
                    throw new EnrollmentException(
                        "the server refused the enrollment (HTTP "
                            + status.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + "): " + ErrorText(answer),
                        status);
                }
                // The request cannot have been sent without a matching certificate, so a null here
                // means the callback never ran, not that the pin was ignored.
                if (observed is null)
                {
                    throw new EnrollmentException(
                        "the server's certificate was not observed");
                }
                // The pinned certificate's bytes are passed on because the answer must vouch for
                // that exact certificate.
                return Verify(sensorId, answer, observed);
            }
        }
        finally
        {
            handler.Dispose();
        }
    }

    // The answer is as strongly checked as the session it feeds: the issued
    // identity must chain to the CA sent with it, and the CA must chain the
    // pinned server certificate, so an inconsistent answer does not verify.
    private static EnrollmentResult Verify(
        string sensorId,
        byte[] answer,
        byte[] serverCertificate)
    {
        string certificatePem;
        string ca;
        string serverPeerId;
        string listenerUrl;
        string? license;
        try
        {
            using var document = JsonDocument.Parse(answer);
            JsonElement root = document.RootElement;
            certificatePem = Text(root, "certificate_pem");
            ca = Text(root, "ca_pem");
            serverPeerId = Text(root, "server_peer_id");
            listenerUrl = Text(root, "listener_url");
            // A missing, non-string or empty license yields null and does not fail the answer.
            license = OptionalText(root, "license");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException)
        {
            throw new EnrollmentException(
                "the enrollment answer is malformed", ex);
        }
        try
        {
            CorrelationConstants.SafeSensorIdPublic(serverPeerId);
            // A server identity equal to the sensor's own would let the sensor take itself for its
            // server.
            if (string.Equals(serverPeerId, sensorId, StringComparison.Ordinal))
            {
                throw new EnrollmentException(
                    "the server identity equals this sensor's identity");
            }
            // The URL is only validated here; the result is discarded and the original string is
            // returned.
            PeerEndpoint.Parse(listenerUrl);
            var anchors = new X509Certificate2Collection();
            anchors.ImportFromPem(ca);
            if (anchors.Count == 0)
            {
                throw new EnrollmentException(
                    "the enrollment answer holds no CA certificate");
            }
            try
            {
                using var issued = X509Certificate2.CreateFromPem(certificatePem);
                // The identity inside the issued certificate is compared too, not only its key, so
                // a certificate for another sensor is refused.
                if (PeerIdentity.SensorIdFromCertificate(issued) != sensorId)
                {
                    throw new EnrollmentException(
                        "the issued certificate carries another sensor identity");
                }
                if (!Chains(issued, anchors, ClientAuthentication))
                {
                    throw new EnrollmentException(
                        "the issued certificate does not chain to the returned CA");
                }
                using var server = X509CertificateLoader.LoadCertificate(serverCertificate);
                // The server must chain for server authentication under the same CA; this ties the
                // pinned certificate to the trust anchor the sensor will keep.
                if (!Chains(server, anchors, ServerAuthentication))
                {
                    throw new EnrollmentException(
                        "the pinned server certificate does not chain to the returned CA");
                }
                if (PeerIdentity.SensorIdFromCertificate(server) != serverPeerId)
                {
                    throw new EnrollmentException(
                        "the pinned server certificate carries another identity than server_peer_id");
                }
            }
            finally
            {
                // The imported anchors are disposed on every path, including the throws above.
                foreach (X509Certificate2 anchor in anchors)
                {
                    anchor.Dispose();
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException
            or CorrelationException)
        {
            throw new EnrollmentException(
                "the enrollment answer failed verification: " + ex.Message, ex);
        }
        return new EnrollmentResult(sensorId, certificatePem, ca, serverPeerId, listenerUrl)
        {
            License = license,
        };
    }

    // One usage per call, trusted only against the returned anchors and
    // without revocation checking.
    private static bool Chains(
        X509Certificate2 certificate, X509Certificate2Collection anchors, Oid usage)
    {
        using var chain = new X509Chain();
        // Custom root trust means only the returned anchors count as roots; the machine store
        // never makes a chain succeed.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(anchors);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // The required usage is checked per call, so the client certificate must allow client auth
        // and the server certificate server auth.
        chain.ChainPolicy.ApplicationPolicy.Add(usage);
        return chain.Build(certificate);
    }

    private static string Text(JsonElement root, string name)
    {
        JsonElement value = root.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String
            || value.GetString() is not { Length: > 0 } text)
        {
            throw new InvalidOperationException(name + " must be a non-empty string");
        }
        return text;
    }

    /// <summary>
    /// The object check lets this run on a root that is not an object without throwing.
    /// </summary>
    internal static string? OptionalText(JsonElement root, string name)
        => root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 } text
                ? text : null;

    private static string ErrorText(byte[] answer)
    {
        try
        {
            using var document = JsonDocument.Parse(answer);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement error)
                && error.ValueKind == JsonValueKind.String)
            {
                // The server's reason is capped at 200 characters through SafeText before it goes
                // into an exception message.
                return TextRules.SafeText(error.GetString(), 200);
            }
        }
        catch (JsonException)
        {
        }
        return "no reason given";
    }

    private static bool IsHex(string text)
    {
        foreach (var c in text)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }
        return true;
    }
}
