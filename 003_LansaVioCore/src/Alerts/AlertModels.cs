/*
 * Holds per-channel alert filtering rules and the settings for each channel type. AlertRules makes
 * three separate checks on a message: whether it passes the severity and kind filters, whether it
 * may go out at any hour, and whether it is exempt from the daily cap. QuietHours tests a local
 * time-of-day window.
 */
using LansaVio.Core.Model;

namespace LansaVio.Core.Alerts;

public sealed record AlertRules(
    Severity MinSeverity,
    IReadOnlySet<string>? Kinds,
    QuietHours? QuietHours,
    IReadOnlySet<string> AnyHourKinds,
    Severity AnyHourSeverity,
    int DailyCap,
    IReadOnlySet<string> CapExemptKinds)
{
    public IReadOnlyList<int> DigestMinutes { get; init; } = Array.Empty<int>();

    /// <summary>
    /// By default only High or above passes, and the AlertKinds.Urgent kinds both skip quiet hours
    /// and escape the cap of 50.
    /// </summary>
    public static AlertRules Default { get; } = new(
        MinSeverity: Severity.High,
        Kinds: null,
        QuietHours: null,
        AnyHourKinds: new HashSet<string>(AlertKinds.Urgent, StringComparer.Ordinal),
        AnyHourSeverity: Severity.Critical,
        DailyCap: 50,
        CapExemptKinds: new HashSet<string>(AlertKinds.Urgent, StringComparer.Ordinal));

    public bool Accepts(AlertMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Urgent messages always skip the severity floor, and Routine ones skip it only when
        // digest minutes are set. The kind filter below still applies to both.
        var bypassSeverity = message.Disposition == NotificationDisposition.Urgent ||
                             (DigestMinutes.Count > 0 && message.Disposition == NotificationDisposition.Routine);
        if (!bypassSeverity && message.Severity < MinSeverity) return false;
        // A null Kinds set accepts every kind.
        return Kinds is null || Kinds.Contains(message.Kind);
    }

    public bool AnyHour(AlertMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Any one condition is enough, so a Critical message of any kind qualifies under the
        // defaults.
        return message.Disposition == NotificationDisposition.Urgent ||
               AnyHourKinds.Contains(message.Kind) ||
               message.Severity >= AnyHourSeverity;
    }

    public bool CapExempt(AlertMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return CapExemptKinds.Contains(message.Kind);
    }
}

public sealed record QuietHours(int StartMinute, int EndMinute)
{
    public bool Contains(DateTimeOffset now, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        // Equal bounds mean an empty window, never a full day.
        if (StartMinute == EndMinute) return false;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var minute = local.Hour * 60 + local.Minute;
        // The end is exclusive. With start 1320 (22:00) and end 420 (07:00), the window wraps past
        // midnight: 1410 and 360 match, but 720 does not.
        return StartMinute < EndMinute
            ? minute >= StartMinute && minute < EndMinute
            : minute >= StartMinute || minute < EndMinute;
    }
}

public sealed record AlertChannelSettings(string Name, string Type, AlertRules Rules)
{
    public const string EmailType = "email";
    public const string TwilioType = "twilio";
    public const string WebhookType = "webhook";

    public SmtpSettings? Smtp { get; init; }
    public TwilioSettings? Twilio { get; init; }
    public WebhookSettings? Webhook { get; init; }
}

public sealed record SmtpSettings(
    string Host,
    int Port,
    bool StartTls,
    string? Username,
    string? PasswordFile,
    string From,
    IReadOnlyList<string> To,
    string SubjectPrefix);

public sealed record TwilioSettings(string Credentials, IReadOnlyList<string> To);
