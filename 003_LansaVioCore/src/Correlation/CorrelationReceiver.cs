/*
 * Admits authenticated correlation payloads (detection envelopes and interval summaries) from peer
 * sensors, rejecting each bad one with an HTTP-style status code and a per-cause metric. Receive
 * decodes the body, derives the sender from the TLS certificate, then calls Admit. Admit checks
 * the identity, time window, replays, duplicate intervals and the peer allow-list and cap. It then
 * records the payload in one of two bounded lanes, chosen by ResponseExempt. The lanes and the
 * remote-sensor table are shared state, read and changed only under one lock, and each admission
 * first expires stale entries in all three.
 */
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

/// <summary>
/// One admitted response (with its
/// response exemption): two independently bounded replay lanes so severity-
/// exempt response summaries replay regardless of interleaving under flood,
/// both counted apart from detection entries by ReceiverMetrics, which also
/// exposes the seen RemoteSensorsLastSeen snapshot.
/// </summary>
public sealed class CorrelationReceiver
{
    /// <summary>
    /// Status codes carried by CorrelationRejectedException; time-window rejections use a literal
    /// 422 instead.
    /// </summary>
    private const int Forbidden = 403;
    private const int Conflict = 409;
    private const int ServiceUnavailable = 503;

    private readonly CorrelationSettings settings;
    /// <summary>
    /// Used only when no peerAuthorizer is supplied; sensor ids are matched ordinally, so case
    /// matters.
    /// </summary>
    private readonly HashSet<string> allowedPeers;
    private readonly Func<string, X509Certificate2, bool>? peerAuthorizer;
    private readonly object gate = new();
    /// <summary>
    /// Lane for payloads whose ResponseExempt is false; each lane evicts against its own MaxEvents
    /// cap, so a flood in one lane cannot push entries out of the other.
    /// </summary>
    private readonly Lane responseable = new();
    private readonly Lane exempt = new();
    /// <summary>
    /// Remote sensor id mapped to the `now` of its latest admission; entries drop out in Expire
    /// once older than the window plus skew.
    /// </summary>
    private readonly Dictionary<string, double> remoteSensors = new(StringComparer.Ordinal);

    public CorrelationReceiver(
        CorrelationSettings settings,
        Func<string, X509Certificate2, bool>? peerAuthorizer = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        // A local id is required because RegisterRemote refuses any peer that presents this same
        // id.
        if (settings.SensorId.Length == 0)
            throw new ArgumentException("correlation receiver requires a local sensor_id");
        this.settings = settings;
        this.peerAuthorizer = peerAuthorizer;
        allowedPeers = new HashSet<string>(settings.PeerSensorIds, StringComparer.Ordinal);
    }

    public ReceiverMetrics Metrics { get; } = new();

    public IReadOnlyDictionary<string, double> RemoteSensorsLastSeen
    {
        get
        {
            // Returns a sorted copy built under the lock, so callers never see the live table
            // while another thread changes it.
            lock (gate)
                return new SortedDictionary<string, double>(remoteSensors, StringComparer.Ordinal);
        }
    }

    public ICorrelationPayload Receive(
        ReadOnlySpan<byte> body,
        X509Certificate2 peerCertificate,
        double now)
    {
        ArgumentNullException.ThrowIfNull(peerCertificate);
        if (!double.IsFinite(now))
            throw new ArgumentException("received_at must be finite");
        // Failures are counted by stage: decode errors as malformed, certificate errors as
        // identity rejections rewrapped with 403, and everything later inside Admit.
        ICorrelationPayload payload;
        try
        {
            payload = CorrelationPayloadDecoder.DecodePayload(body, 8192);
        }
        catch (CorrelationRejectedException)
        {
            Metrics.RejectedMalformed();
            throw;
        }
        string identity;
        try
        {
            identity = PeerIdentity.SensorIdFromCertificate(peerCertificate);
        }
        catch (PeerIdentityException exception)
        {
            Metrics.RejectedIdentity();
            throw new CorrelationRejectedException(exception.Message, Forbidden, exception);
        }
        Admit(payload, identity, peerCertificate, now);
        // Counted only after Admit succeeds, and only for envelopes when the setting is on;
        // heartbeats and "correlation."-prefixed categories are left out.
        if (payload is CorrelationEnvelope envelope
            && settings.RecordRemoteObservations
            && envelope.Category != "sensor.heartbeat"
            && !envelope.Category.StartsWith("correlation.", StringComparison.Ordinal))
            Metrics.RemoteObservationSeen();
        return payload;
    }

    private void Admit(ICorrelationPayload payload, string authenticatedSensorId,
        X509Certificate2 peerCertificate, double now)
    {
        CorrelationIntervalSummary? summary = payload as CorrelationIntervalSummary;
        CorrelationEnvelope? envelope = payload as CorrelationEnvelope;
        lock (gate)
        {
            // Expiring first frees replay keys, interval keys and peer slots whose time has
            // passed, before this payload is checked against them.
            Expire(now);
            Lane lane = payload.ResponseExempt ? exempt : responseable;
            // The sender claimed in the payload must equal the certificate-derived id, so one peer
            // cannot record entries under another's name.
            if (!string.Equals(authenticatedSensorId, payload.SensorId, StringComparison.Ordinal))
            {
                Metrics.RejectedIdentity();
                throw new CorrelationRejectedException(
                    summary == null
                        ? "certificate identity does not match envelope sensor_id"
                        : "certificate identity does not match summary sensor_id",
                    Forbidden);
            }
            // A summary is checked by its interval end for the future bound and its start for the
            // past bound; an envelope uses ObservedAt for both. With now 1000, WindowSeconds 300
            // and ClockSkewSeconds 30, latestTime above 1030 or earliestTime below 670 is rejected
            // with 422.
            double latestTime = summary?.IntervalEnd ?? envelope!.ObservedAt;
            double earliestTime = summary?.IntervalStart ?? envelope!.ObservedAt;
            if (latestTime > now + settings.ClockSkewSeconds)
            {
                Metrics.RejectedSkew();
                throw new CorrelationRejectedException(
                    summary == null
                        ? "event timestamp is too far in the future"
                        : "summary interval is too far in the future", 422);
            }
            if (earliestTime < now - settings.WindowSeconds - settings.ClockSkewSeconds)
            {
                Metrics.RejectedSkew();
                throw new CorrelationRejectedException(
                    summary == null
                        ? "event timestamp is outside the correlation window"
                        : "summary interval is outside the correlation window", 422);
            }
            // The NUL separator and the detection/summary tag keep an event id and a summary id
            // with the same text as distinct keys, e.g. "a\0detection:e1".
            string key = summary == null
                ? payload.SensorId + "\0detection:" + envelope!.EventId
                : payload.SensorId + "\0summary:" + summary.SummaryId;
            // Replays are checked across both lanes, so a payload cannot be accepted a second time
            // by changing its exemption flag.
            if (responseable.Replays.ContainsKey(key) || exempt.Replays.ContainsKey(key))
            {
                Metrics.RejectedReplay();
                throw new CorrelationRejectedException(
                    summary == null ? "replayed correlation event" : "replayed correlation summary",
                    Conflict);
            }
            string? intervalKey = null;
            if (summary != null)
            {
                // The "R" invariant format gives round-trip text for the interval bounds, so the
                // same interval always yields the same key whatever the culture.
                ReadOnlySpan<string> parts =
                [
                    summary.SensorId, summary.Family, summary.ServiceRouteHash,
                    summary.IntervalStart.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    summary.IntervalEnd.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                ];
                intervalKey = string.Join('\0', parts);
                // Unlike replay keys, duplicate intervals are checked only within the payload's
                // own lane.
                if (lane.Intervals.ContainsKey(intervalKey))
                {
                    Metrics.RejectedDuplicateInterval();
                    throw new CorrelationRejectedException(
                        "duplicate sensor service interval", Conflict);
                }
            }
            // Runs after every other check so a rejected payload never claims a peer slot or
            // refreshes a last-seen time.
            RegisterRemote(authenticatedSensorId, peerCertificate, now);
            double expiry = now + settings.WindowSeconds + settings.ClockSkewSeconds;
            // Evicting until the count drops below MaxEvents leaves room for the add, so a lane
            // never holds more than MaxEvents entries.
            while (lane.Order.Count >= settings.MaxEvents)
            {
                lane.RemoveOldest();
                Metrics.ReplayEviction(payload.ResponseExempt);
            }
            // The interval key may expire before the replay key. With now 1000, W 300, S 30 and
            // IntervalEnd 900, the replay key expires at 1330 and the interval key at min(1330,
            // 1230) = 1230.
            lane.Add(key, expiry, intervalKey,
                Math.Min(expiry, latestTime + settings.WindowSeconds + settings.ClockSkewSeconds));
            Metrics.Accepted(summary != null, payload.ResponseExempt);
        }
    }

    private void RegisterRemote(string sensorId, X509Certificate2 peerCertificate, double now)
    {
        if (string.Equals(sensorId, settings.SensorId, StringComparison.Ordinal))
            throw new CorrelationRejectedException("remote sensor cannot use local identity", Forbidden);
        // A supplied authorizer fully replaces the configured allow-list and also sees the
        // certificate.
        bool allowed = peerAuthorizer == null
            ? allowedPeers.Contains(sensorId)
            : peerAuthorizer(sensorId, peerCertificate);
        if (!allowed)
        {
            Metrics.RejectedIdentity();
            throw new CorrelationRejectedException("remote sensor identity is not configured", Forbidden);
        }
        // A sensor already in the table may always refresh; only a new sensor is refused once
        // MaxPeers is reached, with 503.
        if (!remoteSensors.ContainsKey(sensorId) && remoteSensors.Count >= settings.MaxPeers)
        {
            Metrics.RejectedPeerCap();
            throw new CorrelationRejectedException("remote sensor cap reached", ServiceUnavailable);
        }
        remoteSensors[sensorId] = now;
    }

    private void Expire(double now)
    {
        responseable.Expire(now);
        exempt.Expire(now);
        // The same lower bound Admit uses for old payloads, so a peer is dropped once it has been
        // silent for the window plus skew.
        double threshold = now - settings.WindowSeconds - settings.ClockSkewSeconds;
        List<string> stale = new();
        foreach (var (sensorId, lastSeen) in remoteSensors)
            if (lastSeen <= threshold)
                stale.Add(sensorId);
        foreach (string sensorId in stale)
            remoteSensors.Remove(sensorId);
    }

    /// <summary>One bounded replay lane (a lane per response class).</summary>
    private sealed class Lane
    {
        /// <summary>
        /// Replay key to its node in Order, allowing removal by key or from the oldest end.
        /// </summary>
        public Dictionary<string, LinkedListNode<Entry>> Replays { get; } = new(StringComparer.Ordinal);
        public LinkedList<Entry> Order { get; } = new();
        /// <summary>
        /// Interval key to its own expiry, kept apart from Replays because it can expire earlier.
        /// </summary>
        public Dictionary<string, double> Intervals { get; } = new(StringComparer.Ordinal);

        public void Add(string key, double expiry, string? intervalKey, double intervalExpiry)
        {
            Replays[key] = Order.AddLast(new Entry(key, expiry, intervalKey));
            if (intervalKey != null)
                Intervals[intervalKey] = intervalExpiry;
        }

        public void RemoveOldest()
        {
            LinkedListNode<Entry> oldest = Order.First!;
            Order.RemoveFirst();
            // Eviction also drops the entry's interval key, so an evicted summary's interval can
            // be accepted again.
            Replays.Remove(oldest.Value.Key);
            if (oldest.Value.IntervalKey != null)
                Intervals.Remove(oldest.Value.IntervalKey);
        }

        public void Expire(double now)
        {
            // The whole list is walked rather than stopping at the first live entry, since
            // expiries are based on the caller's `now` and need not rise along insertion order;
            // `next` is captured before removal.
            for (LinkedListNode<Entry>? node = Order.First; node != null;)
            {
                LinkedListNode<Entry>? next = node.Next;
                if (node.Value.Expiry <= now)
                {
                    Order.Remove(node);
                    Replays.Remove(node.Value.Key);
                }
                node = next;
            }
            List<string> stale = new();
            foreach (var (key, expiry) in Intervals)
                if (expiry <= now)
                    stale.Add(key);
            foreach (string key in stale)
                Intervals.Remove(key);
        }

        internal readonly record struct Entry(string Key, double Expiry, string? IntervalKey);
    }
}
