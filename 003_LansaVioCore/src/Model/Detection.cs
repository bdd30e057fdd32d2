using System.Globalization;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Model;

/// <summary>
/// One alert as it goes out. It is built in one place and never changed afterwards, so every rule
/// below holds for its whole life.
/// </summary>
public sealed class Detection
{
    public Detection(string category, Severity severity, string summary, string? source = null,
        IReadOnlyDictionary<string, object>? evidence = null, string? observedAt = null, string? eventId = null, bool responseAuthorized = false, bool responseExempt = false)
    {
        ArgumentNullException.ThrowIfNull(category);
        ArgumentNullException.ThrowIfNull(summary);
        // Lengths are counted in code points, not UTF-16 units. A category must have 1 to 96 of
        // them and a summary at most 1024.
        if (category.Length == 0 || TextRules.CodePointLength(category) > 96)
            throw new ArgumentException("invalid detection category");
        if (TextRules.CodePointLength(summary) > 1024)
            throw new ArgumentException("detection summary is too long");
        Category = category;
        this.Severity = severity;
        Summary = summary;
        // Normalised so identical sources group and have one wire spelling.
        Source = TextRules.ExactIp(source, "source");
        // The evidence is copied into a new dictionary, so later changes to the caller's
        // dictionary do not reach the detection.
        Evidence = evidence == null ? new(StringComparer.Ordinal) : new Dictionary<string, object>(evidence, StringComparer.Ordinal);
        ObservedAt = observedAt ?? FormatTimestamp(DateTimeOffset.UtcNow);
        EventId = eventId ?? Guid.NewGuid().ToString("D");
        ResponseExempt = responseExempt;
        // An exempt detection is never authorized, even when the caller asks for both.
        ResponseAuthorized = responseAuthorized && !responseExempt;
    }

    public string Category { get; }
    public Severity Severity { get; }
    public string Summary { get; }
    public string? Source { get; }
    public IReadOnlyDictionary<string, object> Evidence { get; }
    public string ObservedAt { get; }
    public string EventId { get; }

    /// <summary>
    /// A detection the response layer may act on: it had to be raised from messages that
    /// really came from this server over a verified key, rather than synthesised locally
    /// or trusted before verification. Only the listener flow sets this.
    /// </summary>
    public bool ResponseAuthorized { get; }

    /// <summary>
    /// The observation is of one of more than one place. The same database, the same web
    /// and the same listener are on a real machine in hundreds of processes and are
    /// contacting hosts in three continents at the moment - it is what they are for - and
    /// that says nothing about any one of them. It is still reported: somebody already on
    /// the server has to be watched, against the next step that has nothing to do with
    /// personal tools. It is simply not something to block.
    /// </summary>
    public bool ResponseExempt { get; }

    // Second precision is too coarse to order a burst.
    public static string FormatTimestamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'", CultureInfo.InvariantCulture);
}
