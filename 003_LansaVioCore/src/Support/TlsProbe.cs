using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LansaVio.Core.Support;

/// <summary>
/// What the two ends of a connection negotiated, reported as a result the
/// caller can carry without keeping the socket or the stream around.
/// </summary>
public static class TlsProbe
{
    /// <summary>
    /// Connect to <paramref name="host"/>:<paramref name="port"/> and offer
    /// <paramref name="clientCertificate"/> on the TLS handshake, reporting
    /// what the client saw rather than acting on it.
    /// </summary>
    /// <param name="host">The host name to connect to and present for SNI.</param>
    /// <param name="port">The TCP port.</param>
    /// <param name="clientCertificate">The client certificate to offer. Null
    /// means do not answer the server's certificate request at all.</param>
    /// <param name="timeout">How long to wait before reporting that no answer
    /// arrived. A hung handshake must become an observable line rather than a
    /// hang.</param>
    /// <returns>The negotiated outcome. Every failure is carried in the
    /// result rather than thrown, because "could not connect" is the most
    /// likely answer here and must not abort the scan that asked the
    /// question.</returns>
    public static async Task<TlsProbeResult> ProbeAsync(
        string host, int port, X509Certificate2? clientCertificate,
        TimeSpan timeout, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrEmpty(host);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        using var client = new TcpClient();

        try
        {
            // Brackets are stripped so an IPv6 literal written as "[::1]" connects and is sent as
            // a bare address.
            await client.ConnectAsync(host.Trim('[', ']'), port, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new TlsProbeResult
            {
                ConnectError = $"no answer within {timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture)} seconds",
            };
        }
        catch (SocketException ex)
        {
            // Socket errors become a short phrase rather than an exception, so the scan carries
            // on.
            return new TlsProbeResult { ConnectError = Describe(ex.SocketErrorCode) };
        }

        X509Certificate2? presented = null;
        var errors = SslPolicyErrors.None;

        // The callback is invoked inside AuthenticateAsClientAsync, so the
        // locals hold what the server presented once the handshake returns.
        // Revocation is deliberately left unchecked (NoCheck), which is stated
        // here rather than left implicit.
        var ssl = new SslStream(client.GetStream(), false);
        await using (ssl.ConfigureAwait(false))
        {
            try
            {
                var options = new SslClientAuthenticationOptions
                {
                    TargetHost = host.Trim('[', ']'),
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    RemoteCertificateValidationCallback = (_, certificate, _, policy) =>
                    {
                        if (certificate is not null)
                        {
                            // The callback can run more than once on a handshake, so the earlier
                            // copy is disposed before being replaced.
                            presented?.Dispose();
                            // A copy is taken from the raw bytes because the certificate handed to
                            // the callback may not outlive the handshake.
                            presented = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
                        }
                        errors = policy;
                        // Returning true accepts any server certificate so the handshake goes on
                        // and the policy errors are reported, not enforced.
                        return true;
                    },
                };

                if (clientCertificate is not null)
                {
                    options.ClientCertificates = [clientCertificate];
                    // Always returning the given certificate offers it even when the server's list
                    // of acceptable issuers does not name it.
                    options.LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate;
                }

                // The same linked token bounds the handshake, so the timeout covers connect and
                // handshake together rather than each separately.
                await ssl.AuthenticateAsClientAsync(options, deadline.Token).ConfigureAwait(false);

                return new TlsProbeResult
                {
                    Connected = true,
                    Handshake = true,
                    ServerCertificate = presented,
                    PolicyErrors = errors,
                    Protocol = ssl.SslProtocol,
                };
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Whatever the server presented before the timeout is still reported alongside the
                // failure.
                return new TlsProbeResult
                {
                    Connected = true,
                    ServerCertificate = presented,
                    PolicyErrors = errors,
                    HandshakeError = $"the TLS handshake did not finish within {timeout.TotalSeconds.ToString(CultureInfo.InvariantCulture)} seconds",
                };
            }
            catch (Exception ex) when (ex is AuthenticationException or IOException or CryptographicException or System.ComponentModel.Win32Exception)
            {
                // The inner exception is the useful half: the outer message is
                // often generic, and the reason underneath is what identifies
                // the endpoint-side cause.
                return new TlsProbeResult
                {
                    Connected = true,
                    ServerCertificate = presented,
                    PolicyErrors = errors,
                    HandshakeError = DoctorReport.Outside(ex.Message + (ex.InnerException is null ? "" : $" ({ex.InnerException.Message})")),
                };
            }
        }
    }

    /// <summary>
    /// Codes not listed fall back to the enum name, so the text is never empty.
    /// </summary>
    private static string Describe(SocketError error)
        => error switch
        {
            SocketError.ConnectionRefused => "connection refused (nothing listens on that port, or a firewall rejects it)",
            SocketError.TimedOut => "timed out (a firewall drops the connection, or the host is off)",
            SocketError.HostNotFound or SocketError.NoData => "the name does not resolve",
            SocketError.NetworkUnreachable or SocketError.HostUnreachable => "no route to the host",
            _ => error.ToString(),
        };
}
