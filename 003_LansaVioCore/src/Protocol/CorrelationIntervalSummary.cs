/*
 * Holds one validated per-interval count summary and turns it into the wire dictionary and
 * canonical JSON bytes that the correlation decoder accepts. Every invariant is enforced in the
 * constructor, so an instance can only exist with consistent counts, a bounded interval and a
 * sketch that agrees with its source count. The decoder calls the constructor directly. Local code
 * goes through Create, which derives the sketch fields from a BoundedSourceSketch and normalizes
 * the family. ResponseExempt selects the v2 schema and adds its one extra wire field.
 */
using System.Text.Json;

namespace LansaVio.Core.Protocol;

/// <summary>
/// A fixed-bitmap summary for one completed sensor observation interval.
/// </summary>
public sealed class CorrelationIntervalSummary : ICorrelationPayload, IEquatable<CorrelationIntervalSummary>
{
    /// <summary>
    /// Bounds in Unix seconds passed to FiniteFloat for both interval ends; a value outside them
    /// throws before the ordering checks run.
    /// </summary>
    private const double MinTimestamp = -62135596800.0;
    private const double MaxTimestamp = 253402300799.0;

    /// <summary>
    /// The order of the checks only decides which message is thrown. Every failure is an
    /// ArgumentException, which the decoder turns into a 422 rejection, and no property is assigned
    /// until all checks pass.
    /// </summary>
    public CorrelationIntervalSummary(
        string summaryId, string sensorId, double intervalStart, double intervalEnd,
        string family, string serviceRouteHash, long attemptCount, long requestCount,
        long uniqueSourceCount, bool uniqueSourceCountCapped, string sourceSketch,
        long sampledCount = 0, long droppedCount = 0, bool responseExempt = false
    )
    {
        if (summaryId is null || !CorrelationConstants.EventId.IsMatch(summaryId))
            throw new ArgumentException("invalid correlation summary_id");
        // Called only for its checks; the return value is dropped and the argument is stored as
        // given.
        CorrelationConstants.SafeSensorId(sensorId);
        var start = CorrelationConstants.FiniteFloat("interval_start", intervalStart, MinTimestamp, MaxTimestamp);
        var end = CorrelationConstants.FiniteFloat("interval_end", intervalEnd, MinTimestamp, MaxTimestamp);
        if (end <= start) throw new ArgumentException("interval_end must be after interval_start");
        // The span must be strictly positive and at most one hour. Start 1000 with end 4600
        // passes, end 4601 throws, and end 1000 throws at the previous check.
        if (end - start > 3600) throw new ArgumentException("summary interval exceeds the duration cap");
        // The family must already equal its normalized form rather than being normalized here, so
        // a decoded summary keeps exactly the text it was sent with; Create normalizes before
        // calling.
        if (family is null || !string.Equals(TextRules.NormalizeFamily(family), family, StringComparison.Ordinal))
            throw new ArgumentException("family must be normalized");
        if (serviceRouteHash is null || !CorrelationConstants.ServiceRouteHash.IsMatch(serviceRouteHash))
            throw new ArgumentException("service_route_hash must be a protected HMAC-SHA256 value");
        // The stored attempt, request and source counts are the values StrictInt returns. Sampled
        // and dropped counts are only range-checked, and their original arguments are stored.
        var attempts = CorrelationConstants.StrictInt("attempt_count", attemptCount, 1, int.MaxValue);
        var requests = CorrelationConstants.StrictInt("request_count", requestCount, 0, int.MaxValue);
        var sources = CorrelationConstants.StrictInt("unique_source_count", uniqueSourceCount, 0, 4096);
        CorrelationConstants.StrictInt("sampled_count", sampledCount, 0, int.MaxValue);
        CorrelationConstants.StrictInt("dropped_count", droppedCount, 0, int.MaxValue);
        // Requests, sources and sampled entries are sub-counts of attempts, so each may equal
        // attempt_count but not exceed it; dropped_count has no such bound.
        if (requests > attempts) throw new ArgumentException("request_count cannot exceed attempt_count");
        if (sources > attempts) throw new ArgumentException("unique_source_count cannot exceed attempt_count");
        if (sampledCount > attempts) throw new ArgumentException("sampled_count cannot exceed attempt_count");
        if (sourceSketch is null || !CorrelationConstants.SourceSketch.IsMatch(sourceSketch))
            throw new ArgumentException("source_sketch must be a protected fixed-size bitmap");
        // The bitmap must agree with the count: zero sources means no set bits, and a positive
        // count needs at least one bit. Bits never outnumber attempts, and unless the count is
        // marked capped they may not outnumber the exact count. For example, 3 uncapped sources
        // with 2 occupied bits pass, but with 4 bits they throw.
        var occupied = BoundedSourceSketch.OccupiedBits(sourceSketch);
        if (sources == 0 && occupied > 0)
            throw new ArgumentException("source_sketch cannot contain sources when the count is zero");
        if (sources > 0 && occupied == 0)
            throw new ArgumentException("source_sketch is empty despite a positive source count");
        if (occupied > attempts)
            throw new ArgumentException("source_sketch cannot exceed the represented attempt count");
        if (!uniqueSourceCountCapped && occupied > sources)
            throw new ArgumentException("source_sketch exceeds the exact source count");
        SummaryId = summaryId;
        SensorId = sensorId;
        IntervalStart = start;
        IntervalEnd = end;
        Family = family;
        ServiceRouteHash = serviceRouteHash;
        AttemptCount = attempts;
        RequestCount = requests;
        UniqueSourceCount = sources;
        UniqueSourceCountCapped = uniqueSourceCountCapped;
        SourceSketch = sourceSketch;
        SampledCount = sampledCount;
        DroppedCount = droppedCount;
        ResponseExempt = responseExempt;
    }

    public string SummaryId { get; }
    public string SensorId { get; }
    public double IntervalStart { get; }
    public double IntervalEnd { get; }
    public string Family { get; }
    public string ServiceRouteHash { get; }
    public long AttemptCount { get; }
    public long RequestCount { get; }
    public long UniqueSourceCount { get; }
    public bool UniqueSourceCountCapped { get; }
    public string SourceSketch { get; }
    public long SampledCount { get; }
    public long DroppedCount { get; }
    public bool ResponseExempt { get; }

    /// <summary>
    /// Builds a summary from a live sketch, which supplies the source count, its capped flag and
    /// its encoded bitmap. A missing summaryId becomes a new GUID string, and all other validation
    /// happens in the constructor.
    /// </summary>
    public static CorrelationIntervalSummary Create(
        string sensorId, double intervalStart, double intervalEnd, string family,
        string serviceRouteHash, long attemptCount, long requestCount,
        BoundedSourceSketch sourceSketch, long sampledCount = 0, long droppedCount = 0,
        string? summaryId = null, bool responseExempt = false
    )
    {
        ArgumentNullException.ThrowIfNull(sourceSketch);
        return new(summaryId ?? Guid.NewGuid().ToString(), CorrelationConstants.SafeSensorId(sensorId),
            intervalStart, intervalEnd, TextRules.NormalizeFamily(family), serviceRouteHash,
            attemptCount, requestCount, sourceSketch.UniqueSourceCount,
            sourceSketch.UniqueSourceCountCapped, sourceSketch.Encoded, sampledCount, droppedCount,
            responseExempt);
    }

    /// <summary>
    /// Both names are the ones the decoder routes to the summary reader; the v2 name marks a
    /// response-exempt summary.
    /// </summary>
    public string Schema => ResponseExempt
        ? "lansavio.correlation.summary.v2" : "lansavio.correlation.summary.v1";

    /// <summary>Returns a fresh dictionary with the exact wire fields of its schema, no more and no less.</summary>
    public IReadOnlyDictionary<string, object?> AsDictionary()
    {
        // Ordinal keys, matching the decoder's ordinal field-set comparison.
        var result = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = Schema, ["summary_id"] = SummaryId, ["sensor_id"] = SensorId,
            ["interval_start"] = IntervalStart, ["interval_end"] = IntervalEnd,
            ["family"] = Family, ["service_route_hash"] = ServiceRouteHash,
            ["attempt_count"] = AttemptCount, ["request_count"] = RequestCount,
            ["unique_source_count"] = UniqueSourceCount,
            ["unique_source_count_capped"] = UniqueSourceCountCapped,
            ["source_sketch"] = SourceSketch, ["sampled_count"] = SampledCount,
            ["dropped_count"] = DroppedCount,
        };
        // response_exempt appears only under v2 and only as true. This mirrors the decoder, which
        // requires the field to be present and true for v2 and absent for v1.
        if (ResponseExempt) result["response_exempt"] = true;
        return result;
    }

    public byte[] ToBytes()
    {
        // The 8192-byte cap equals the decoder's default and maximum body size, so a summary that
        // serializes here fits what a receiving decoder admits.
        var data = CanonicalJson.Encode(AsDictionary());
        return data.Length <= 8192 ? data : throw new ArgumentException("correlation summary exceeds byte cap");
    }

    public bool Equals(CorrelationIntervalSummary? other) => other is not null
        && SummaryId == other.SummaryId && SensorId == other.SensorId
        && IntervalStart.Equals(other.IntervalStart) && IntervalEnd.Equals(other.IntervalEnd)
        && Family == other.Family
        && ServiceRouteHash == other.ServiceRouteHash
        && AttemptCount == other.AttemptCount && RequestCount == other.RequestCount
        && UniqueSourceCount == other.UniqueSourceCount
        && UniqueSourceCountCapped == other.UniqueSourceCountCapped
        && SourceSketch == other.SourceSketch
        && SampledCount == other.SampledCount && DroppedCount == other.DroppedCount
        && ResponseExempt == other.ResponseExempt;

    public override bool Equals(object? obj) => Equals(obj as CorrelationIntervalSummary);
    /// <summary>
    /// Hashes a subset of the fields Equals compares, so equal summaries always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SummaryId, SensorId, IntervalStart,
        IntervalEnd, Family, ServiceRouteHash, AttemptCount,
        StringComparer.Ordinal.GetHashCode(SourceSketch));
}
