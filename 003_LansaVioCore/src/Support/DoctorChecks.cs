/*
 * Two doctor checks that turn operating-system facts into report lines. Disk measures free space
 * on the volume holding a directory and grades it against two byte thresholds. AlertChannels joins
 * the configured alert channels with the delivery state file the daemon keeps. Once its arguments
 * pass the null checks, each check adds exactly one line under its id ("disk" or "alerts") to the
 * DoctorReport passed in. Outside text, such as a measuring problem or a delivery error, goes
 * through DoctorReport.Outside before it reaches the report.
 */
namespace LansaVio.Core.Support;

using System.Globalization;
using System.Text.Json;
using LansaVio.Core.Alerts;

/// <summary>Doctor checks whose inputs come from the operating system.</summary>
public static class DoctorChecks
{
    /// <summary>Fails below <paramref name="failBelow"/> bytes (100 MiB unless given), warns below <paramref name="warnBelow"/> (1 GiB).</summary>
    public static void Disk(DoctorReport report, string directory, long failBelow = 100L * 1024 * 1024, long warnBelow = 1024L * 1024 * 1024)
    {
        ArgumentNullException.ThrowIfNull(report);

        var facts = SupportFacts.Disk(directory);
        // A null FreeBytes means the measurement itself failed; that is reported as a warning, not
        // a failure, with the problem text from SupportFacts.
        if (facts.FreeBytes is not long free)
        {
            report.Warn("disk", $"Could not measure the free space for {directory}: {DoctorReport.Outside(facts.Problem)}", "Check it by hand.");
            return;
        }

        string message = $"{DoctorReport.Bytes(free)} free on {facts.Volume} ({facts.FreePercent?.ToString("0.#", CultureInfo.InvariantCulture)}%), which holds {directory}";
        // Both bounds are strict, so exactly failBelow bytes free is a warning, not a failure.
        // With the defaults, 50 MiB free fails, 500 MiB warns and 2 GiB passes.
        if (free < failBelow)
        {
            report.Fail("disk", $"Only {message}: state, findings and logs can no longer be written.", $"Free space on {facts.Volume}.");
        }
        else if (free < warnBelow)
        {
            report.Warn("disk", $"Only {message}.", $"Free space on {facts.Volume} before it runs out.");
        }
        else
        {
            report.Pass("disk", $"{message}.");
        }
    }

    /// <summary>Reads the delivery state as the daemon writes it. A channel whose last delivery failed and was never followed by a successful one is a warning, because the rest of the system still works; a channel the licence skips is named, because it will never deliver and nothing else says so.</summary>
    public static void AlertChannels(DoctorReport report, AlertSettings alerts, string stateFile, Func<string, bool> allows, string where)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(alerts);
        ArgumentNullException.ThrowIfNull(allows);

        // Maps a channel name, matched case-sensitively, to its last delivery fields; a channel
        // missing from the state file later reads as all nulls.
        var seen = new Dictionary<string, (string? LastSent, string? LastError, string? LastErrorAt)>(StringComparer.Ordinal);
        try
        {
            // A missing state file is not an error: every channel then shows "nothing sent yet"
            // and none can warn for a failed delivery.
            if (File.Exists(stateFile))
            {
                using var document = JsonDocument.Parse(SupportFacts.ReadShared(stateFile));
                if (document.RootElement.TryGetProperty("channels", out var channels) && channels.ValueKind == JsonValueKind.Object)
                {
                    foreach (var channel in channels.EnumerateObject())
                    {
                        seen[channel.Name] = (Text(channel.Value, "last_sent"), Text(channel.Value, "last_error"), Text(channel.Value, "last_error_at"));
                    }
                }
            }
        }
        catch (Exception caught) when (caught is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only parse and access errors are caught; any other exception propagates to the
            // caller, and no channel is listed in this case.
            report.Warn("alerts", $"The alert state {stateFile} cannot be read: {DoctorReport.Outside(caught.Message)}", "Run the doctor as an administrator.");
            return;
        }

        var configured = new List<string>();
        var warnings = new List<string>();
        foreach (var channel in alerts.Channels)
        {
            // Only twilio and webhook channels depend on a licence feature; any other type is
            // never checked against the licence.
            string? tier = channel.Type switch
            {
                "twilio" => "alerts.sms",
                "webhook" => "alerts.webhook",
                _ => null,
            };
            // A skipped channel is neither listed nor checked for delivery errors, and its warning
            // alone keeps the check from passing.
            if (tier is not null && !allows(tier))
            {
                warnings.Add($"{channel.Name} is skipped: the licence does not include {tier}");
                continue;
            }

            var outcome = seen.GetValueOrDefault(channel.Name);
            configured.Add($"{channel.Name} ({channel.Type}, {(outcome.LastSent is null ? "nothing sent yet" : $"last sent {outcome.LastSent}")})");
            // Timestamps are compared as ordinal strings, so "later" only means "greater" while
            // both share one sortable format. An error with no last_error_at compares below any
            // last_sent, so once something has been sent it does not warn.
            if (outcome.LastError is not null && (outcome.LastSent is null || string.CompareOrdinal(outcome.LastErrorAt, outcome.LastSent) > 0))
            {
                warnings.Add($"{channel.Name} failed last time: {DoctorReport.Outside(outcome.LastError)}");
            }
        }

        if (warnings.Count > 0)
        {
            report.Warn("alerts", $"{string.Join("; ", warnings)}.", $"Check the channel's settings and credentials, then send a test; details are in {where}.");
            return;
        }

        // This line is reached only when there are no warnings, so no channel was skipped and the
        // count matches the channels listed.
        report.Pass("alerts", $"{alerts.Channels.Count.ToString(CultureInfo.InvariantCulture)} alert channel(s): {string.Join(", ", configured)}.");
    }

    /// <summary>
    /// A non-string value, such as a number or a JSON null, reads as null, the same as an absent
    /// property.
    /// </summary>
    private static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var found) && found.ValueKind == JsonValueKind.String ? found.GetString() : null;
}
