/*
 * Counts events for payloads as they are enqueued, delivered, failed, refused by a peer or
 * dropped. Most events have two 64-bit counters, one for response-exempt payloads and one for the
 * rest, and the internal recorder methods choose between them with a flag. Increments and reads
 * both go through Interlocked, so recorders on different threads never lose a count. AsDictionary
 * turns the counters into a report keyed by snake_case names.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Correlation;

public sealed class PublisherMetrics
{
    /// <summary>
    /// Each of these counters except identityFailures has a responseExempt twin below that counts
    /// the same event for exempt payloads.
    /// </summary>
    private long enqueued;
    private long droppedQueueFull;
    private long delivered;
    private long failed;
    private long identityFailures;
    private long responseExemptEnqueued;
    private long responseExemptDroppedQueueFull;
    private long responseExemptDelivered;
    private long responseExemptFailed;
    // A peer whose transport was fine and whose HTTP status was not 200. Split out so a peer
    // showing up here forever reads as a configuration problem rather than a network one.
    private long rejectedByPeer;
    private long responseExemptRejectedByPeer;
    private long droppedStale;
    private long responseExemptDroppedStale;
    // A payload that failed with too little of its window left to retry, dropped after its failure was counted.
    private long droppedParked;
    private long responseExemptDroppedParked;

    /// <summary>
    /// The flag selects a field reference before the increment, so each call bumps exactly one
    /// counter. For example, Enqueued(true) adds one to responseExemptEnqueued and leaves enqueued
    /// alone. The recorder methods below follow the same pattern.
    /// </summary>
    internal void Enqueued(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptEnqueued : ref enqueued);
    internal void DroppedQueueFull(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptDroppedQueueFull : ref droppedQueueFull);
    internal void SentOk(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptDelivered : ref delivered);
    internal void DroppedRejected(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptRejectedByPeer : ref rejectedByPeer);
    internal void Failed(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptFailed : ref failed);
    internal void DroppedParked(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptDroppedParked : ref droppedParked);
    internal void DroppedStale(bool exempt) => Interlocked.Increment(ref exempt ? ref responseExemptDroppedStale : ref droppedStale);

    /// <summary>
    /// Each counter is read atomically but on its own, so the snapshot is not consistent across
    /// counters. If enqueued reads 5 and a payload is then both enqueued and delivered before
    /// delivered is read, the report can show delivered at 6, above enqueued.
    /// </summary>
    public IReadOnlyDictionary<string, long> AsDictionary() =>
        new SortedDictionary<string, long>(StringComparer.Ordinal)
        {
            ["enqueued"] = Interlocked.Read(ref enqueued),
            ["dropped_queue_full"] = Interlocked.Read(ref droppedQueueFull),
            ["delivered"] = Interlocked.Read(ref delivered),
            ["failed"] = Interlocked.Read(ref failed),
            ["identity_failures"] = Interlocked.Read(ref identityFailures),
            ["response_exempt_enqueued"] = Interlocked.Read(ref responseExemptEnqueued),
            ["response_exempt_dropped_queue_full"] = Interlocked.Read(ref responseExemptDroppedQueueFull),
            ["response_exempt_delivered"] = Interlocked.Read(ref responseExemptDelivered),
            ["response_exempt_failed"] = Interlocked.Read(ref responseExemptFailed),
            ["rejected_by_peer"] = Interlocked.Read(ref rejectedByPeer),
            ["response_exempt_rejected_by_peer"] = Interlocked.Read(ref responseExemptRejectedByPeer),
            ["dropped_stale"] = Interlocked.Read(ref droppedStale),
            ["response_exempt_dropped_stale"] = Interlocked.Read(ref responseExemptDroppedStale),
            ["dropped_parked"] = Interlocked.Read(ref droppedParked),
            ["response_exempt_dropped_parked"] = Interlocked.Read(ref responseExemptDroppedParked),
        };
}
