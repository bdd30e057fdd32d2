using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace LansaVio.Core.Support;

/// <summary>What a TLS probe of a server found: the connection, the handshake and the certificate.</summary>
public sealed class TlsProbeResult : IDisposable
{
    public bool Connected { get; init; }
    public bool Handshake { get; init; }
    public string? ConnectError { get; init; }
    public string? HandshakeError { get; init; }
    public X509Certificate2? ServerCertificate { get; init; }
    public SslPolicyErrors PolicyErrors { get; init; }
    public SslProtocols Protocol { get; init; }

    public void Dispose() => ServerCertificate?.Dispose();
}
