using System.Collections.Generic;
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Evaluates records from the Sysmon operational channel of a Windows host and keeps the findings worth reporting, with repeats suppressed.
/// Sysmon records what Windows events miss: the command line a program started with, the parent process behind it, outbound connections,
/// long-lived registry persistence and remote threads.
/// </summary>
public sealed class SysmonMonitor
{
    /// <summary>
    /// How long a finding already reported is held back before it may be reported again.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Counts every Sysmon record the monitor looks at. Diagnostic.
    /// </summary>
    public long EventsEvaluated { get; private set; }

    /// <summary>
    /// Counts the findings reported after deduplication. Diagnostic.
    /// </summary>
    public long FindingsReported { get; private set; }

    /// <summary>
    /// Counts findings held back because they were already reported inside <see cref="RepeatWindow" />. Diagnostic.
    /// </summary>
    public long RepeatsSuppressed { get; private set; }

    /// <summary>
    /// Per-rule finding counts. Diagnostic.
    /// </summary>
    public IReadOnlyDictionary<string, long> ByRule => byRule;

    /// <summary>
    /// True when the file at that path carries a valid Microsoft signature. Passed to the rules; when it is not set, no source is trusted on
    /// its signature.
    /// </summary>
    public Func<string, bool>? IsMicrosoftSigned { get; init; }

    /// <summary>
    /// Run the rules over records that came back from the log, returning each record with the finding it produced. A record produces at most
    /// one finding, and most produce none; which is nearly every process, file and network event on a busy machine. <paramref name="flagged" />
    /// holds the addresses a flag-grade feed lists: hits are recorded, never blocked, and rate limited per destination so a busy host cannot
    /// flood the log.
    /// </summary>
    public List<(SysmonRecord Record, SysmonFinding Finding)> Evaluate(IEnumerable<SysmonRecord> records,
        ThreatIndicators indicators, ThreatIndicators? flagged = null)
    {
        // Null arguments throw before any record is counted; a null flagged feed only disables the
        // flag tier.
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(indicators);
        var findings = new List<(SysmonRecord, SysmonFinding)>();
        foreach (SysmonRecord record in records)
        {
            EventsEvaluated++;
            // The shared rule table decides; this class adds only counting and repeat suppression,
            // so rules stay testable without a monitor instance.
            SysmonFinding? finding = SysmonRules.Evaluate(record.EventId, record.Fields, indicators, IsMicrosoftSigned, flagged);
            if (finding is null)
            {
                continue;
            }
            // Flag-tier findings never enter the dedupe map, so the two suppression paths cannot
            // evict each other's state.
            if (FlagTier.IsFlagCategory(finding.Category))
            {
                // A flag-grade address is rate limited per destination instead of deduplicated by key.
                if (!flagThrottle.Admit(finding.Indicator ?? finding.DedupeKey, record.CreatedUtc))
                {
                    RepeatsSuppressed++;
                    continue;
                }
            }
            else
            {
                // Duration() makes the window symmetric, so a record older than the remembered one
                // inside ten minutes is also held back; logs read out of order do not re-report.
                if (reported.TryGetValue(finding.DedupeKey, out DateTimeOffset lastReported) &&
                    (record.CreatedUtc - lastReported).Duration() < RepeatWindow)
                {
                    RepeatsSuppressed++;
                    continue;
                }
                // Only a finding that is actually reported refreshes the key; a suppressed repeat
                // does not extend the window, so a steady stream re-reports every ten minutes.
                Remember(finding.DedupeKey, record.CreatedUtc);
            }
            // Counted only after suppression, so ByRule sums to FindingsReported.
            byRule[finding.Rule] = byRule.GetValueOrDefault(finding.Rule) + 1;
            FindingsReported++;
            findings.Add((record, finding));
        }
        return findings;
    }

    /// <summary>
    /// Turn a finding into the detection recorded for it: every decision input is a plain field, so a reader recomputes the severity and
    /// category from these values alone. A listed destination becomes a remote detection naming the address; every other finding is local to
    /// the host. A flag-grade finding carries its address and tier as fields.
    /// </summary>
    public static Detection ToDetection(SysmonRecord record, SysmonFinding finding)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(finding);
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["channel"] = SysmonRules.Channel,
            ["event_id"] = record.EventId,
            ["record_id"] = record.RecordId,
            ["rule"] = finding.Rule
        };
        // Flag-grade findings stay local, with the address as a field rather than a remote target,
        // so they never feed whatever acts on remote detections.
        if (FlagTier.IsFlagCategory(finding.Category))
        {
            fields["indicator"] = finding.Indicator;
            fields["tier"] = "flag";
        }
        else if (finding.Rule == "listed_destination" && finding.Indicator is string listed)
        {
            // Only a listed address becomes the detection's remote target; a listed domain from a
            // DNS lookup falls through to the local form with no address.
            return new Detection(finding.Category, finding.Severity, finding.Summary, listed, fields,
                Detection.FormatTimestamp(record.CreatedUtc));
        }
        return new Detection(finding.Category, finding.Severity, finding.Summary, null, fields,
            Detection.FormatTimestamp(record.CreatedUtc), null, false, true);
    }

    /// <summary>
    /// Caps the dedupe map so a host emitting many distinct keys cannot grow it without bound.
    /// </summary>
    private const int MaxRemembered = 4096;

    // Findings already reported, by dedupe key, with the time each was last reported.
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, long> byRule = new(StringComparer.Ordinal);
    // The per-destination rate limit for flag-grade findings.
    private readonly FlagThrottle flagThrottle = new();

    private void Remember(string key, DateTimeOffset at)
    {
        // Pruning runs only when full, keeping the common path to one dictionary write.
        if (reported.Count >= MaxRemembered)
        {
            // Drop entries older than RepeatWindow before throwing everything away; the brief loss of dedup costs a repeat, not a false finding.
            foreach (string stale in reported.Where(pair => (at - pair.Value).Duration() >= RepeatWindow).Select(pair => pair.Key).ToList())
            {
                reported.Remove(stale);
            }
            // If every entry is still inside the window, everything is dropped; the next repeats
            // report again rather than anything being missed.
            if (reported.Count >= MaxRemembered)
            {
                reported.Clear();
            }
        }
        // Overwrites any older time for the key, restarting its window from this report.
        reported[key] = at;
    }
}
