/*
 * Maps a fixed table of watched Windows events, each a channel and event id, to a category,
 * severity and plain-language meaning, and turns matching records into detections. A caller takes
 * each channel from Channels, reads it with the filter from Query, passes each record's channel
 * and id to Find, and calls ToDetection when a rule comes back. The record number given to Query
 * acts as a cursor, so only events newer than the last one read are selected.
 */
using System.Globalization;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Provider, when set, narrows the rule to that event provider inside the query filter; Technique,
/// when set, is copied into the detection evidence.
/// </summary>
public sealed record WindowsEventRule(
    string Channel,
    int EventId,
    string Category,
    Severity Severity,
    string Meaning,
    string? Provider = null,
    string? Technique = null);

public static class WindowsEventCatalog
{
    public const string SystemChannel = "System";
    public const string SecurityChannel = "Security";
    public const string DefenderChannel =
        "Microsoft-Windows-Windows Defender/Operational";

    /// <summary>
    /// A channel and event id pair appears at most once here, so Find cannot confuse two rules.
    /// </summary>
    public static IReadOnlyList<WindowsEventRule> Rules { get; } = new[]
    {
        new WindowsEventRule(SystemChannel, 7045, "host.service_change",
            Severity.Medium, "a service was installed"),
        new WindowsEventRule(SystemChannel, 7040, "host.service_change",
            Severity.Medium, "a service start type was changed"),
        new WindowsEventRule(SecurityChannel, 4698, "host.scheduled_task_change",
            Severity.Medium, "a scheduled task was created"),
        new WindowsEventRule(SecurityChannel, 4702, "host.scheduled_task_change",
            Severity.Medium, "a scheduled task was updated"),
        new WindowsEventRule(SecurityChannel, 4720, "host.account_change",
            Severity.Medium, "a user account was created", Technique: "T1136.001"),
        new WindowsEventRule(SecurityChannel, 4722, "host.account_change",
            Severity.Medium, "a user account was enabled"),
        new WindowsEventRule(SecurityChannel, 4724, "host.account_change",
            Severity.Medium, "an account password reset was attempted"),
        new WindowsEventRule(SecurityChannel, 4728, "host.account_change",
            Severity.Medium, "a member was added to a global security group"),
        new WindowsEventRule(SecurityChannel, 4732, "host.account_change",
            Severity.Medium, "a member was added to a local security group"),
        new WindowsEventRule(SecurityChannel, 4756, "host.account_change",
            Severity.Medium, "a member was added to a universal security group"),
        new WindowsEventRule(SecurityChannel, 1102, "host.audit_tamper",
            Severity.Critical, "the Security audit log was cleared"),
        new WindowsEventRule(SystemChannel, 104, "host.audit_tamper",
            Severity.Critical, "an event log was cleared", Provider: "Microsoft-Windows-Eventlog"),
        new WindowsEventRule(SecurityChannel, 4719, "host.audit_tamper",
            Severity.Medium, "the system audit policy was changed"),
        new WindowsEventRule(DefenderChannel, 1116, "host.malware_detected",
            Severity.Critical, "Microsoft Defender detected malware or unwanted software"),
        new WindowsEventRule(DefenderChannel, 1117, "host.malware_detected",
            Severity.Medium, "Microsoft Defender acted on malware or unwanted software"),
        new WindowsEventRule(DefenderChannel, 5001, "host.av_protection_change",
            Severity.Critical, "Microsoft Defender real-time protection was disabled"),
        new WindowsEventRule(DefenderChannel, 5010, "host.av_protection_change",
            Severity.Critical, "Microsoft Defender scanning for malware and unwanted software was disabled"),
        new WindowsEventRule(DefenderChannel, 5012, "host.av_protection_change",
            Severity.Critical, "Microsoft Defender scanning for viruses was disabled")
    };

    /// <summary>
    /// Distinct keeps first-seen order, giving System, Security, then the Defender channel.
    /// </summary>
    public static IReadOnlyList<string> Channels { get; } =
        [.. Rules.Select(rule => rule.Channel).Distinct()];

    /// <summary>
    /// Channel matching ignores case and Provider is not checked; the provider condition applies
    /// only through the filter built by Query.
    /// </summary>
    public static WindowsEventRule? Find(string channel, int eventId) =>
        Rules.FirstOrDefault(rule =>
            rule.EventId == eventId
            && string.Equals(rule.Channel, channel, StringComparison.OrdinalIgnoreCase));

    public static string Query(string channel, long afterRecordId)
    {
        // For System this yields "EventID=7045", "EventID=7040" and
        // "(Provider[@Name='Microsoft-Windows-Eventlog'] and EventID=104)".
        var ids = Rules
            .Where(rule => string.Equals(rule.Channel, channel, StringComparison.OrdinalIgnoreCase))
            .Select(rule => rule.Provider is null
                ? $"EventID={rule.EventId.ToString(CultureInfo.InvariantCulture)}"
                : $"(Provider[@Name='{rule.Provider}'] and EventID={rule.EventId.ToString(CultureInfo.InvariantCulture)})")
            .ToArray();
        // A channel without rules would otherwise produce an empty "()" condition in the filter.
        if (ids.Length == 0)
        {
            throw new ArgumentException($"channel has no watched events: {channel}");
        }
        // Query("System", 500) gives *[System[(EventID=7045 or EventID=7040 or (Provider... and
        // EventID=104)) and EventRecordID > 500]]; invariant formatting keeps the numbers free of
        // group separators.
        return $"*[System[({string.Join(" or ", ids)}) and EventRecordID > " +
               $"{afterRecordId.ToString(CultureInfo.InvariantCulture)}]]";
    }

    public static Detection ToDetection(
        WindowsEventRule rule, long recordId, DateTimeOffset createdUtc)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // This comparison is exact and case-sensitive, which holds for rules taken from the table
        // because they use the constant itself; other channels read as "Windows System" or
        // "Windows Security".
        var source = rule.Channel == DefenderChannel
            ? "Microsoft Defender"
            : $"Windows {rule.Channel}";
        // For 1102 this reads "Windows Security event 1102: the Security audit log was cleared;
        // details remain on the host."
        var summary = string.Create(CultureInfo.InvariantCulture,
            $"{source} event {rule.EventId}: {rule.Meaning}; details remain on the host.");
        // Evidence carries only identifiers that locate the record in the host log, not the
        // event's content.
        var evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["channel"] = rule.Channel,
            ["event_id"] = rule.EventId,
            ["record_id"] = recordId
        };
        // In this table only the 4720 rule carries a technique, so other detections have no
        // mitre_technique key.
        if (rule.Technique is not null)
        {
            evidence["mitre_technique"] = rule.Technique;
        }
        return new Detection(
            rule.Category,
            rule.Severity,
            summary,
            evidence: evidence,
            observedAt: Detection.FormatTimestamp(createdUtc));
    }
}
