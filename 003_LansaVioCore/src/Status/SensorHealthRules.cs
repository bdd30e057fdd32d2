/*
 * Turns the sensor's status JSON into one health verdict plus detail lines. Evaluate parses the
 * text once, builds the detail list, then runs ordered checks: stale status, not ready, delivery
 * trouble, a recent high finding, isolation not enforced, unreadable logs. The first check that
 * matches returns, so detail lines added after that point never appear. The public Findings
 * overload is also used by FindingNotices. Text and Number yield null or 0 for any property that
 * is missing or of the wrong JSON type, so no field is required beyond the schema and utc.
 */
using System.Globalization;
using System.Text.Json;

namespace LansaVio.Core.Status;

// The "is it running?" answer, read from the sensor's own public status file:
// health level plus summary and detail lines, decided here rather than in the
// shell so the rules can be tested without touching Windows state.
public static class SensorHealthRules
{
    /// <summary>
    /// Must match exactly; any other value, including a missing one, gives Unknown rather than a
    /// guess.
    /// </summary>
    public const string Schema = "lansavio.public-status.v1";

    /// <summary>
    /// Caps the "Newest findings" block at the five newest entries; the rest stay out of the
    /// detail.
    /// </summary>
    private const int FindingLines = 5;

    // A finding drives the health verdict for a day after the sensor saw it;
    // older findings only show in the detail lines.
    public static readonly TimeSpan FindingAttention = TimeSpan.FromHours(24);

    // How long since the last delivery before an unreachable server shows as
    // a warning.
    private static readonly TimeSpan DeliveryGrace = TimeSpan.FromMinutes(5);

    public static SensorHealth Evaluate(string? json, DateTimeOffset now)
    {
        if (json is null)
            return new SensorHealth(HealthLevel.Error, "LansaVio is not reporting: the sensor has written no status.",
                ["Check that the LansaVio sensor service is installed and running."]);

        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException) { return new SensorHealth(HealthLevel.Unknown, "LansaVio status could not be read.", []); }

        // Every return below sits inside this block, so the parsed document is disposed on each
        // path.
        using (document)
        {
            var root = document.RootElement;
            // Text returns null for a missing "utc", and TryParse on null fails, so a missing
            // timestamp lands here as well.
            if (root.ValueKind != JsonValueKind.Object || Text(root, "schema") != Schema
                || !DateTimeOffset.TryParse(Text(root, "utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var utc))
            {
                return new SensorHealth(HealthLevel.Unknown, "LansaVio status is in an unknown format.", []);
            }

            // A missing, zero, negative or fractional cycle_seconds falls back to 60, because
            // Number returns 0 for any non-integer.
            var cycle = Number(root, "cycle_seconds") is > 0 and var seconds ? seconds : 60;
            var local = Text(root, "mode") == "local";
            var findings = Findings(root);

            var detail = new List<string>
            {
                "Sensor: " + (Text(root, "sensor_id") ?? "unknown") + " (version " + (Text(root, "version") ?? "?") + ")",
                "Last status: " + Clock(utc, now),
                local
                    ? "Findings stay on this PC: " + Number(root, "findings_logged").ToString(CultureInfo.InvariantCulture) + " since the sensor started (Event Viewer: Applications and Services Logs, LansaVio)"
                    : "Reports delivered: " + Number(root, "delivered").ToString(CultureInfo.InvariantCulture)
                        + ", failed: " + Number(root, "failed").ToString(CultureInfo.InvariantCulture),
                "Security events reported: " + Number(root, "events_reported").ToString(CultureInfo.InvariantCulture),
            };
            // Any sysmon string is shown as given; the findings count is appended only when it is
            // exactly "on".
            if (Text(root, "sysmon") is { } sysmon)
                detail.Add("Sysmon detectors: " + sysmon + (sysmon == "on" ? ", " + Number(root, "sysmon_findings").ToString(CultureInfo.InvariantCulture) + " findings reported" : ""));
            // The type check decides whether the line appears at all; a fractional count still
            // reads as 0, because Number rejects non-integers.
            if (root.TryGetProperty("threat_list_entries", out var entries) && entries.ValueKind == JsonValueKind.Number)
                detail.Add("Threat-list entries: " + Number(root, "threat_list_entries").ToString("N0", CultureInfo.InvariantCulture));
            if (root.TryGetProperty("restart_pending", out var restart) && restart.ValueKind == JsonValueKind.True)
                detail.Add("Windows restart pending for updates (automatic restart window " + (Text(root, "restart_window") ?? "unknown") + ")");

            // The isolation element is read below only when a state came back, which can only
            // happen when it was an object.
            var isolationState = root.TryGetProperty("isolation", out var isolation) && isolation.ValueKind == JsonValueKind.Object
                ? Text(isolation, "state") : null;
            if (isolationState is "enforced" or "not_enforced")
            {
                var programs = Number(isolation, "programs").ToString(CultureInfo.InvariantCulture);
                // programs is already a string, so the singular form is chosen by comparing it
                // with "1".
                detail.Add(isolationState == "enforced"
                    ? "Application isolation: enforced for " + programs + (programs == "1" ? " program" : " programs")
                    : "Application isolation: NOT enforced (" + Shorten(Text(isolation, "detail") ?? "", 160) + ")");
            }
            if (findings.Count > 0)
            {
                detail.Add("Newest findings:");
                detail.AddRange(findings.Take(FindingLines).Select(finding =>
                    "  " + Clock(finding.Utc, now) + ", " + finding.Severity + ": " + Shorten(finding.Summary, 200)));
            }

            // Stale after three cycles plus 30 seconds: with the default 60 s cycle, a status
            // older than 210 s is an Error, whatever "ready" says.
            if (now - utc > TimeSpan.FromSeconds(cycle * 3 + 30))
                return new SensorHealth(HealthLevel.Error, "LansaVio stopped reporting " + Clock(utc, now) + ".", detail);
            // Only the JSON literal true counts; the string "true" or a missing field means not
            // ready.
            if (!root.TryGetProperty("ready", out var ready) || ready.ValueKind != JsonValueKind.True)
                return new SensorHealth(HealthLevel.Error, "LansaVio is running but not ready.", detail);

            // Local mode never has a delivery time, and an unparsable one is treated as absent.
            DateTimeOffset? lastDelivery = local ? null
                : DateTimeOffset.TryParse(Text(root, "last_delivery_utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsedDelivery) ? parsedDelivery : null;
            if (lastDelivery is { } last)
                detail.Add("Last delivery to the LansaVio server: " + Clock(last, now));
            // With a delivery time, this warns once it is more than 5 minutes old. Without one, it
            // warns only when "failed" is above 0, so a fresh start with no deliveries and no
            // failures passes.
            if (!local && (lastDelivery is { } delivered ? now - delivered > DeliveryGrace : Number(root, "failed") > 0))
                return new SensorHealth(HealthLevel.Warning, "LansaVio cannot reach the LansaVio server; events wait on this PC.", detail);

            // Findings are newest first, so this picks the newest high or critical finding within
            // 24 hours, not the most severe one.
            if (findings.FirstOrDefault(finding => FindingNotices.Rank(finding.Severity) >= FindingNotices.Rank("high")
                    && now - finding.Utc <= FindingAttention) is { } attention)
            {
                return new SensorHealth(HealthLevel.Warning,
                    "LansaVio found something to check (" + attention.Severity + ", " + Clock(attention.Utc, now) + "): " + Shorten(attention.Summary, 120), detail);
            }
            if (isolationState is "not_enforced")
            {
                return new SensorHealth(HealthLevel.Warning,
                    "Application isolation is not enforced on this PC; a program meant to be offline may reach the network.", detail);
            }

            // Windows logs the sensor cannot read are a warning; start-up places
            // it cannot read are only listed.
            var unreadable = root.TryGetProperty("logs_unreadable", out var unreadableElement) && unreadableElement.ValueKind == JsonValueKind.Array
                ? unreadableElement.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList()
                : new List<string>();
            // Unreadable start-up places are only counted and listed; they never change the level.
            var startupUnreadable = root.TryGetProperty("startup_places_unreadable", out var startupElement) && startupElement.ValueKind == JsonValueKind.Array
                ? startupElement.EnumerateArray().Count(item => item.ValueKind == JsonValueKind.String) : 0;
            if (startupUnreadable > 0)
                detail.Add("Start-up places this sensor's account cannot read: " + startupUnreadable.ToString(CultureInfo.InvariantCulture) + " (expected for the service account)");
            // The start-up line is added before this return, so it still shows when the log
            // warning wins.
            if (unreadable.Count > 0)
            {
                detail.Add("Unreadable Windows logs: " + string.Join(", ", unreadable));
                return new SensorHealth(HealthLevel.Warning,
                    "LansaVio cannot read the " + string.Join(" and ", unreadable) + " log.", detail);
            }
            if (local) return new SensorHealth(HealthLevel.Ok, "LansaVio is monitoring this PC; findings stay on this PC.", detail);
            // A server-mode sensor that passed the checks above without any parsed delivery is
            // reported as still connecting.
            return lastDelivery is not null
                ? new SensorHealth(HealthLevel.Ok, "LansaVio is monitoring this PC.", detail)
                : new SensorHealth(HealthLevel.Ok, "LansaVio is starting and connecting to the LansaVio server.", detail);
        }
    }

    // Findings the public status file carries, newest first; empty when the
    // file is missing or cannot be read.
    public static IReadOnlyList<PublicFinding> Findings(string? json)
    {
        // Null, malformed JSON and a non-object root all give an empty list instead of an
        // exception.
        if (json is null) return [];
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind != JsonValueKind.Object ? [] : Findings(document.RootElement);
        }
        catch (JsonException) { return []; }
    }

    private static List<PublicFinding> Findings(JsonElement root)
    {
        var findings = new List<PublicFinding>();
        if (!root.TryGetProperty("recent_findings", out var items) || items.ValueKind != JsonValueKind.Array)
            return findings;
        foreach (var item in items.EnumerateArray())
        {
            // Entries without a parsable utc, a severity string or a summary string are skipped
            // silently.
            if (item.ValueKind != JsonValueKind.Object
                || !DateTimeOffset.TryParse(Text(item, "utc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var utc)) continue;
            if (Text(item, "severity") is not { } severity) continue;
            if (Text(item, "summary") is not { } summary) continue;
            findings.Add(new PublicFinding(utc, severity, summary));
        }
        // Sorts newest first; FindingNotices takes findings[0] as the newest listed, and the
        // detail block relies on this order too.
        findings.Sort((left, right) => right.Utc.CompareTo(left.Utc));
        return findings;
    }

    /// <summary>
    /// The result is exactly limit characters when cut: with 250, 247 characters plus "...". The
    /// limit must be at least 3.
    /// </summary>
    internal static string Shorten(string text, int limit)
        => text.Length <= limit ? text : text[..(limit - 3)] + "...";

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Fractional values or ones outside the long range fail TryGetInt64 and read as 0, like
    /// missing fields.
    /// </summary>
    private static long Number(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number : 0;

    /// <summary>
    /// Under a minute gives "just now", and so does a timestamp in the future, because its age is
    /// negative. Under an hour gives whole minutes truncated, so 119 s reads "1 min ago". Anything
    /// older is shown as local time in invariant format.
    /// </summary>
    private static string Clock(DateTimeOffset when, DateTimeOffset now)
    {
        var age = now - when;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return ((int)age.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min ago";
        return when.ToLocalTime().ToString("MMM d, HH:mm", CultureInfo.InvariantCulture);
    }
}
