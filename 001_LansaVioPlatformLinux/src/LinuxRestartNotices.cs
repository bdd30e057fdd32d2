using LansaVio.Core.Model;

namespace LansaVio.Platform.Linux;

/// <summary>
/// Reports once per episode that a restart is waiting for packages already installed. An episode is one unbroken stretch in
/// which the host wants a restart; it begins the first time the flag is seen and ends only when a check sees the restart no longer pending,
/// and only then may a new episode be reported again. The current state rides in the restart check's own state file.
/// </summary>
public sealed class LinuxRestartNotices
{
    /// <summary>The event category a pending restart is reported under.</summary>
    public const string PendingCategory = "host.restart_pending";

    /// <summary>The flag the Debian-family notifier uses.</summary>
    public const string Flag = "reboot-required";

    private readonly string path;
    private Episode episode;

    public LinuxRestartNotices(string path)
    {
        this.path = path;
        // With no saved state the host counts as not pending and not reported, so a restart
        // already pending at first start is reported once.
        episode = LinuxState.Read<Episode>(path) ?? new Episode();
    }

    /// <summary>When the current episode began, or null when no restart is pending.</summary>
    public DateTimeOffset? PendingSince => episode.PendingSince;

    /// <summary>Whether the last check saw a restart pending.</summary>
    public bool Pending => episode.PendingSince is not null;

    /// <summary>Reports a pending restart the first time its episode is seen; null otherwise, including the checks that see it continuing.</summary>
    public Detection? Evaluate(bool pending, IReadOnlyList<string> packages, DateTimeOffset now, string flag = Flag)
    {
        ArgumentNullException.ThrowIfNull(packages);
        ArgumentNullException.ThrowIfNull(flag);
        if (!pending)
        {
            // Writes only when there is something to reset, so steady "no restart" checks never
            // touch the file.
            if (episode.PendingSince is not null || episode.Reported)
            {
                episode = new Episode();
                LinuxState.Write(path, episode);
            }
            return null;
        }
        // The start time is kept from the first sighting; later checks in the same episode do not
        // move it.
        var stateChanged = episode.PendingSince is null;
        episode.PendingSince ??= now;
        Detection? detection = null;
        if (!episode.Reported)
        {
            // Names are trimmed, blanks dropped and duplicates merged before counting, so ["a", "
            // a", ""] counts as one package.
            var names = packages.Select(line => line.Trim()).Where(line => line.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            var which = names.Count switch
            {
                0 => "",
                1 => " (" + LinuxText.Name(names[0], 64) + ")",
                _ => " (" + LinuxText.Name(names[0], 64) + " and " + LinuxText.Count(names.Count - 1, "other package", "other packages") + ")"
            };
            detection = new Detection(
                PendingCategory,
                Severity.Medium,
                "A restart is needed to finish installing updates" + which + ". LansaVio did not schedule a restart and has not checked "
                + "the system's automatic-reboot policy. Check the current restart status and choose a suitable restart time.",
                evidence: new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["flags"] = flag,
                    ["packages"] = names.Count,
                    ["platform"] = "linux",
                    ["restart_schedule_confirmed"] = false
                },
                observedAt: Detection.FormatTimestamp(now));
            // Reported stays set until a check sees no restart pending, which is the only way a
            // second notice can be sent.
            episode.Reported = true;
            stateChanged = true;
        }
        // One write covers both a new episode and the first report; a continuing, already reported
        // episode writes nothing.
        if (stateChanged)
        {
            LinuxState.Write(path, episode);
        }
        return detection;
    }

    /// <summary>The persisted state of the current episode.</summary>
    public sealed class Episode
    {
        public DateTimeOffset? PendingSince { get; set; }
        public bool Reported { get; set; }
    }
}
