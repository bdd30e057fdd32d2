using System.Globalization;
using LansaVio.Core.Model;

namespace LansaVio.Core.Protocol;

/// <summary>One detection as sensors exchange it.</summary>
public sealed class CorrelationEnvelope : ICorrelationPayload
{
    /// <summary>
    /// Unix seconds for 0001-01-01T00:00:00Z and 9999-12-31T23:59:59Z, the same bounds an interval summary's times
    /// keep, so any accepted time converts to a DateTime.
    /// </summary>
    private const double MinTimestamp = -62135596800.0;
    private const double MaxTimestamp = 253402300799.0;

    private readonly string severity;
    private readonly string summary;
    private readonly string? source;
    private readonly string? target;

    /// <summary>
    /// Every field is checked before any is kept, so an envelope always satisfies the wire rules; the decoder turns
    /// the ArgumentException thrown here into a 422.
    /// </summary>
    public CorrelationEnvelope(string eventId, string sensorId, double observedAt, string category, string severity, string summary, string? source, string? target, bool responseExempt)
    {
        if (eventId is null || !CorrelationConstants.EventId.IsMatch(eventId))
            throw new ArgumentException("invalid correlation event_id");
        CorrelationConstants.SafeSensorId(sensorId);
        CorrelationConstants.FiniteFloat("observed_at", observedAt, MinTimestamp, MaxTimestamp);
        // A category is printable, single-spaced text of 1 to 96 code points, as a detection's is.
        if (category is null || category.Length == 0 || !string.Equals(TextRules.SafeText(category, 96), category, StringComparison.Ordinal))
            throw new ArgumentException("invalid correlation category");
        // Only the exact lower-case wire names pass.
        SeverityNames.Parse(severity);
        // A summary is what SanitizeSummary leaves: at most 512 code points and no control characters.
        if (summary is null || TextRules.CodePointLength(summary) > 512 || summary.Any(character => character is < ' ' or '\u007f'))
            throw new ArgumentException("invalid correlation summary");
        this.source = TextRules.ExactIp(source, "source");
        this.target = TextRules.ExactIp(target, "target");
        EventId = eventId;
        SensorId = sensorId;
        ObservedAt = observedAt;
        Category = category;
        this.severity = severity;
        this.summary = summary;
        ResponseExempt = responseExempt;
    }

    public string EventId { get; }
    public string SensorId { get; }
    public double ObservedAt { get; }
    public string Category { get; }
    public bool ResponseExempt { get; }

    /// <summary>Only exempt envelopes use v2, which the decoder requires to carry response_exempt as true.</summary>
    private string Schema => ResponseExempt ? "lansavio.correlation.v2" : "lansavio.correlation.v1";

    /// <summary>
    /// The envelope a sensor sends for one of its detections: the detection's own id, time, category, severity and
    /// source, its summary sanitized for the wire, and this host's address as the target.
    /// </summary>
    public static CorrelationEnvelope FromDetection(string sensorId, Detection detection, string? hostIp)
    {
        ArgumentNullException.ThrowIfNull(detection);
        if (!DateTimeOffset.TryParse(detection.ObservedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var observed))
            throw new ArgumentException("the detection's observed_at is not a time");
        return new(detection.EventId, sensorId, observed.ToUnixTimeMilliseconds() / 1000.0, detection.Category,
            detection.Severity.ToWire(), TextRules.SanitizeSummary(detection.Summary), detection.Source, hostIp,
            detection.ResponseExempt);
    }

    /// <summary>Returns a fresh dictionary with the exact wire fields of its schema, no more and no less.</summary>
    public IReadOnlyDictionary<string, object?> AsDictionary()
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = Schema, ["event_id"] = EventId, ["sensor_id"] = SensorId, ["observed_at"] = ObservedAt,
            ["category"] = Category, ["severity"] = severity, ["summary"] = summary,
            ["source"] = source, ["target"] = target,
        };
        if (ResponseExempt) result["response_exempt"] = true;
        return result;
    }

    public byte[] ToBytes()
    {
        var data = CanonicalJson.Encode(AsDictionary());
        // 8192 is the decoder's default and largest body.
        return data.Length <= 8192 ? data : throw new ArgumentException("correlation envelope exceeds byte cap");
    }
}
