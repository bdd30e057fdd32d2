using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;

namespace LansaVio.Platform.Windows;

/// <summary>
/// A sign-in that arrived over the network and got in.
/// </summary>
public readonly record struct LogonSuccess(DateTimeOffset At, string? Source, string Account);

/// <summary>
/// Reads successful remote-interactive sign-ins from the Security channel after a cursor.
/// </summary>
public static class LogonSuccessEvents
{
    public const int EventId = 4624;

    /// <summary>Logon type 10, the remote-interactive sign-in.</summary>
    public const int RemoteInteractive = 10;

    /// <summary>The same ceiling the failure probe uses, for the same reason.</summary>
    public const int MaxPerRead = 2000;

    /// <summary>
    /// Successful sign-ins after the cursor, narrowed to remote-interactive ones inside the
    /// event service.
    /// </summary>
    public static string Query(long cursor) =>
        "*[System[(EventID=4624) and EventRecordID > " +
        cursor.ToString(CultureInfo.InvariantCulture) +
        "]] and *[EventData[Data[@Name='LogonType']='" + RemoteInteractive.ToString(CultureInfo.InvariantCulture) + "']]";

    [SupportedOSPlatform("windows")]
    public static long LatestRecordId() => WindowsEventSource.LatestRecordId("Security");

    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<(long RecordId, LogonSuccess Event)> ReadAfter(long cursor)
    {
        using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, Query(cursor)));
        var read = new List<(long RecordId, LogonSuccess Event)>();

        while (read.Count < MaxPerRead)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }

            // Skipped for the same reason as in the failure reader: neither cursor nor time can be
            // taken from them.
            if (record.RecordId is not { } recordId || record.TimeCreated is not { } created)
            {
                continue;
            }

            read.Add((recordId, FromFields(new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero), SysmonEvents.Fields(record.ToXml()))));
        }

        // Ascending order lets the caller take the last entry as the new cursor.
        read.Sort((left, right) => left.RecordId.CompareTo(right.RecordId));
        return read;
    }

    public static LogonSuccess FromFields(DateTimeOffset at, IReadOnlyDictionary<string, string> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);

        var domain = fields.GetValueOrDefault("TargetDomainName") ?? "";
        var user = fields.GetValueOrDefault("TargetUserName") ?? "";
        var ip = fields.GetValueOrDefault("IpAddress");

        // "-" is how the Security channel writes a missing source; it is not a remote address.
        var source = string.IsNullOrEmpty(ip) || ip is "-" ? null : ip;

        return new LogonSuccess(at, source, domain.Length == 0 ? user : domain + "\\" + user);
    }
}
