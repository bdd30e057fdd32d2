using System;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

/// <summary>
/// Pushes a per-sensor blocklist to a sensor over the same mTLS connection the correlation
/// exchanges use, and returns the HTTP status code of the answer.
/// </summary>
/// <remarks>
/// One POST, one answer, closed: no retry, no second answer.
/// </remarks>
public static class ThreatListPushClient
{
    /// <summary>The deadline for the whole exchange.</summary>
    public static readonly TimeSpan Timeout = CorrelationListener.ThreatListTimeout;

    /// <summary>How long getting a TCP connection to the sensor may take.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private static readonly Regex ListName = new("^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant);

    /// <summary>The most bytes of an answer's body that are read.</summary>
    private const int MaxAnswerBytes = 4096;

    /// <summary>Push <paramref name="body"/> under <paramref name="name"/> to the sensor at
    /// <paramref name="endpoint"/>, presenting <paramref name="tls"/> as the caller's identity.</summary>
    /// <param name="expectedSensorId">The sensor the endpoint must stand for.</param>
    /// <param name="pinned">
    /// Extra authorisation of the sensor's own certificate, over and above its trust check.
    /// <c>null</c> authorises no pinned certificate. Called only once the trust check and the
    /// name have both matched.
    /// </param>
    /// <param name="userAgent">The sending client's own identification.</param>
    /// <returns>The status code of the sensor's answer.</returns>
    /// <exception cref="PeerIdentityException">The exchange completed but the peer is not who
    /// the endpoint stands for.</exception>
    /// <exception cref="TimeoutException">The exchange did not finish within
    /// <see cref="Timeout"/>.</exception>
    /// <exception cref="CorrelationException">Anything else, the sensor's answer included.</exception>
    public static async Task<int> PushAsync(
        PeerEndpoint endpoint, string expectedSensorId, string name, byte[] body, CorrelationTls tls,
        Func<X509Certificate2, bool>? pinned, string userAgent,
        CancellationToken stoppingToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(tls);
        CorrelationConstants.SafeSensorIdPublic(expectedSensorId);
        ArgumentException.ThrowIfNullOrEmpty(userAgent);
        if (name is null || !ListName.IsMatch(name))
        {
            throw new ArgumentException("a list name is 1 to 32 lower-case letters, digits and dashes", nameof(name));
        }
        if (body.Length is 0 or > CorrelationListener.MaxThreatListBytes)
        {
            throw new ArgumentException("a list is 1 byte to 8 MiB", nameof(body));
        }

        // The linked source ends the whole exchange at Timeout while still honouring a shutdown;
        // the catch below tells the two apart by the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        deadline.CancelAfter(Timeout);
        var token = deadline.Token;
        try
        {
            Socket socket;
            // A second, shorter deadline bounds only the connect, so a slow connect cannot use up
            // the whole exchange's time; it is disposed before the TLS step.
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                connecting.CancelAfter(ConnectTimeout);
                socket = await CorrelationPublisher.ConnectAsync(endpoint, connecting.Token).ConfigureAwait(false);
            }
            using (socket)
            {
                // The socket is owned by the using block above, so neither stream closes it; the
                // streams are disposed first, in reverse order, then the socket.
                var network = new NetworkStream(socket, ownsSocket: false);
                await using var networkScope = network.ConfigureAwait(false);
                var ssl = new SslStream(network, leaveInnerStreamOpen: true);
                await using var sslScope = ssl.ConfigureAwait(false);
                await ssl.AuthenticateAsClientAsync(Options(endpoint, tls), token).ConfigureAwait(false);

                // A validated handshake only proves the chain is trusted; the sensor ID inside the
                // certificate must also be the one asked for, compared ordinally.
                var peerCertificate = CorrelationTls.AsCertificate2(
                    ssl.RemoteCertificate ?? throw new CorrelationException("the sensor presented no certificate"));
                var peerId = PeerIdentity.SensorIdFromCertificate(peerCertificate);
                if (!string.Equals(peerId, expectedSensorId, StringComparison.Ordinal))
                {
                    throw new PeerIdentityException($"the peer is {peerId}, not {expectedSensorId}");
                }
                // The pin check runs last, after trust and name have matched, as the parameter's
                // contract promises.
                if (pinned is not null && !pinned(peerCertificate))
                {
                    throw new PeerIdentityException($"the peer's certificate is not the one pinned for {expectedSensorId}");
                }

                // The request goes out only after the peer is known, so a list is never sent to
                // the wrong sensor.
                await ssl.WriteAsync(Request(endpoint, name, body, userAgent), token).ConfigureAwait(false);
                await ssl.FlushAsync(token).ConfigureAwait(false);

                // The status is taken before the body is drained, but returned only after the
                // header check, so a mismatched answer throws even on success.
                var head = await HttpWire.ReadHeadAsync(ssl, token).ConfigureAwait(false);
                var status = HttpWire.StatusCode(head.StartLine);
                // Read to its end whatever the answer, within the bound.
                await HttpWire.ReadResponseBodyAsync(ssl, head, MaxAnswerBytes, token).ConfigureAwait(false);

                // The sensor's own account of which sensor it is, to be compared with its certificate.
                if (!string.Equals(
                        string.Join(", ", head.Values("X-LansaVio-Sensor-ID")), peerId, StringComparison.Ordinal))
                {
                    throw new PeerIdentityException("the answer names another sensor than the certificate");
                }
                return status;
            }
        }
        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
        {
            throw new TimeoutException($"the push to {endpoint.Url} did not finish within its deadline");
        }
    }

    private static SslClientAuthenticationOptions Options(PeerEndpoint endpoint, CorrelationTls tls)
        => new()
        {
            TargetHost = endpoint.Host,
            ClientCertificates = [tls.Certificate],
            LocalCertificateSelectionCallback = (_, _, _, _, _) => tls.Certificate,
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                certificate is not null
                && (errors & SslPolicyErrors.RemoteCertificateNotAvailable) == 0
                && tls.Trusts(CorrelationTls.AsCertificate2(certificate), clientRole: false),
        };

    private static byte[] Request(PeerEndpoint endpoint, string name, byte[] body, string userAgent)
    {
        // A host containing a colon is an IPv6 literal and must be bracketed in the Host header,
        // e.g. [fe80::1]:8443.
        var hostValue = endpoint.Host.Contains(':', StringComparison.Ordinal) ? $"[{endpoint.Host}]" : endpoint.Host;
        hostValue += ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture);
        // The name is safe in the path because the pattern allows only lower-case letters, digits
        // and dashes; Connection: close makes this one answer the last.
        var head = "POST /v1/threat-list/" + name + " HTTP/1.1\r\n"
                 + "Host: " + hostValue + "\r\n"
                 + "Accept-Encoding: identity\r\n"
                 + "Content-Type: text/plain; charset=utf-8\r\n"
                 + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                 + "User-Agent: " + userAgent + "\r\n"
                 + "Connection: close\r\n\r\n";
        // The head is ASCII; the body is copied as given, so its Content-Length is its byte count.
        var headBytes = Encoding.ASCII.GetBytes(head);
        var bytes = new byte[headBytes.Length + body.Length];
        headBytes.CopyTo(bytes, 0);
        body.CopyTo(bytes, headBytes.Length);
        return bytes;
    }
}
