/*
 * Counts receiver admission outcomes with atomic increments, so any thread may record them without
 * locking. Internal methods each bump one counter, or a total plus subtotals, and AsDictionary
 * returns a sorted snapshot keyed by snake_case names.
 */
namespace LansaVio.Core.Correlation;

/// <summary>Counters for the receiver's admission decisions.</summary>
public sealed class ReceiverMetrics
{
    private long accepted;
    private long acceptedSummaries;
    private long responseExemptAccepted;
    private long rejectedIdentity;
    private long rejectedMalformed;
    private long rejectedPeerCap;
    private long rejectedReplay;
    private long rejectedSkew;
    private long rejectedDuplicateInterval;
    private long replayEvictions;
    private long responseExemptReplayEvictions;
    private long remoteObservationsSeen;
    /// <summary>
    /// Accepted is the total; the summary and exempt counters are subtotals, so an exempt summary
    /// adds one to all three.
    /// </summary>
    internal void Accepted(bool summary, bool exempt)
    {
        Interlocked.Increment(ref accepted);
        if (summary) Interlocked.Increment(ref acceptedSummaries);
        if (exempt) Interlocked.Increment(ref responseExemptAccepted);
    }

    internal void RejectedIdentity()
    {
        Interlocked.Increment(ref rejectedIdentity);
    }

    internal void RejectedMalformed()
    {
        Interlocked.Increment(ref rejectedMalformed);
    }

    internal void RejectedPeerCap()
    {
        Interlocked.Increment(ref rejectedPeerCap);
    }

    internal void RejectedReplay()
    {
        Interlocked.Increment(ref rejectedReplay);
    }

    internal void RejectedSkew()
    {
        Interlocked.Increment(ref rejectedSkew);
    }

    internal void RejectedDuplicateInterval()
    {
        Interlocked.Increment(ref rejectedDuplicateInterval);
    }

    internal void ReplayEviction(bool exempt)
    {
        Interlocked.Increment(ref replayEvictions);
        // A subtotal, as in Accepted: every eviction counts, an exempt one also apart.
        if (exempt) Interlocked.Increment(ref responseExemptReplayEvictions);
    }

    internal void RemoteObservationSeen()
    {
        Interlocked.Increment(ref remoteObservationsSeen);
    }

    /// <summary>
    /// Each counter is read atomically but not together with the others, so a snapshot taken during
    /// concurrent updates may mix values from slightly different moments.
    /// </summary>
    public IReadOnlyDictionary<string, long> AsDictionary() => new SortedDictionary<string, long>(StringComparer.Ordinal)
    {
        ["accepted"] = Interlocked.Read(ref accepted),
        ["accepted_summaries"] = Interlocked.Read(ref acceptedSummaries),
        ["response_exempt_accepted"] = Interlocked.Read(ref responseExemptAccepted),
        ["rejected_identity"] = Interlocked.Read(ref rejectedIdentity),
        ["rejected_malformed"] = Interlocked.Read(ref rejectedMalformed),
        ["rejected_peer_cap"] = Interlocked.Read(ref rejectedPeerCap),
        ["rejected_replay"] = Interlocked.Read(ref rejectedReplay),
        ["rejected_skew"] = Interlocked.Read(ref rejectedSkew),
        ["rejected_duplicate_interval"] = Interlocked.Read(ref rejectedDuplicateInterval),
        ["replay_evictions"] = Interlocked.Read(ref replayEvictions),
        ["response_exempt_replay_evictions"] = Interlocked.Read(ref responseExemptReplayEvictions),
        ["remote_observations_seen"] = Interlocked.Read(ref remoteObservationsSeen),
    };
}
