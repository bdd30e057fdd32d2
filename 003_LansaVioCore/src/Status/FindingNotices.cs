using System.Globalization;

namespace LansaVio.Core.Status;

/// <summary>
/// Count is how many notable findings are new; AtLeast is set when the preview was full and all of
/// it new, so the real count may be higher. Latest is the newest listed finding's time, kept for
/// the next lastSeen.
/// </summary>
public sealed record FindingNotice(int Count, bool AtLeast, string Severity, string Summary, DateTimeOffset Latest);

// Which findings a PC notification tells about: only findings of medium
// severity or more count, and only findings newer than what was last seen.
public static class FindingNotices
{
    // How far back the first look reaches when nothing has been seen yet.
    public static readonly TimeSpan FirstLook = TimeSpan.FromHours(24);

    // The status file gives a newest-first preview this long; when it is full
    // and every entry is new, more findings may have fallen off the end.
    public const int ListedLimit = 20;

    /// <summary>
    /// Unrecognised severities rank 0, below "low", so they never count as notable or as needing
    /// attention.
    /// </summary>
    public static int Rank(string severity) => severity switch
    {
        "critical" => 4,
        "high" => 3,
        "medium" => 2,
        "low" => 1,
        _ => 0,
    };

    // The notable findings newer than `lastSeen` (null = first look), told by
    // the most serious one. Null when the status file lists no findings at all;
    // a count of zero when none of them is new and notable.
    public static FindingNotice? Unseen(string? json, DateTimeOffset? lastSeen, DateTimeOffset now)
    {
        var findings = SensorHealthRules.Findings(json);
        if (findings.Count == 0) return null;

        var since = lastSeen ?? now - FirstLook;
        // Findings are sorted newest first, so this is the newest time the preview covers,
        // returned even when nothing is new so the caller can move lastSeen forward.
        var newestListed = findings[0].Utc;

        var notable = findings
            .Where(finding => finding.Utc > since && Rank(finding.Severity) >= Rank("medium"))
            .ToList();
        if (notable.Count == 0) return new FindingNotice(0, false, "", "", newestListed);

        // Severity wins first, then recency: a two-hour-old critical outranks a fresh high.
        var serious = notable.OrderByDescending(finding => Rank(finding.Severity))
            .ThenByDescending(finding => finding.Utc).First();
        // AtLeast looks at every listed finding, not just notable ones: 20 listed, all newer than
        // `since`, means older unseen ones may have dropped out of the preview.
        var allNew = findings.Count >= ListedLimit && findings.All(finding => finding.Utc > since);
        return new FindingNotice(notable.Count, allNew, serious.Severity, serious.Summary, newestListed);
    }

    // The balloon text: one line, at most 250 characters.
    public static string Describe(FindingNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // A count of exactly 1 never gets "or more", because AtLeast needs at least 20 new
        // findings.
        var text = notice.Count == 1
            ? $"New {notice.Severity} finding: {notice.Summary}"
            : $"{notice.Count.ToString(CultureInfo.InvariantCulture)}{(notice.AtLeast ? " or more" : "")} new findings. "
                + $"Most serious ({notice.Severity}): {notice.Summary}";
        return SensorHealthRules.Shorten(text, 250);
    }
}
