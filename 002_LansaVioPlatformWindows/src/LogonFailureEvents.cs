using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;

namespace LansaVio.Platform.Windows;

/// <summary>
/// One failed sign-in (Security 4625): when, the remote address as the event wrote it, the logon
/// type and the account name that was tried.
/// </summary>
public readonly record struct LogonFailure(DateTimeOffset At, string? Source, int LogonType, string Account);

/// <summary>
/// Reads failed logons (Security 4625) out of the Security channel that Windows writes.
/// </summary>
public static class LogonFailureEvents
{
    public const int EventId = 4625;

    /// <summary>
    /// An attack produces hundreds a minute, so without a cap a burst becomes a read that never
    /// finishes. What comes back is bounded and the rest arrives on the next read, which is the
    /// same shape the Sysmon reader uses.
    /// </summary>
    public const int MaxPerRead = 2000;

    [SupportedOSPlatform("windows")]
    public static long LatestRecordId() => WindowsEventSource.LatestRecordId("Security");

    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<(long RecordId, LogonFailure Event)> ReadAfter(long cursor)
    {
        // Record ids only grow, so the caller's cursor makes each read resume strictly after the
        // last record handled.
        var xml = "*[System[(EventID=4625) and EventRecordID > " +
                  cursor.ToString(CultureInfo.InvariantCulture) + "]]";

        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, xml));
        var read = new List<(long RecordId, LogonFailure Event)>();

        while (read.Count < MaxPerRead)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }

            // Records without an id or time cannot advance a cursor or be placed in a window, so
            // they are skipped.
            if (record.RecordId is not { } recordId || record.TimeCreated is not { } created)
            {
                continue;
            }

            read.Add((recordId, FromFields(new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero), SysmonEvents.Fields(record.ToXml()))));
        }

        // Callers advance the cursor to the last id, so the list is returned in ascending record
        // order.
        read.Sort((left, right) => left.RecordId.CompareTo(right.RecordId));
        return read;
    }

    public static LogonFailure FromFields(DateTimeOffset at, IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        // A missing or non-numeric LogonType becomes 0, which Describe reports as "sign-in type
        // 0".
        var logonType = fields.TryGetValue("LogonType", out var raw) && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;

        return new LogonFailure(
            At: at,
            Source: fields.GetValueOrDefault("IpAddress"),
            LogonType: logonType,
            Account: fields.GetValueOrDefault("TargetUserName") ?? "");
    }
}
