using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

public sealed class ListenerMetrics
{
    private long requests;
    private long accepted;
    private long rejected;
    private long tlsErrors;
    private long threatListsAccepted;
    private long threatListsRejected;
    private long renewals;
    private long renewalsRefused;
    private long syncs;
    private long syncsRefused;
    internal void Request() => Interlocked.Increment(ref requests);
    internal void Accepted() => Interlocked.Increment(ref accepted);
    internal void Rejected() => Interlocked.Increment(ref rejected);
    internal void TlsError() => Interlocked.Increment(ref tlsErrors);
    internal void ThreatList() => Interlocked.Increment(ref threatListsAccepted);
    internal void ThreatListRefusal() => Interlocked.Increment(ref threatListsRejected);
    internal void Renewal() => Interlocked.Increment(ref renewals);
    internal void RenewalRefusal() => Interlocked.Increment(ref renewalsRefused);
    internal void Sync() => Interlocked.Increment(ref syncs);
    internal void SyncRefusal() => Interlocked.Increment(ref syncsRefused);

    public IReadOnlyDictionary<string, long> AsDictionary() =>
        new SortedDictionary<string, long>(StringComparer.Ordinal)
        {
            ["requests"] = Interlocked.Read(ref requests),
            ["accepted"] = Interlocked.Read(ref accepted),
            ["rejected"] = Interlocked.Read(ref rejected),
            ["tls_errors"] = Interlocked.Read(ref tlsErrors),
            ["threat_lists_accepted"] = Interlocked.Read(ref threatListsAccepted),
            ["threat_lists_rejected"] = Interlocked.Read(ref threatListsRejected),
            ["certificate_renewals"] = Interlocked.Read(ref renewals),
            ["certificate_renewals_refused"] = Interlocked.Read(ref renewalsRefused),
            ["syncs"] = Interlocked.Read(ref syncs),
            ["syncs_refused"] = Interlocked.Read(ref syncsRefused),
        };
}

/// <summary>
/// The inbound half of a sensor on the mesh. A peer must present a certificate the mesh CA
/// issued (<see cref="CorrelationPublisher"/>), and for the threat-list channel the name inside
/// it must also be a sensor the operator named, because a valid certificate alone is not it.
/// That second rule is what <see cref="CorrelationSettings.PeerSensorIds"/> exists for.
///
/// Nothing received here causes a port to open.
/// </summary>
public sealed class CorrelationListener : IAsyncDisposable
{
	public const string ThreatListPrefix = "/v1/threat-list/";
	public const int MaxThreatListBytes = 8 * 1024 * 1024;
	public static readonly TimeSpan ThreatListTimeout = TimeSpan.FromSeconds(60);

	private static readonly Regex ThreatListName = new("^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant);
	public const int MaxConnectionsLimit = 256;
	private readonly CorrelationSettings settings;
	private readonly ThreatListHandler? threatLists;
	private readonly CorrelationAcceptedHandler? accepted;
	private readonly LansaVio.Core.Enrollment.CertificateRenewalHandler? renewals;
	private readonly CorrelationTls tls;
	private readonly CorrelationReceiver receiver;
	private readonly Func<double> clock;
	private readonly SemaphoreSlim? slots;
	private TcpListener? listener;
	private Task? loop;
	private readonly CancellationTokenSource stopping = new();
	private readonly List<Task> inFlight = [];
	private string? error;

	public CorrelationListener(CorrelationSettings settings, CorrelationTls tls, CorrelationReceiver receiver, Func<double>? clock = null, ThreatListHandler? threatLists = null, CorrelationAcceptedHandler? accepted = null, int maxConnections = 1, LansaVio.Core.Enrollment.CertificateRenewalHandler? renewals = null)
	{
		ArgumentNullException.ThrowIfNull(settings);
		ArgumentNullException.ThrowIfNull(tls);
		ArgumentNullException.ThrowIfNull(receiver);
		// Limited to 1 to 256. With 1, no semaphore is created and connections are served one
		// after another on the accept loop.
		if (maxConnections is < 1 or > MaxConnectionsLimit) throw new ArgumentOutOfRangeException(nameof(maxConnections), $"between 1 and {MaxConnectionsLimit}");
		settings.Validate();
		this.settings = settings;
		this.tls = tls;
		this.receiver = receiver;
		this.clock = clock ?? UnixNow;
		this.threatLists = threatLists;
		this.accepted = accepted;
		this.renewals = renewals;
		this.slots = maxConnections > 1 ? new SemaphoreSlim(maxConnections, maxConnections) : null;
	}

	/// <summary>Signals the sensor service that a signed sync arrived, so the topology is read
	/// now rather than after the interval. It is a bell and nothing rides it: the answer is a
	/// zero-finding acceptance either way, and what was received was verified before it rang.</summary>
	public Action<ICorrelationPayload, IPAddress>? ContactFrom { get; init; }

	/// <summary>Where a coordinator's membership arrives. Optional because the channels are
	/// useful apart: a mesh whose operator manages membership by hand needs the list and the
	/// syncs, and one that needs none of it installs neither.</summary>
	public LansaVio.Core.Enrollment.SensorSyncHandler? Syncs { get; init; }

	/// <summary>The signal handed back to a sync this sensor accepted, so the coordinator can
	/// ring it somewhere that wakes it. Answered as a header on a zero-finding acceptance
	/// rather than a status: 200 is what lets the same answer serve every correlation channel,
	/// which matters on a host that must never emit anything a monitor would read as a refusal
	/// it cannot repair. Authentication failures already answer 403 and are never signalled.</summary>
	public Func<string?>? AcceptedSignal { get; init; }

	public bool Ready => loop is { IsCompleted: false };
	public IPEndPoint? LocalEndpoint => listener?.LocalEndpoint as IPEndPoint;
	public ListenerMetrics Metrics { get; } = new();

	public static double UnixNow() => (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds;

	public void Start()
	{
		// Calling Start a second time does nothing, so there is never a second socket or a second
		// loop.
		if (loop is not null) return;
		// Only a literal address is accepted here, so a host name is rejected rather than being
		// resolved.
		if (!TextRules.TryParseStrict(settings.ListenHost, out var address)) throw new ArgumentException("listen_host must be an exact IP address");
		listener = new TcpListener(address, (int)settings.ListenPort);
		// The backlog comes from MaxPeers and is clamped to between 1 and 128, so a zero or a very
		// large setting still gives a usable queue.
		listener.Start(backlog: (int)Math.Clamp(settings.MaxPeers, 1, 128));
		loop = Task.Run(ServeAsync);
	}

	public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
	{
		["ready"] = Ready,
		["address"] = LocalEndpoint is { } e ? new object[] { e.Address.ToString(), e.Port } : null,
		["error"] = error,
		["metrics"] = Metrics.AsDictionary(),
	};

	private async Task ServeAsync()
	{
		var token = stopping.Token;
		while (!token.IsCancellationRequested)
		{
			Socket client;
			if (slots is not null)
			{
				try { await slots.WaitAsync(token).ConfigureAwait(false); }
				catch (OperationCanceledException) { return; }
			}
			try { client = await listener!.AcceptSocketAsync(token).ConfigureAwait(false); }
			catch (OperationCanceledException) { return; }
			catch (ObjectDisposedException) when (token.IsCancellationRequested) { return; }
			catch (SocketException ex)
			{
				// The slot taken before the accept is handed back here because no connection took
				// it; otherwise each socket error would permanently shrink the pool.
				slots?.Release();
				if (token.IsCancellationRequested) return;
				error = ex.SocketErrorCode.ToString();
				continue;
			}
			if (slots is null)
			{
				// With a single slot the connection is served inline, so the next accept waits
				// until this exchange and its orderly close finish; this is what limits the
				// listener to one connection at a time without a semaphore.
				await ServeOneAsync(client, token).ConfigureAwait(false);
				continue;
			}
			// The slot is released in finally, so a handler that throws or is cancelled still
			// frees it for the next connection.
			var running = Task.Run(async () => { try { await ServeOneAsync(client, token).ConfigureAwait(false); } finally { slots.Release(); } });
			// Finished work is forgotten as soon as a new one arrives. Without this the list
			// holds every connection the listener ever took for as long as it runs.
			lock (inFlight) { inFlight.RemoveAll(t => t.IsCompleted); inFlight.Add(running); }
		}
	}

	public async ValueTask DisposeAsync()
	{
		await stopping.CancelAsync().ConfigureAwait(false);
		listener?.Stop();
		// Only unblocks a waiter. The serve loop still holds the semaphore through its own
		// WaitAsync, and disposing it under that call is an ObjectDisposedException that
		// nothing handles, which ends the process. A handler stuck in a slow call therefore
		// holds the disposal back by up to the I/O timeout: shutting a receiver down then is a
		// bounded wait, not a race.
		var settled = true;
		if (loop is not null)
		{
			// The wait is the I/O timeout plus one second, so a connection that began just before
			// cancellation has time to reach its own deadline and return its slot.
			try { await loop.WaitAsync(CorrelationPublisher.IoTimeout + TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
			catch (TimeoutException) { settled = false; }
		}
		Task[] handled;
		// The list is copied under the lock so the loop can keep pruning it while the handlers are
		// awaited.
		lock (inFlight) handled = [.. inFlight];
		try { await Task.WhenAll(handled).WaitAsync(CorrelationPublisher.IoTimeout + TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
		catch (TimeoutException) { settled = false; }
		listener?.Dispose();
		// If the loop or a handler is still running after the wait, the token source and the
		// semaphore are left undisposed, since a late Release or WaitAsync on a disposed semaphore
		// would throw where nothing catches it.
		if (!settled) return;
		stopping.Dispose();
		slots?.Dispose();
	}

	/// One connection, bounded end to end by a deadline the caller owns, so the listener can
	/// wait on it and dispose the semaphore afterwards without guessing.
	private async Task ServeOneAsync(Socket client, CancellationToken token)
	{
		using (client)
		{
			try
			{
				// A deadline over the whole exchange, so one sensor showing a certificate and
				// then going quiet cannot hold a connection until the service is restarted.
				using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
				// The deadline is measured from after the accept, so it covers the handshake, the
				// head, the body and the answer together, but not the orderly close that follows.
				deadline.CancelAfter(CorrelationPublisher.IoTimeout);
				await HandleAsync(client, deadline).ConfigureAwait(false);
			}
			catch (AuthenticationException) { Metrics.TlsError(); }
			catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or CorrelationException or ObjectDisposedException) { }
			// Close with an orderly shutdown rather than the abort Dispose gives on close.
			// The answer has already gone out, so this cannot be heard as a refusal.
			await CloseGracefullyAsync(client).ConfigureAwait(false);
		}
	}

	/// Sends a FIN and drains what the peer still sends. Bounded by its own size and time,
	/// since the serving deadline may already have expired here.
	private static async Task CloseGracefullyAsync(Socket client)
	{
		try
		{
			// Shutting down the send side first lets the peer read the full answer before it sees
			// end of stream; after that the receive loop waits for the peer's own FIN.
			client.Shutdown(SocketShutdown.Send);
			using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(1));
			var buffer = new byte[16 * 1024];
			long drained = 0;
			// The drain stops at 1 MiB or after one second, whichever comes first, so a peer that
			// keeps sending cannot hold the slot open.
			while (drained < 1024 * 1024)
			{
				var count = await client.ReceiveAsync(new ArraySegment<byte>(buffer), limit.Token).ConfigureAwait(false);
				// Zero bytes means the peer closed its side, and the close is complete.
				if (count == 0) return;
				drained += count;
			}
		}
		catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException) { }
	}

	private async Task HandleAsync(Socket client, CancellationTokenSource deadline)
	{
		var token = deadline.Token;
		// The certificate is the only thing behind this handshake, and the port belongs to
		// the whole mesh.
		var ssl = new SslStream(new NetworkStream(client, ownsSocket: false));
		await using (ssl.ConfigureAwait(false))
		{
			await ssl.AuthenticateAsServerAsync(tls.ServerOptions(settings.AllowWeakHash), token).ConfigureAwait(false);
			var head = await HttpWire.ReadHeadAsync(ssl, token).ConfigureAwait(false);

			// Certificate channel: one signed list, replacing this member's cache whole.
			if (head.Target.StartsWith(ThreatListPrefix, StringComparison.Ordinal))
			{
				var name = head.Target[ThreatListPrefix.Length..];
				var listStatus = await ReceiveThreatListAsync(ssl, head, name, token).ConfigureAwait(false);
				// The request is counted only after the list has been read and judged, so a
				// connection that fails during the read is not counted at all.
				Metrics.Request();
				if (listStatus is 200 or 202) Metrics.ThreatList(); else Metrics.ThreatListRefusal();
				var bodyText = CorrelationSigning.HttpJson(listStatus);
				await ssl.WriteAsync(new ReadOnlyMemory<byte>(Encoding.ASCII.GetBytes($"HTTP/1.0 {listStatus} {Phrase(listStatus)}\r\nContent-Type: application/json\r\nContent-Length: {bodyText.Length}\r\nX-LansaVio-Sensor-ID: {settings.SensorId}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n{bodyText}")), token).ConfigureAwait(false);
				await ssl.FlushAsync(token).ConfigureAwait(false);
				return;
			}

			if (Syncs is not null && head.Target.Split('?', 2)[0] == LansaVio.Core.Enrollment.SensorSync.Path)
			{
				// Sync requests are not counted under requests, accepted or rejected; they have
				// only their own sync counters.
				var syncAnswer = ReceiveSync(ssl, head, head.Target, ((IPEndPoint)client.RemoteEndPoint!).Address.ToString());
				if (syncAnswer.Status is 200) Metrics.Sync(); else Metrics.SyncRefusal();
				// The signal is only requested for an accepted sync, and a refused sync never
				// carries it.
				var syncSignal = syncAnswer.Status == 200 ? AcceptedSignal?.Invoke() : null;
				// A 409 still gets the accepted body, so a conflict reads as a zero-finding
				// acceptance while keeping its own status.
				await RespondAsync(ssl, syncAnswer.Status, syncAnswer.Status is 200 or 409, token, syncSignal).ConfigureAwait(false);
				return;
			}

			if (renewals is not null && head.Target == LansaVio.Core.Enrollment.CertificateRenewal.Path)
			{
				Metrics.Request();
				var answer = await ReceiveRenewalAsync(ssl, head, ((IPEndPoint)client.RemoteEndPoint!).Address.ToString(), token).ConfigureAwait(false);
				if (answer.Status is 200) { Metrics.Renewal(); Metrics.Accepted(); } else { Metrics.RenewalRefusal(); Metrics.Rejected(); }
				await RespondJsonAsync(ssl, answer, token).ConfigureAwait(false);
				return;
			}

			var status = Validate(head.Target, head, out var length);
			Metrics.Request();
			if (status != 0)
			{
				Metrics.Rejected();
				await RespondAsync(ssl, status, false, token).ConfigureAwait(false);
				return;
			}
			var body = await HttpWire.ReadUpToAsync(ssl, head.Leftover, length, token).ConfigureAwait(false);
			if (body.Length != length)
			{
				Metrics.Rejected();
				await RespondAsync(ssl, 400, false, token).ConfigureAwait(false);
				return;
			}
			// Every correlation that fails verification is answered 403, whatever the reason it
			// was refused.
			ICorrelationPayload payload;
			try { payload = receiver.Receive(body, CorrelationTls.AsCertificate2(ssl.RemoteCertificate ?? throw new PeerIdentityException("peer certificate missing")), clock()); }
			catch (CorrelationException)
			{
				Metrics.Rejected();
				await RespondAsync(ssl, 403, false, token).ConfigureAwait(false);
				return;
			}
			// Only a verified correlation is allowed to start a sync.
			var signal = head.Values("X-LansaVio-Sync").FirstOrDefault();
			// The sync header is only acted on once the payload has been accepted, and the same
			// value is echoed back in the answer only if it passes IsSignal.
			if (LansaVio.Core.Enrollment.SensorSync.IsSignal(signal)) ContactFrom?.Invoke(payload!, ((IPEndPoint)client.RemoteEndPoint!).Address);
			Metrics.Accepted();
			accepted?.Invoke(payload, string.Join(", ", head.Values("User-Agent")));
			await RespondAsync(ssl, 200, true, token, signal).ConfigureAwait(false);
		}
	}

	private async Task<int> ReceiveThreatListAsync(SslStream ssl, HttpWire.Head head, string name, CancellationToken token)
	{
		// An unknown or malformed name answers 404 just like a missing handler, so the reply does
		// not reveal whether threat lists are installed.
		if (threatLists is null || !ThreatListName.IsMatch(name)) return 404;
		// No envelope of its own: the signature inside the body authenticates the content and
		// the certificate checks the sender. The length of a file is known up front, so a
		// chunked body is refused.
		if (head.Values("Transfer-Encoding").Count > 0) return 400;
		// Parameters such as charset are dropped and the media type is compared in lower case, so
		// "Text/Plain; charset=utf-8" passes.
		var contentType = head.Values("Content-Type").FirstOrDefault() is { } raw ? raw.Split(';', 2)[0].Trim().ToLowerInvariant() : "";
		if (contentType != "text/plain") return 415;
		var lengths = head.Values("Content-Length");
		if (lengths.Count != 1) return 400;
		// Surrounding whitespace is allowed but signs and thousands separators are not; a value
		// outside 1 to 8 MiB, or one that fails to parse, answers 413.
		if (!int.TryParse(lengths[0], System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, System.Globalization.CultureInfo.InvariantCulture, out var length)
			|| length < 1 || length > MaxThreatListBytes) return 413;
		// The certificate is what admits a connection at all, and membership is what decides
		// whether its signed bytes are worth taking notice of.
		string peer;
		try { peer = PeerIdentity.SensorIdFromCertificate(CorrelationTls.AsCertificate2(ssl.RemoteCertificate ?? throw new PeerIdentityException("peer certificate missing"))); }
		catch (PeerIdentityException) { return 403; }
		// Membership is checked before the body is read, so a non-member is refused without its
		// bytes being taken in.
		if (!settings.PeerSensorIds.Contains(peer, StringComparer.Ordinal)) return 403;
		var body = await HttpWire.ReadUpToAsync(ssl, head.Leftover, length, token).ConfigureAwait(false);
		if (body.Length != length) return 400;
		// The handler's status is returned as it stands, and it is what the metrics count as
		// accepted or refused.
		try { return threatLists(name, body, peer); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 503; }
	}

	private async Task<LansaVio.Core.Enrollment.CertificateRenewalAnswer> ReceiveRenewalAsync(SslStream ssl, HttpWire.Head head, string address, CancellationToken token)
	{
		if (head.Values("Transfer-Encoding").Count > 0) return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(400, "chunked bodies are not accepted");
		var contentType = head.Values("Content-Type").FirstOrDefault() is { } raw ? raw.Split(';', 2)[0].Trim().ToLowerInvariant() : "";
		if (contentType != "application/json") return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(415, "the body must be application/json");
		var lengths = head.Values("Content-Length");
		if (lengths.Count != 1) return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(400, "exactly one Content-Length is required");
		// The renewal body is limited to 32 KiB, with the same whitespace rule as the threat list.
		if (!int.TryParse(lengths[0], System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite, System.Globalization.CultureInfo.InvariantCulture, out var length) || length < 1 || length > LansaVio.Core.Enrollment.CertificateRenewal.MaxRequestBytes) return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(413, "the body must be 1 to 32768 bytes");
		var remote = ssl.RemoteCertificate;
		if (remote is null) return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(403, "a client certificate is required");
		var body = await HttpWire.ReadUpToAsync(ssl, head.Leftover, length, token).ConfigureAwait(false);
		if (body.Length != length) return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(400, "the body ended early");
		try { return renewals!(CorrelationTls.AsCertificate2(remote), body, address); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return LansaVio.Core.Enrollment.CertificateRenewalAnswer.Refused(503, "the server could not store the renewal; try again later"); }
	}

	private LansaVio.Core.Enrollment.SensorSyncAnswer ReceiveSync(SslStream ssl, HttpWire.Head head, string target, string address)
	{
		// The whole request must be understood before anything is answered. A GET that carried
		// a body would otherwise have had it served as if it were not there, and a response
		// that said nothing about it would leave the sender following an answer that never
		// read their request.
		if (!(head.Values("Transfer-Encoding").Count == 0 && (!head.Values("Content-Length").Any() || head.Values("Content-Length") is [{ } length] && length.Trim() == "0")))
			return LansaVio.Core.Enrollment.SensorSyncAnswer.Refused(400, "a sync request has no body");
		var targetParts = target.Split('?', 2);
		var query = targetParts.Length == 2 ? targetParts[1] : "";
		// A query of exactly 1024 characters is still accepted; the limit applies to the text
		// after the first '?'.
		if (query.Length > LansaVio.Core.Enrollment.SensorSync.MaxQueryLength) return LansaVio.Core.Enrollment.SensorSyncAnswer.Refused(400, "the query is longer than " + LansaVio.Core.Enrollment.SensorSync.MaxQueryLength + " characters");
		var remote = ssl.RemoteCertificate;
		if (remote is null) return LansaVio.Core.Enrollment.SensorSyncAnswer.Refused(403, "a client certificate is required");
		try { return Syncs!(CorrelationTls.AsCertificate2(remote), query, address); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return LansaVio.Core.Enrollment.SensorSyncAnswer.Refused(503, "the server could not answer the sync; try again later");
		}
	}

	private Task RespondJsonAsync(SslStream stream, LansaVio.Core.Enrollment.CertificateRenewalAnswer answer, CancellationToken token) =>
		RespondBytesAsync(stream, answer.Status, JsonSerializer.SerializeToUtf8Bytes(answer.Body), answer.RetryAfter, token);

	private async Task RespondBytesAsync(SslStream stream, int status, byte[] body, TimeSpan? retryAfter, CancellationToken token)
	{
		var head = $"HTTP/1.0 {status} {Phrase(status)}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}"
			+ (retryAfter is { } wait ? $"\r\nRetry-After: {Math.Max(1, (long)Math.Ceiling(wait.TotalSeconds))}" : "")
			+ $"\r\nX-LansaVio-Sensor-ID: {settings.SensorId}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
		await stream.WriteAsync(new ReadOnlyMemory<byte>(Encoding.ASCII.GetBytes(head)), token).ConfigureAwait(false);
		await stream.WriteAsync(new ReadOnlyMemory<byte>(body), token).ConfigureAwait(false);
		await stream.FlushAsync(token).ConfigureAwait(false);
	}

	private static int Validate(string target, HttpWire.Head head, out int length)
	{
		length = 0;
		if (target != "/v1/correlation") return 404;
		if (head.Values("Transfer-Encoding").Count > 0) return 400;
		var contentType = head.Values("Content-Type").FirstOrDefault() is { } raw ? raw.Split(';', 2)[0].Trim().ToLowerInvariant() : "";
		if (contentType != "application/json") return 415;
		var lengths = head.Values("Content-Length");
		if (lengths.Count != 1) return 400;
		// Unlike the other channels, NumberStyles.Integer also allows a leading sign, but "-5" and
		// "+0" still fail the range check, which only admits 1 to 8 KiB.
		if (!int.TryParse(lengths[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out length)
			|| length < 1 || length > 8 * 1024) return 413;
		return 0;
	}

	private async Task RespondAsync(SslStream stream, int status, bool accepted, CancellationToken token, string? signal = null)
	{
		// The body depends only on whether the request was accepted, never on its status, so every
		// correlation channel sends the same two answers.
		var body = Encoding.ASCII.GetBytes(accepted ? "{\"accepted\":true,\"findings\":0}" : "{\"accepted\":false}");
		var head = $"HTTP/1.0 {status} {Phrase(status)}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nX-LansaVio-Sensor-ID: {settings.SensorId}{(LansaVio.Core.Enrollment.SensorSync.IsSignal(signal) ? $"\r\nX-LansaVio-Sync: {signal}" : "")}\r\nConnection: close\r\n\r\n";
		await stream.WriteAsync(new ReadOnlyMemory<byte>(Encoding.ASCII.GetBytes(head)), token).ConfigureAwait(false);
		await stream.WriteAsync(new ReadOnlyMemory<byte>(body), token).ConfigureAwait(false);
		await stream.FlushAsync(token).ConfigureAwait(false);
	}

	private static string Phrase(int status) => status switch
	{
		200 => "OK", 202 => "Accepted", 400 => "Bad Request", 404 => "Not Found",
		403 => "Forbidden", 409 => "Conflict", 413 => "Request Entity Too Large",
		415 => "Unsupported Media Type", 422 => "Unprocessable Entity", 429 => "Too Many Requests", 501 => "Not Implemented",
		503 => "Service Unavailable",
		_ => "Error",
	};
}
