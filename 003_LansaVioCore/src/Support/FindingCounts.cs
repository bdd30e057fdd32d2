/*
 * Tallies JSONL lines whose timestamp falls inside a fixed window. Each Add call parses one line,
 * reads the named time field, and increments per-category and per-severity counters keyed by
 * cleaned text. Lines outside the window are dropped without being counted. Malformed lines raise
 * Unreadable. ToJson then reports the window, the totals and both tallies.
 */
using System.Text.Json;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Support;

/// <summary>Counts one JSONL file's lines inside a time window, by category and by severity.
/// Lines that cannot be parsed or that lack a readable timestamp are counted as unreadable.</summary>
public sealed class FindingCounts
{
    /// <summary>
    /// Ordinal sorting keeps key order independent of culture, so the report's key order is stable.
    /// </summary>
    private readonly SortedDictionary<string, long> byKind = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, long> bySeverity = new(StringComparer.Ordinal);

    public FindingCounts(DateTimeOffset since, DateTimeOffset until) { Since = since; Until = until; }

    public DateTimeOffset Since { get; }
    public DateTimeOffset Until { get; }
    public long Total { get; private set; }
    public long Unreadable { get; private set; }

    public void Add(string line, string timeField)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Empty lines, such as a trailing newline, are neither counted nor marked unreadable.
        if (line.Length == 0) return;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // AssumeUniversal treats a timestamp without an offset as UTC; a missing field, a
            // non-string value or text that will not parse all count as unreadable.
            if (!root.TryGetProperty(timeField, out var at)
                || at.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(at.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            {
                Unreadable++;
                return;
            }
            // Both bounds are inclusive, and out-of-window lines change neither Total nor
            // Unreadable.
            if (parsed < Since || parsed > Until) return;
            // category and severity are truncated before they become keys.
            var kind = root.TryGetProperty("category", out var cat) && cat.ValueKind == JsonValueKind.String
                ? cat.GetString()! : "(none)";
            var severity = root.TryGetProperty("severity", out var sev) && sev.ValueKind == JsonValueKind.String
                ? sev.GetString()! : "(none)";
            // Missing or non-string values land under (none); the lookup and the store use the
            // same cleaned key, so each increment hits one entry.
            byKind[TextRules.SafeText(kind, 80)] = byKind.GetValueOrDefault(TextRules.SafeText(kind, 80)) + 1;
            bySeverity[TextRules.SafeText(severity, 20)] = bySeverity.GetValueOrDefault(TextRules.SafeText(severity, 20)) + 1;
            Total++;
        }
        catch (JsonException)
        {
            Unreadable++;
        }
    }

    public IReadOnlyDictionary<string, object?> ToJson() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["since_utc"] = SupportFacts.Iso(Since),
        ["until_utc"] = SupportFacts.Iso(Until),
        ["total"] = Total,
        ["by_kind"] = byKind,
        ["by_severity"] = bySeverity,
        ["unreadable_lines"] = Unreadable,
    };
}
