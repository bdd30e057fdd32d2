using System.Globalization;

namespace LansaVio.Core.Status;

/// <summary>
/// What LANSAVIO is currently doing, in one word a report can print.
/// </summary>
/// <remarks>
/// A report that collapsed every state into "running" would hide the two
/// states an operator needs to see most when the agent is alive but
/// contributing nothing: everything in observe mode, or a stop file someone
/// left behind.
/// </remarks>
public static class ProtectionMode
{
    /// <summary>Blocking active: protected services are being stopped.</summary>
    public const string Active = "active";

    /// <summary>Dry run: decisions are logged, nothing is blocked.</summary>
    public const string DryRun = "dry_run";

    /// <summary>Running but configured to observe only.</summary>
    public const string Monitor = "monitor";

    /// <summary>Observing only because the STOP file is present.</summary>
    public const string StopFile = "stop_file";

    /// <summary>
    /// The sensor is not running, which is the agent's fail-safe: it blocks
    /// nothing. Distinct from <see cref="Monitor"/> on purpose.
    /// </summary>
    public const string Off = "off";

    /// <summary>
    /// The one-word mode from whether the sensor is running and the agent's
    /// own <paramref name="blocking"/> word (<c>"on"</c> when it will stop
    /// services, anything else when it will not).
    /// </summary>
    /// <remarks>
    /// A value this code does not recognise is surfaced as monitoring, never
    /// as active protection.
    /// </remarks>
    public static string Describe(bool sensorRunning, string? blocking) => !sensorRunning
        ? Off
        : blocking switch
        {
            "on" => Active,
            DryRun => DryRun,
            StopFile => StopFile,
            _ => Monitor,
        };

    /// <summary>
    /// The mode a public status file was written under, from its <c>utc</c>,
    /// <c>cycle_seconds</c> and <c>blocking</c> members. The reading lives here
    /// once so every caller agrees about freshness.
    /// </summary>
    /// <remarks>
    /// A file no older than three cycles plus slack is treated as current; an
    /// older one means the agent has stopped writing it, which is
    /// <see cref="Off"/>. An absent or unreadable file is also
    /// <see cref="Off"/>.
    /// </remarks>
    public static string FromPublicStatus(string? json, DateTimeOffset now)
    {
        // An empty or blank file cannot be parsed, so it counts as Off before any parsing is
        // tried.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Off;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing, non-string or unparseable timestamp means freshness cannot be judged, so
            // the result is Off.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty("utc", out var stamp)
                || stamp.ValueKind != System.Text.Json.JsonValueKind.String
                || !DateTimeOffset.TryParse(stamp.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var written))
            {
                return Off;
            }

            // A missing, non-integer, zero or negative cycle falls back to 60 seconds.
            var cycle = root.TryGetProperty("cycle_seconds", out var interval)
                && interval.TryGetInt32(out var seconds) && seconds > 0
                ? seconds
                : 60;

            // With the 60-second default the window is 60*3+30 = 210 seconds; a timestamp in the
            // future gives a negative age and counts as fresh.
            var fresh = now - written <= TimeSpan.FromSeconds(cycle * 3 + 30);
            // A non-string blocking value becomes null, which Describe turns into Monitor.
            var blocking = root.TryGetProperty("blocking", out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? value.GetString()
                    : null;

            // A stale file passes false as sensorRunning, so it reads as Off whatever its blocking
            // word says.
            return Describe(fresh, blocking);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON syntax errors are caught here; any other exception reaches the caller.
            return Off;
        }
    }

    /// <summary>
    /// The human sentence for the mode, sized for a report or a window field.
    /// </summary>
    public static string Label(string mode) => mode switch
    {
        Active => "Active (blocking)",
        DryRun => "Dry run (decisions logged, nothing blocked)",
        Monitor => "Monitoring only",
        StopFile => "Monitoring only (STOP file present)",
        _ => "Off",
    };
}
