/*
 * Runs a small HTTPS server on the loopback address over one folder that holds its CA, its
 * certificate and its files. The constructor loads or creates the keys, Start opens the listener
 * and its accept loop, and DisposeAsync cancels that loop and waits for it. Each accepted
 * connection gets a TLS handshake in which a client certificate is optional, then one request with
 * a head of at most 16 KiB and a body of at most 64 KiB, one routed JSON answer and a close, all
 * within 15 seconds. The gate lock guards enroll-codes.txt and correlation.jsonl, which concurrent
 * connections share.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Feeds;
using LansaVio.Core.Protocol;

namespace LansaVio.Stubs.Server;

/// <summary>
/// The stand-in server on one folder: its CA and its own certificate, the one-time enrollment codes,
/// and the routes a sensor calls, on 127.0.0.1 only. <c>/api/enroll</c> takes a connection without a
/// client certificate; every other route needs one the CA signed.
/// </summary>
public sealed class StandInServer : IAsyncDisposable
{
    /// <summary>The identity in the server's certificate, the sensors' <c>peer_sensor_ids</c> entry.</summary>
    public const string ServerId = "lansavio-server";

    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly Oid ServerAuthentication = new("1.3.6.1.5.5.7.3.1");
    private static readonly Oid ClientAuthentication = new("1.3.6.1.5.5.7.3.2");

    private readonly string folder;
    private readonly bool renews, syncs;
    private readonly TextWriter log;
    private readonly ECDsa caKey = ECDsa.Create();
    private readonly X509Certificate2 ca;
    private readonly CorrelationTls tls;
    private readonly CorrelationReceiver receiver;
    private readonly object gate = new();
    private readonly CancellationTokenSource stopping = new();
    private TcpListener? listener;
    private Task? loop;

    /// <summary>Opens the folder, making the CA and the server's certificate when it holds none.</summary>
    public StandInServer(string folder, bool renews = true, bool syncs = true, TextWriter? log = null)
    {
        this.folder = Path.GetFullPath(folder);
        this.renews = renews;
        this.syncs = syncs;
        this.log = log ?? TextWriter.Null;
        Directory.CreateDirectory(this.folder);
        if (!File.Exists(FilePath("ca-cert.pem")))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=LansaVio stand-in CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var root = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            WritePrivate("ca-key.pem", key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(FilePath("ca-cert.pem"), root.ExportCertificatePem());
        }
        caKey.ImportFromPem(File.ReadAllText(FilePath("ca-key.pem")));
        ca = X509Certificate2.CreateFromPem(File.ReadAllText(FilePath("ca-cert.pem")));
        if (!File.Exists(FilePath("server-cert.pem")))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            WritePrivate("server-key.pem", key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(FilePath("server-cert.pem"),
                Issue(new PublicKey(key), ServerId, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1)));
        }
        tls = CorrelationTls.Load(FilePath("ca-cert.pem"), FilePath("server-cert.pem"), FilePath("server-key.pem"));
        // Any sensor whose certificate the CA signed may report: the CA signs enrolled sensors only.
        receiver = new CorrelationReceiver(new CorrelationSettings { SensorId = ServerId }, (_, _) => true);
    }

    /// <summary>The pin a sensor enrolls with: the server certificate's <c>sha256:</c> fingerprint.</summary>
    public string Fingerprint => EnrollmentClient.Fingerprint(tls.Certificate);

    /// <summary>The port served, once started.</summary>
    public int Port { get; private set; }

    /// <summary>The listener URL the enrollment answer names.</summary>
    public string Url => "https://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>A new one-time enrollment code in the sensor's alphabet, kept in enroll-codes.txt until used.</summary>
    public string NewCode()
    {
        var code = new StringBuilder();
        for (var index = 0; index < 26; index++)
        {
            if (index > 0 && index % 4 == 0) code.Append('-');
            code.Append(CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]);
        }
        lock (gate) File.AppendAllText(FilePath("enroll-codes.txt"), code + "\n");
        return code.ToString();
    }

    /// <summary>Starts serving on 127.0.0.1; port 0 takes a free one.</summary>
    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        loop = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                Socket client;
                try { client = await listener.AcceptSocketAsync(stopping.Token).ConfigureAwait(false); }
                catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        });
    }

    /// <summary>Pushes a threat list to a sensor's listener, as the server, and returns the sensor's HTTP status.</summary>
    public Task<int> PushAsync(string sensorUrl, string sensorId, string name, byte[] body, CancellationToken token) =>
        ThreatListPushClient.PushAsync(PeerEndpoint.Parse(sensorUrl), sensorId, name, body, tls, null, "lansavio-server-standin/1", token);

    /// <summary>A certificate the CA signs for a key, with the names a sensor checks: the sensor URI and 127.0.0.1, for both TLS roles.</summary>
    public string Issue(PublicKey key, string sensorId, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        var request = new CertificateRequest(new X500DistinguishedName("CN=" + sensorId), key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([ServerAuthentication, ClientAuthentication], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddUri(new Uri("urn:lansavio:sensor:" + sensorId));
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var issued = request.Create(ca.SubjectName, X509SignatureGenerator.CreateForECDsa(caKey), notBefore, notAfter,
            RandomNumberGenerator.GetBytes(16));
        return issued.ExportCertificatePem();
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync().ConfigureAwait(false);
        listener?.Stop();
        if (loop is not null) await loop.ConfigureAwait(false);
        tls.Dispose();
        ca.Dispose();
        caKey.Dispose();
    }

    private async Task ServeAsync(Socket client)
    {
        using (client)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await using var ssl = new SslStream(new NetworkStream(client, ownsSocket: false));
                // A client certificate is asked for but may be absent (enrollment); one that is shown must chain to the CA.
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = tls.Certificate,
                    ClientCertificateRequired = true,
                    EnabledSslProtocols = CorrelationTls.Protocols,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                        certificate is null || tls.Trusts(CorrelationTls.AsCertificate2(certificate), clientRole: true),
                }, deadline.Token).ConfigureAwait(false);
                var (method, target, body) = await ReadRequestAsync(ssl, deadline.Token).ConfigureAwait(false);
                var (status, answer, retryAfter) = Route(method, target, body, ssl.RemoteCertificate);
                log.WriteLine($"{method} {target.Split('?')[0]} -> {status}");
                var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\nContent-Length: {answer.Length}\r\n"
                    + (retryAfter is { } wait ? $"Retry-After: {(int)wait.TotalSeconds}\r\n" : "")
                    + $"X-LansaVio-Sensor-ID: {ServerId}\r\nConnection: close\r\n\r\n";
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(head), deadline.Token).ConfigureAwait(false);
                await ssl.WriteAsync(answer, deadline.Token).ConfigureAwait(false);
                await ssl.FlushAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (AuthenticationException exception)
            {
                log.WriteLine("TLS handshake refused: " + exception.Message);
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException
                or InvalidDataException or FormatException or ObjectDisposedException)
            {
            }
        }
    }

    private (int Status, byte[] Body, TimeSpan? RetryAfter) Route(string method, string target, byte[] body, X509Certificate? remote)
    {
        var path = target.Split('?', 2)[0];
        if (method == "POST" && path == EnrollmentClient.EnrollPath) return Enroll(body);
        if (remote is null) return Refused(403, "a client certificate is required");
        var client = CorrelationTls.AsCertificate2(remote);
        if (method == "POST" && path == CertificateRenewal.Path && renews)
        {
            var renewal = Renew(client, body);
            return (renewal.Status, JsonSerializer.SerializeToUtf8Bytes(renewal.Body), renewal.RetryAfter);
        }
        if (method == "GET" && path == SensorSync.Path && syncs)
        {
            var sync = Sync(client, target.Length > path.Length ? target[(path.Length + 1)..] : "");
            return (sync.Status, sync.Body, sync.RetryAfter);
        }
        if (method == "POST" && path == "/v1/correlation") return Correlate(client, body);
        return Refused(404, "not found");
    }

    // The sensor's request, signed once its one-time code is taken.
    private (int, byte[], TimeSpan?) Enroll(byte[] body)
    {
        string sensorId, code, certificate;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            sensorId = root.GetProperty("sensor_id").GetString()!;
            code = root.GetProperty("code").GetString()!;
            certificate = Sign(root.GetProperty("csr_pem").GetString()!, sensorId);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
            or ArgumentException or CryptographicException)
        {
            return Refused(400, "the enrollment request is malformed: " + exception.Message);
        }
        if (!TakeCode(code)) return Refused(403, "the enrollment code is not valid or was used already");
        log.WriteLine($"enrolled {sensorId}");
        return (200, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["certificate_pem"] = certificate,
            ["ca_pem"] = ca.ExportCertificatePem(),
            ["server_peer_id"] = ServerId,
            ["listener_url"] = Url,
        }), null);
    }

    private CertificateRenewalAnswer Renew(X509Certificate2 client, byte[] body)
    {
        try
        {
            var identity = PeerIdentity.SensorIdFromCertificate(client);
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.GetProperty("sensor_id").GetString() != identity)
                return CertificateRenewalAnswer.Refused(403, "the renewal names another sensor than its certificate");
            var certificate = Sign(document.RootElement.GetProperty("csr_pem").GetString()!, identity);
            log.WriteLine($"renewed {identity}");
            return new CertificateRenewalAnswer(200, new SortedDictionary<string, object>(StringComparer.Ordinal) { ["certificate_pem"] = certificate });
        }
        catch (PeerIdentityException exception)
        {
            return CertificateRenewalAnswer.Refused(403, exception.Message);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
            or ArgumentException or CryptographicException)
        {
            return CertificateRenewalAnswer.Refused(400, "the renewal request is malformed: " + exception.Message);
        }
    }

    // What the folder holds: addresses.txt (the server address list) and public-lists/<name>.txt.
    private SensorSyncAnswer Sync(X509Certificate2 client, string query)
    {
        try { PeerIdentity.SensorIdFromCertificate(client); }
        catch (PeerIdentityException exception) { return SensorSyncAnswer.Refused(403, exception.Message); }
        if (!SensorSyncRequest.TryParse(query, out var request, out var error)) return SensorSyncAnswer.Refused(400, error);
        ServerAddressDocument? list = null;
        if (File.Exists(FilePath("addresses.txt"))
            && !ServerAddressListFormat.TryParse(File.ReadAllText(FilePath("addresses.txt")), out list, out var rejected))
            return SensorSyncAnswer.Refused(503, "addresses.txt: " + rejected);
        var current = list is not null && request.ListVersion == list.Version && request.ListId == list.ListId;
        List<byte[]>? relayed = null;
        if (request.PublicLists is { } held)
        {
            relayed = [];
            var lists = FilePath("public-lists");
            foreach (var file in (Directory.Exists(lists) ? Directory.GetFiles(lists, "*.txt") : []).Order(StringComparer.Ordinal))
            {
                if (PublicThreatLists.Find(Path.GetFileNameWithoutExtension(file)) is not { } source) continue;
                var text = File.ReadAllText(file);
                var version = PublicThreatLists.Version(text);
                relayed.Add(SensorSync.PublicListJson(new RelayedList(source.Name, source.TierName, version,
                    new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero), held.GetValueOrDefault(source.Name) == version ? null : text)));
            }
        }
        return new SensorSyncAnswer(200, SensorSync.Answer(DateTimeOffset.UtcNow, ServerId, list?.Version ?? 0, list?.ListId,
            request.WantsList && list is not null && !current ? SensorSync.ListJson(list) : null, request.WantsList && current,
            licenseId: null, license: null, licenseNotModified: false, relayed));
    }

    // Each envelope the receiver accepts is recorded, one a line, in correlation.jsonl.
    private (int, byte[], TimeSpan?) Correlate(X509Certificate2 client, byte[] body)
    {
        ICorrelationPayload payload;
        try
        {
            payload = receiver.Receive(body, client, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        }
        catch (Exception exception) when (exception is CorrelationException or ArgumentException)
        {
            return (exception is CorrelationRejectedException rejected ? rejected.Status : 403, "{\"accepted\":false}"u8.ToArray(), null);
        }
        lock (gate) File.AppendAllText(FilePath("correlation.jsonl"), Encoding.UTF8.GetString(payload.ToBytes()) + "\n");
        return (200, "{\"accepted\":true,\"findings\":0}"u8.ToArray(), null);
    }

    private string Sign(string csrPem, string sensorId)
    {
        var request = CertificateRequest.LoadSigningRequestPem(csrPem, HashAlgorithmName.SHA256);
        return Issue(request.PublicKey, sensorId, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
    }

    private bool TakeCode(string code)
    {
        static string Bare(string text) => text.Replace("-", "").Replace(" ", "").ToUpperInvariant();
        lock (gate)
        {
            var path = FilePath("enroll-codes.txt");
            var codes = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
            var index = codes.FindIndex(line => line.Length > 0 && Bare(line) == Bare(code));
            if (index < 0) return false;
            codes.RemoveAt(index);
            File.WriteAllLines(path, codes);
            return true;
        }
    }

    private static (int, byte[], TimeSpan?) Refused(int status, string reason) => (status, SensorSyncAnswer.Refused(status, reason).Body, null);

    private static async Task<(string Method, string Target, byte[] Body)> ReadRequestAsync(Stream stream, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        int filled = 0, end;
        while ((end = buffer.AsSpan(0, filled).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (filled == buffer.Length) throw new InvalidDataException("the request head is too long");
            var read = await stream.ReadAsync(buffer.AsMemory(filled), token).ConfigureAwait(false);
            if (read == 0) throw new InvalidDataException("the request ended early");
            filled += read;
        }
        var lines = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
        var start = lines[0].Split(' ');
        if (start.Length != 3) throw new InvalidDataException("malformed request line");
        var length = lines.Skip(1).Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            .Select(line => int.Parse(line["Content-Length:".Length..], NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture))
            .FirstOrDefault();
        if (length is < 0 or > 64 * 1024) throw new InvalidDataException("the body is too large");
        var body = new byte[length];
        var buffered = Math.Min(filled - end - 4, length);
        buffer.AsSpan(end + 4, buffered).CopyTo(body);
        await stream.ReadExactlyAsync(body.AsMemory(buffered), token).ConfigureAwait(false);
        return (start[0], start[1], body);
    }

    private string FilePath(string name) => Path.Combine(folder, name);

    private void WritePrivate(string name, string text)
    {
        File.WriteAllText(FilePath(name), text);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(FilePath(name), UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
