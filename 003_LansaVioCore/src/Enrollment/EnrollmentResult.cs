using System.Formats.Asn1;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Enrollment;

/// <summary>The answer to an enrollment: the certificate the server signed for this sensor's own key, the CA and the pinned identity of the peer that served it.</summary>
public sealed record EnrollmentResult(
    string SensorId,
    string CertificatePem,
    string CaPem,
    string ServerPeerId,
    string ListenerUrl)
{
    /// <summary>An optional license returned with the answer.</summary>
    public string? License { get; init; }

    /// <summary>The correlation section of a configuration that connects to the enrolled server, written to the given certificate, key and CA files, listening on the given host and port.</summary>
    public IReadOnlyDictionary<string, object?> CorrelationSection(
        string caFile, string certificateFile, string keyFile, string listenHost = "127.0.0.1", int listenPort = 9443)
    {
        // Ordinal sorted keys keep the written section in a stable order, so the same result
        // always produces the same configuration text.
        var section = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["enabled"] = true,
            ["sensor_id"] = SensorId,
            ["listen_host"] = listenHost,
            ["listen_port"] = listenPort,
            ["peers"] = new[] { ListenerUrl },
            ["peer_sensor_ids"] = new[] { ServerPeerId },
            ["tls_ca_file"] = caFile,
            ["tls_cert_file"] = certificateFile,
            ["tls_key_file"] = keyFile,
            ["min_sensors"] = 2
        };
        // The server is the only peer, and min_sensors is fixed at 2, so this sensor and the
        // enrolled server together meet the minimum.
        return section;
    }
}

/// <summary>An enrollment that failed.</summary>
public sealed class EnrollmentException : Exception
{
    /// <summary>
    /// Status stays null for failures that never got an HTTP answer, such as a malformed reply.
    /// </summary>
    public EnrollmentException(string message, int? status = null) : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// A wrapped failure carries no status; WrongFingerprint can still be set through its
    /// initializer.
    /// </summary>
    public EnrollmentException(string message, Exception inner) : base(message, inner)
    {
    }

    /// <summary>The HTTP status of a refused request.</summary>
    public int? Status { get; }

    /// <summary>Set when the failure is a server identity that does not match the remembered one.</summary>
    public bool WrongFingerprint { get; init; }
}
