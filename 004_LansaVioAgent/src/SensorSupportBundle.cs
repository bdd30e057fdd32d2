/*
 * Builds a support bundle by working through a fixed sequence: notes on the paths and any
 * configuration load error, redacted copies of the status, configuration and state files, log
 * tails, platform-specific service and journal state, disk space, firewall rules, licence and
 * certificate summaries, a seven-day count of findings, optionally the newest findings themselves,
 * a doctor run, and explicit omission notes. Certificates and FindingFiles are helpers that supply
 * inputs to BuildAsync. A single timestamp read from options.Time is shared by the bundle header,
 * the licence check, the certificate summaries and the findings window.
 */
using LansaVio.Core.Protocol;
using LansaVio.Core.Support;
using LansaVio.Platform.Linux;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// The sensor's support-bundle builder: gathers the diagnostic files, logs, firewall and license
/// state a support conversation needs, with secrets redacted and keys left out. Pure file/state
/// gathering lives in <see cref="SupportFacts"/>; this is the Agent's own part of it — the
/// sensor's files, what it runs, and what it deliberately withholds.
/// </summary>
public static class SensorSupportBundle
{
    /// <summary>The most findings a bundle will ever hold, whatever --include-findings is asked for.</summary>
    public const int MaxFindings = 10_000;

    /// <summary>Builds the bundle; the caller writes it.</summary>
    public static async Task<SupportBundle> BuildAsync(
        SensorLayout layout, SensorSupportOptions options, int includeFindings, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(options);
        // includeFindings must lie in 0..MaxFindings; for example, 10001 throws here before
        // anything is gathered, and 0 means no finding lines are included.
        ArgumentOutOfRangeException.ThrowIfNegative(includeFindings);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(includeFindings, MaxFindings);

        // The clock is read once, so licence state, certificate validity and the seven-day window
        // are all judged against the same instant the bundle is stamped with.
        var now = options.Time.GetUtcNow();
        var bundle = new SupportBundle("LansaVio Sensor", "lansavio-agent", Program.Version, now);
        var stateDirectory = layout.StateDirectory;
        bundle.Note($"configuration: {layout.ConfigPath}; state: {stateDirectory}");
        var configurationProblem = layout.ConfigurationError;
        if (configurationProblem is not null)
        {
            // the bundle still carries everything else: the raw file (redacted), the logs, the
            // service and the machine state — the point of running it on a broken sensor
            bundle.Note($"the configuration does not load: {configurationProblem}");
        }

        bundle.AddRedactedJsonFile(layout.StatusFile, "status.json",
            "the sensor's own health report, written every cycle (secrets redacted)");
        bundle.AddRedactedJsonFile(layout.ConfigPath, "config/agent.json",
            "the configuration (secrets redacted, structure kept)");
        bundle.AddRedactedJsonFile(layout.ConfigPath + ".before-enroll", "config/agent.json.before-enroll",
            "the configuration as it was before enrollment (secrets redacted)");
        bundle.AddRedactedJsonFile(Path.Combine(stateDirectory, "certificate-renewal.json"),
            "state/certificate-renewal.json", "the certificate renewal state (secrets redacted)");
        bundle.AddRedactedJsonFile(Path.Combine(stateDirectory, "response", "blocks.json"), "state/response-blocks.json",
            "the blocks LansaVio has in force (secrets redacted)");
        bundle.AddLogTail(Path.Combine(stateDirectory, "agent.log"), "logs/agent.log",
            "the sensor's operational log: starts, stops and errors");
        bundle.AddLogTail(Path.Combine(stateDirectory, "agent.log.1"), "logs/agent.log.1", "the previous operational log");
        bundle.AddLogTail(Path.Combine(stateDirectory, "response", "audit.jsonl"), "logs/response-audit.jsonl",
            "every blocking decision (addresses, reasons)");
        bundle.AddLogTail(Path.Combine(stateDirectory, "response", "audit.1.jsonl"), "logs/response-audit.1.jsonl",
            "the previous blocking decisions");
        // Only Linux has a systemd journal for the unit; Windows gets its service state below
        // instead.
        if (OperatingSystem.IsLinux()) await bundle.AddJournalAsync(options.Runner, "lansavio-sensor", token)
            .ConfigureAwait(false);
        // The service section names "LansaVio" on Windows and "lansavio-sensor" on Linux, matching
        // the services the mode command drives; any other platform passes null.
        bundle.AddService(
            OperatingSystem.IsWindows() ? await SupportFacts.WindowsServiceAsync(options.Runner, "LansaVio", token).ConfigureAwait(false)
            : OperatingSystem.IsLinux() ? await SupportFacts.SystemdUnitAsync(options.Runner, "lansavio-sensor", token).ConfigureAwait(false)
            : null,
            "system/service.txt");
        // Only Windows has the separate firewall helper service and log, since the Linux side uses
        // nftables with no helper.
        if (OperatingSystem.IsWindows())
        {
            bundle.AddService(await SupportFacts.WindowsServiceAsync(options.Runner, "LansaVioFirewall", token)
                .ConfigureAwait(false), "system/firewall-helper-service.txt");
            bundle.AddLogTail(Path.Combine(stateDirectory, "firewall-helper", "agent.log"), "logs/firewall-helper.log",
                "the firewall helper's log: every block, removal and refusal it handled");
        }

        bundle.AddJson("system/disk.json", SupportFacts.Disk(stateDirectory).ToJson(),
            "free space on the volume that holds the state");
        // The rule listing and its status come back together and are handed over as a pair.
        var (status, rules) = await SupportFacts.FirewallRulesAsync(options.Runner, token).ConfigureAwait(false);
        bundle.AddFirewall(status, rules);
        bundle.AddJson("license.json", SupportFacts.LicenseSummary(layout.LicenseFile, options.VendorKeyPem, now),
            "the licence summary: id, customer, edition, hosts, dates and state (never its signature)");
        bundle.AddJson("certificates.json", Certificates(layout, now),
            "certificate summaries: subject, issuer, validity, SHA-256 (never a key)");
        // The window runs from seven days before now up to now, and each line is placed in it by
        // its "logged_utc" field, so only counts leave the host.
        var lastWeekCounts = new FindingCounts(now.AddDays(-7), now);
        foreach (var line in SupportFacts.ReadLinesNewestFirst(FindingFiles(stateDirectory))) lastWeekCounts.Add(line, "logged_utc");
        bundle.AddJson("findings-summary.json", lastWeekCounts.ToJson(),
            "how many findings of each kind in the last 7 days (counts only)");
        if (includeFindings > 0)
        {
            // only the newest includeFindings lines are taken, and they are redacted
            var findings = SupportFacts.ReadLinesNewestFirst(FindingFiles(stateDirectory)).Take(includeFindings).ToList();
            bundle.AddRedactedJsonLines("findings/latest.jsonl", findings,
                $"the newest {findings.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} findings, newest first (asked for with --include-findings; they can name users and addresses)");
        }
        else
        {
            // With includeFindings at 0, the bundle records that findings were left out and how to
            // request them, rather than staying silent.
            bundle.Omit("findings", "off by default: they can name users and addresses (add them with --include-findings N)");
        }

        // The doctor runs with the same layout and options, so its checks see the same files and
        // command runner as the rest of the bundle.
        var doctor = await SensorDoctor.RunAsync(layout, options, token).ConfigureAwait(false);
        bundle.AddJson("doctor.json", doctor.ToJson(), "lansavio-agent doctor, run while the bundle was made");
        // Each private directory gets an omission note naming it, and nothing from inside it.
        foreach (var directory in layout.PrivateDirectories)
        {
            bundle.Omit($"the key folder {directory}", "never included: it holds the sensor's private key and credentials");
        }

        bundle.Omit("the LansaVio event log and findings.jsonl", "findings: only with --include-findings");
        bundle.Omit("alert and heartbeat outboxes", "they hold the text of alerts not yet delivered (findings)");
        return bundle;
    }

    /// <summary>
    /// Returns an empty list when the configuration did not load or has no correlation section;
    /// otherwise it returns the sensor certificate, the previous one only when its file exists, and
    /// the trusted server CA, each labelled by role.
    /// </summary>
    private static List<IReadOnlyDictionary<string, object>> Certificates(SensorLayout layout, DateTimeOffset now)
    {
        var certificates = new List<IReadOnlyDictionary<string, object>>();
        var correlation = layout.Configuration?.Correlation;
        if (correlation is not null)
        {
            certificates.AddRange(SupportFacts.CertificateSummariesOrProblem(correlation.TlsCertFile, "sensor", now));
            var previous = correlation.TlsCertFile + ".previous";
            if (File.Exists(previous))
                certificates.AddRange(SupportFacts.CertificateSummariesOrProblem(
                    previous, "sensor (previous, kept by the last renewal)", now));
            certificates.AddRange(SupportFacts.CertificateSummariesOrProblem(
                correlation.TlsCaFile, "server CA (trusted)", now));
        }

        return certificates;
    }

    /// <summary>
    /// Lists the current findings file first and its rotated ".1" predecessor second, giving
    /// ReadLinesNewestFirst both files to draw from.
    /// </summary>
    private static string[] FindingFiles(string state) =>
        [Path.Combine(state, "findings", "findings.jsonl"), Path.Combine(state, "findings", "findings.1.jsonl")];
}
