namespace LansaVio.Platform.Linux;

/// <summary>
/// Withholds repeats of one dedupe key inside a time window, so a flood of identical findings is printed once instead of in full.
/// </summary>
public sealed class RepeatFilter
{
    /// <summary>How long one reported event suppresses later instances of itself. One window covers a volley of buffered transitions; a
    /// genuinely new episode after it is reported again.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    /// <summary>The most keys remembered at once, so a hostile system cannot make the filter itself grow without bound.</summary>
    private const int MaxRemembered = 4096;

    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, long> byRule = new(StringComparer.Ordinal);

    /// <summary>Events admitted, per rule.</summary>
    public IReadOnlyDictionary<string, long> ByRule => byRule;

    /// <summary>Events admitted.</summary>
    public long Reported { get; private set; }

    /// <summary>Events withheld as repeats inside the window.</summary>
    public long Suppressed { get; private set; }

    /// <summary>Whether the finding is printed; a repeat inside the window is withheld instead.</summary>
    public bool Admit(LinuxFinding finding)
    {
        ArgumentNullException.ThrowIfNull(finding);
        // Duration() makes the gap absolute, so a finding stamped earlier than the remembered one
        // within ten minutes is still suppressed.
        if (reported.TryGetValue(finding.DedupeKey, out var previous) && (finding.At - previous).Duration() < Window)
        {
            Suppressed++;
            return false;
        }
        if (reported.Count >= MaxRemembered)
        {
            // When full, only keys whose last report is outside the window relative to this
            // finding are dropped.
            foreach (var key in reported.Where(pair => (finding.At - pair.Value).Duration() >= Window).Select(pair => pair.Key).ToList())
            {
                reported.Remove(key);
            }
            if (reported.Count >= MaxRemembered)
            {
                // If every key is still inside its window, everything is forgotten rather than
                // refusing a new key, so recent repeats may be admitted again.
                reported.Clear();
            }
        }
        // Only admitted findings reset the time, so a steady stream of repeats is admitted again
        // about every ten minutes.
        reported[finding.DedupeKey] = finding.At;
        byRule[finding.Rule] = byRule.GetValueOrDefault(finding.Rule) + 1;
        Reported++;
        return true;
    }
}
