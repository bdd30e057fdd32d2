/*
 * Queues serialized correlation payloads in two lanes and delivers them to the configured peers
 * over HTTPS, one at a time, from a single background loop. Publish adds bytes to a lane under the
 * gate lock and signals the wake semaphore. RunAsync asks NextDelivery for the next item whose
 * peer is not backing off, alternating lanes and dropping expired items, and then calls SendAsync.
 * SendAsync connects, runs TLS, checks the peer certificate identity, posts the body and validates
 * the response. A failure moves the item to the next endpoint and backs off the failed URL.
 * Nothing is sent until Start runs the loop, and DisposeAsync stops it and clears both lanes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

/// <summary>Bounded HTTPS sender with equal per-peer attempts and independent payload lanes.</summary>
public sealed class CorrelationPublisher : IAsyncDisposable
{
    /// <summary>
    /// Bounds one whole peer exchange in SendAsync, from DNS lookup to response body, and with one
    /// extra second bounds how long DisposeAsync waits for the loop.
    /// </summary>
    public static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(5);

    // 4xx codes that mean the peer rejected this payload itself and will reject the
    // same bytes on every retry. Any other status stays retryable.
    private static readonly HashSet<int> PayloadRefusals = new() { 400, 409, 413, 415, 422 };

    private readonly object gate = new();
    /// <summary>
    /// Field next is an index into settings.Endpoints, expiresAt is in Unix seconds, and requeued
    /// marks an item that has failed at least once; both lanes are read and written only under
    /// gate.
    /// </summary>
    private readonly Queue<(byte[] body, int next, double expiresAt, string? track, bool requeued)> responseable = new();
    private readonly Queue<(byte[] body, int next, double expiresAt, string? track, bool requeued)> exempt = new();
    /// <summary>
    /// Tracks of delivered payloads, in delivery order, taken by TryTakeConfirmed; RunAsync trims
    /// it to MaxConfirmed, dropping the oldest first.
    /// </summary>
    private readonly ConcurrentQueue<string> confirmed = new();
    /// <summary>
    /// Stopwatch timestamps per endpoint URL; a missing entry or a past timestamp means the URL may
    /// be tried now.
    /// </summary>
    private readonly Dictionary<string, long> backoffUntil = new(StringComparer.Ordinal);
    /// <summary>
    /// Last authenticated sensor id per URL; Status reports only how many URLs have one.
    /// </summary>
    private readonly Dictionary<string, string> peerIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at zero and gets one release per queued item, so a surplus count only makes the loop
    /// rescan.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0);
    private readonly CancellationTokenSource stopping = new();
    private readonly CorrelationSettings settings;
    private readonly CorrelationTls tls;
    private readonly string userAgent;
    private Task? worker;
    /// <summary>
    /// Each counter covers a lane's queued items plus its in-flight item, because it is decremented
    /// only when an item is sent, refused, expired or given up.
    /// </summary>
    private long pendingResponseable;
    private long pendingExempt;
    private const int MaxConfirmed = 256;
    /// <summary>
    /// Set so that the next scan starts with the lane that was not just served.
    /// </summary>
    private bool preferExempt;
    private bool stopped;
    /// <summary>
    /// Latest accepted sync header value, written by the loop and read through SyncSignal.
    /// </summary>
    private string? syncSignal;

    public PublisherMetrics Metrics { get; } = new();

    public CorrelationPublisher(CorrelationSettings settings, CorrelationTls tls, string userAgent)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(tls);
        ArgumentException.ThrowIfNullOrEmpty(userAgent);
        // CorrelationSettings is immutable but not proof of a previously successful disk
        // validation (it can be assembled directly), so re-check it at this boundary.
        settings.Validate();
        // The local id must be non-empty because Publish matches payload ids against it and
        // SendAsync refuses any peer that presents it.
        if (settings.SensorId.Length == 0)
        {
            throw new ArgumentException("publisher requires sensor_id");
        }

        this.settings = settings;
        this.tls = tls;
        this.userAgent = userAgent;
    }

    /// <summary>
    /// Includes any item that is being sent at that moment.
    /// </summary>
    public long Pending { get { lock (gate) { return pendingResponseable + pendingExempt; } } }

    /// <summary>True only while the single drain loop is still running; it turns false once
    /// the publisher shuts down or its task completes.</summary>
    public bool Ready { get { var current = worker; return current is not null && !current.IsCompleted && !Volatile.Read(ref stopped); } }

    public string? SyncSignal { get { return Volatile.Read(ref syncSignal); } }

    public void Start()
    {
        lock (gate)
        {
            if (stopped)
            {
                throw new CorrelationException("publisher is shut down");
            }
            // Repeated calls reuse the one loop; calls after DisposeAsync throw instead.
            worker ??= Task.Run(RunAsync);
        }
    }

    // Two lanes, each with its own body queue and share of the pending cap:
    // responseable payloads and response-exempt payloads.
    public bool Publish(ICorrelationPayload payload, string? track = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!string.Equals(payload.SensorId, settings.SensorId, StringComparison.Ordinal))
        {
            throw new ArgumentException("publisher accepts only local-sensor payloads");
        }
        byte[] body = payload.ToBytes();
        // Example: an envelope observed at 1000.0 with a window of 60 and a skew of 5 expires at
        // 1065.0, after which NextDelivery drops it as stale.
        double expiresAt = (payload is CorrelationIntervalSummary summary
                ? summary.IntervalStart
                : ((CorrelationEnvelope)payload).ObservedAt)
            + settings.WindowSeconds + settings.ClockSkewSeconds;
        // With no peers the payload counts as accepted but is never queued, so no queued item ever
        // needs an endpoint index.
        if (settings.Endpoints.Count == 0)
        {
            return true;
        }
        bool exemptLane = payload.ResponseExempt;
        lock (gate)
        {
            if (stopped)
            {
                return false;
            }
            // Each lane is capped on its own: with MaxEvents 100 there can be 100 responseable and
            // 100 exempt items, the 200 total that Status reports.
            if ((exemptLane ? pendingExempt : pendingResponseable) >= settings.MaxEvents)
            {
                Metrics.DroppedQueueFull(exemptLane);
                return false;
            }
            (exemptLane ? exempt : responseable).Enqueue((body, 0, expiresAt, track, false));
            if (exemptLane)
            {
                pendingExempt++;
            }
            else
            {
                pendingResponseable++;
            }
            Metrics.Enqueued(exemptLane);
        }
        try
        {
            // The release happens outside the lock, and DisposeAsync may dispose the semaphore
            // between the two, so that exception is ignored.
            wake.Release();
        }
        catch (ObjectDisposedException)
        {
        }
        return true;
    }

    public bool TryTakeConfirmed([NotNullWhen(true)] out string? track)
    {
        return confirmed.TryDequeue(out track);
    }

    public IReadOnlyDictionary<string, object?> Status()
    {
        lock (gate)
        {
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["ready"] = Ready,
                ["pending"] = pendingResponseable + pendingExempt,
                ["lanes"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["responseable"] = pendingResponseable,
                    ["response_exempt"] = pendingExempt,
                },
                ["caps"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["pending_per_lane"] = settings.MaxEvents,
                    ["total_pending"] = settings.MaxEvents * 2L,
                },
                ["peers"] = settings.Endpoints.Count,
                ["authenticated_peers"] = peerIdentities.Count,
                ["metrics"] = Metrics.AsDictionary(),
            };
        }
    }

    /// <summary>
    /// Sets stopped first so Publish and Start refuse, then cancels to break the wait or the send,
    /// waits a bounded time for the loop, and only then clears the lanes; if the loop overruns its
    /// wait, disposal continues anyway.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            stopped = true;
        }
        await stopping.CancelAsync().ConfigureAwait(false);
        wake.Release();
        if (worker is not null)
        {
            try
            {
                await worker.WaitAsync(IoTimeout + TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
            }
        }
        lock (gate)
        {
            responseable.Clear();
            exempt.Clear();
            pendingResponseable = 0;
            pendingExempt = 0;
        }
        stopping.Dispose();
        wake.Dispose();
    }

    private async Task RunAsync()
    {
        while (!stopping.IsCancellationRequested)
        {
            // The monotonic timestamp is compared with back-off deadlines and the wall time in
            // seconds with payload expiry.
            var now = Stopwatch.GetTimestamp();
            var wallNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            (byte[] body, int next, bool exempt, double expiresAt, string? track, bool requeued)? item;
            TimeSpan? wait;
            lock (gate)
            {
                (item, wait) = NextDelivery(now, wallNow);
            }
            if (item is null)
            {
                try
                {
                    // Sleeps until a Publish signal or until the earliest back-off ends, or one
                    // second when NextDelivery found nothing blocked.
                    await wake.WaitAsync(
                        wait ?? TimeSpan.FromSeconds(1),
                        stopping.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }
            var delivery = item.Value;
            var current = settings.Endpoints[delivery.next];
            try
            {
                var authenticatedPeerId =
                    await SendAsync(current, delivery.body, current.SensorId, stopping.Token).ConfigureAwait(false);
                Metrics.SentOk(delivery.exempt);
                lock (gate)
                {
                    // The pending count drops only now that the item has been delivered.
                    if (delivery.exempt) pendingExempt--; else pendingResponseable--;
                    peerIdentities[current.Url] = authenticatedPeerId;
                    if (delivery.track is not null)
                    {
                        confirmed.Enqueue(delivery.track);
                        // A bounded FIFO keeps confirmations from growing without limit
                        // when they are not drained.
                        while (confirmed.Count > MaxConfirmed)
                        {
                            confirmed.TryDequeue(out _);
                        }
                    }
                    // A successful exchange clears any back-off for this URL.
                    backoffUntil.Remove(current.Url);
                }
            }
            catch (PeerRejectedException)
            {
                // The peer refused this payload itself; retrying the same bytes cannot
                // succeed, so drop it.
                Metrics.DroppedRejected(delivery.exempt);
                lock (gate)
                {
                    if (delivery.exempt) pendingExempt--; else pendingResponseable--;
                }
                // A refusal drops only the payload and leaves the peer out of back-off.
                continue;
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // The dequeued item's pending count is left as it is here; DisposeAsync zeroes
                // both counters.
                break;
            }
            catch (Exception)
            {
                Metrics.Failed(delivery.exempt);
                lock (gate)
                {
                    // The item is retried only if more than one second remains: expiresAt 1065.0
                    // at wall time 1064.5 leaves 0.5, so it is dropped as parked.
                    var remaining = delivery.expiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                    if (!stopping.IsCancellationRequested && remaining > 1.0)
                    {
                        var queue = delivery.exempt ? exempt : responseable;
                        // Requeued at the tail with the next endpoint in rotation: with three
                        // endpoints, index 2 becomes 0.
                        queue.Enqueue((delivery.body, (delivery.next + 1) % settings.Endpoints.Count, delivery.expiresAt, delivery.track, true));
                    }
                    else
                    {
                        Metrics.DroppedParked(delivery.exempt);
                        if (delivery.exempt) pendingExempt--; else pendingResponseable--;
                    }
                    // The failed URL waits 30 seconds, measured in Stopwatch ticks, before any
                    // item aimed at it is tried again.
                    backoffUntil[current.Url] = Stopwatch.GetTimestamp() + 30 * Stopwatch.Frequency;
                }
            }
        }
    }

    /// <summary>
    /// Runs under gate and walks each lane once: expired items are dropped, the first item whose
    /// URL is free is returned, and blocked items go back to the tail in their old order. The wait
    /// returned is the shortest remaining back-off among the blocked items, or null when the lanes
    /// are empty.
    /// </summary>
    private (
        (byte[] body, int next, bool exempt, double expiresAt, string? track, bool requeued)? item,
        TimeSpan? wait) NextDelivery(long now, double wallNow)
    {
        TimeSpan? wait = null;
        foreach (var exemptLane in preferExempt ? new[] { true, false } : new[] { false, true })
        {
            var queue = exemptLane ? exempt : responseable;
            var count = queue.Count;
            // The count is read once so that items re-enqueued during this pass are not visited
            // again.
            for (var i = 0; i < count; i++)
            {
                var item = queue.Dequeue();
                if (wallNow > item.expiresAt)
                {
                    if (exemptLane) pendingExempt--; else pendingResponseable--;
                    Metrics.DroppedStale(exemptLane);
                    continue;
                }
                // URLs without an entry give 0, which is never later than now, so they count as
                // free.
                var until = backoffUntil.GetValueOrDefault(settings.Endpoints[item.next].Url);
                if (until <= now)
                {
                    preferExempt = !exemptLane;
                    return ((item.body, item.next, exemptLane, item.expiresAt, item.track, item.requeued), null);
                }
                queue.Enqueue(item);
                // Example: a deadline 2.5 times Stopwatch.Frequency ticks ahead gives a 2.5 second
                // wait.
                var candidate = TimeSpan.FromSeconds((until - now) / (double)Stopwatch.Frequency);
                if (wait is null || candidate < wait.Value) wait = candidate;
            }
        }
        return (null, wait);
    }

    private async Task<string> SendAsync(PeerEndpoint endpoint, byte[] body, string expectedSensorId, CancellationToken stoppingToken)
    {
        // Linked so that either the per-exchange deadline or shutdown cancels every step below.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        deadline.CancelAfter(IoTimeout);
        var token = deadline.Token;
        try
        {
        using var socket = await ConnectAsync(endpoint, token).ConfigureAwait(false);
        // Neither wrapper closes the layer beneath it; the using declarations dispose the TLS
        // stream, then the network stream, then the socket.
        await using var transport = new NetworkStream(socket, ownsSocket: false);
        await using var ssl = new SslStream(transport, leaveInnerStreamOpen: true);
        await ssl.AuthenticateAsClientAsync(tls.ClientOptions(endpoint.Host), token).ConfigureAwait(false);
        // The certificate's sensor identity must be the configured peer's and never our own.
        if (ssl.RemoteCertificate is not { } peerCertificate)
        {
            throw new CorrelationException("HTTPS connection has no authenticated peer certificate");
        }
        var peerId = PeerIdentity.SensorIdFromCertificate(CorrelationTls.AsCertificate2(peerCertificate));
        // The certificate must name the configured peer and must not carry the local sensor id.
        if (string.Equals(peerId, settings.SensorId, StringComparison.Ordinal))
        {
            throw new PeerIdentityException("peer certificate uses the local sensor identity");
        }
        if (!string.Equals(peerId, expectedSensorId, StringComparison.Ordinal))
        {
            throw new PeerIdentityException("peer certificate sensor identity does not match configured peer");
        }
        await ssl.WriteAsync(BuildRequest(endpoint, body), token).ConfigureAwait(false);
        await ssl.FlushAsync(token).ConfigureAwait(false);
        var head = await HttpWire.ReadHeadAsync(ssl, token).ConfigureAwait(false);
        var status = HttpWire.StatusCode(head.StartLine);
        // The body is read with a limit one byte above the cap, so a longer body shows up as 2049
        // bytes and is refused.
        var response = await HttpWire.ReadResponseBodyAsync(ssl, head, 2049, token).ConfigureAwait(false);
        if (response.Length > 2048)
        {
            throw new CorrelationException("peer response exceeds byte cap");
        }
        // Repeated headers are joined with commas, so a response carrying more than one value can
        // never match the single certificate id.
        var responseSensor = string.Join(", ", head.Values("X-LansaVio-Sensor-ID"));
        if (status is not (200 or 202))
        {
            // An authenticated peer that actively refuses this payload is evidence the
            // peer is healthy; back-off and retrying the exact same bytes is wasted
            // connection churn. Keep the typed marker so RunAsync can drop that payload
            // outright, distinct from a transient failure that is worth requeueing and
            // backing off for.
            if (PayloadRefusals.Contains(status) && string.Equals(responseSensor, peerId, StringComparison.Ordinal))
            {
                throw new PeerRejectedException(status);
            }
            throw new CorrelationException($"peer returned HTTP {status}");
        }
        if (!string.Equals(responseSensor, peerId, StringComparison.Ordinal))
        {
            throw new PeerIdentityException("peer response identity does not match certificate URI SAN");
        }
        // The response is already authenticated to this certificate.
        var syncValues = head.Values("X-LansaVio-Sync");
        // The signal is taken only when exactly one sync header is present and SensorSync accepts
        // its value.
        if (syncValues.Count == 1 && SensorSync.IsSignal(syncValues[0]))
        {
            Volatile.Write(ref syncSignal, syncValues[0]);
        }
        return peerId;
        }
        catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
        {
            throw new CorrelationException("peer exchange exceeded total I/O deadline");
        }
    }

    /// <summary>
    /// Tries each resolved address in order and returns the first socket that connects. Socket
    /// errors move on to the next address, while any other error such as cancellation disposes the
    /// socket and propagates. An empty address list raises HostNotFound.
    /// </summary>
    internal static async Task<Socket> ConnectAsync(PeerEndpoint endpoint, CancellationToken token)
    {
        IPAddress[] addresses;
        if (IPAddress.TryParse(endpoint.Host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            addresses = await Dns.GetHostAddressesAsync(endpoint.Host, token).ConfigureAwait(false);
        }
        SocketException? lastError = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), token).ConfigureAwait(false);
                return socket;
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                lastError = ex;
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
        throw lastError ?? new SocketException((int)SocketError.HostNotFound);
    }

    private byte[] BuildRequest(PeerEndpoint endpoint, byte[] body)
    {
        // A host containing a colon is an IPv6 literal and is bracketed: host fe80::1 on port 8443
        // gives the header value [fe80::1]:8443.
        var hostHeader = endpoint.Host.Contains(':', StringComparison.Ordinal)
            ? $"[{endpoint.Host}]"
            : endpoint.Host;
        if (endpoint.Port != 443)
        {
            hostHeader += ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture);
        }
        var length = body.Length.ToString(CultureInfo.InvariantCulture);
        // Each connection carries exactly one request, hence Connection: close, and identity
        // encoding keeps the response body uncompressed for the byte cap.
        var head =
            $"POST {endpoint.RequestTarget} HTTP/1.1\r\n" +
            $"Host: {hostHeader}\r\n" +
            "Accept-Encoding: identity\r\n" +
            "Content-Type: application/json\r\n" +
            $"Content-Length: {length}\r\n" +
            $"User-Agent: {userAgent}\r\n" +
            "Connection: close\r\n\r\n";
        var headBytes = Encoding.ASCII.GetBytes(head);
        var frame = new byte[headBytes.Length + body.Length];
        headBytes.CopyTo(frame, 0);
        body.CopyTo(frame, headBytes.Length);
        return frame;
    }
}

/// <summary>
/// The peer actively refused this payload with a well-formed 4xx, as opposed to being
/// unreachable or erroring.
/// </summary>
public sealed class PeerRejectedException : CorrelationException
{
    /// <summary>
    /// Keeps the refused HTTP status available to handlers.
    /// </summary>
    public PeerRejectedException(int status)
        : base("peer refused the payload with HTTP " + status.ToString(System.Globalization.CultureInfo.InvariantCulture))
    {
        Status = status;
    }

    public int Status { get; }
}
