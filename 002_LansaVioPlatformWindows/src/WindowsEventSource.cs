using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;

namespace LansaVio.Platform.Windows;

/// <summary>
/// One record read from a Windows event channel: where it came from, its number in that channel,
/// its event id and when it was written. The event's own fields are not carried; the catalog
/// decides on the channel and id alone.
/// </summary>
public sealed record WindowsEventRecord(string Channel, long RecordId, int EventId, DateTimeOffset CreatedUtc);

/// <summary>
/// Reads the watched events of a Windows event channel after a record-id cursor.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsEventSource
{
    /// <summary>
    /// The most records one read returns, as in the logon and Sysmon readers; the rest arrive on
    /// the next read.
    /// </summary>
    private const int MaxPerRead = 2000;

    /// <summary>
    /// The number of the newest record in the channel, or -1 for an empty one.
    /// </summary>
    public static long LatestRecordId(string channel)
    {
        // Read backwards, the first record is the newest.
        using var reader = new EventLogReader(new EventLogQuery(channel, PathType.LogName) { ReverseDirection = true });
        using var record = reader.ReadEvent();
        return record?.RecordId ?? -1;
    }

    /// <summary>
    /// The catalog's watched events of the channel after the cursor, oldest first, at most
    /// <see cref="MaxPerRead"/> of them.
    /// </summary>
    public static IReadOnlyList<WindowsEventRecord> ReadAfter(string channel, long cursor)
    {
        // The event ids are chosen inside the event service (WindowsEventCatalog.Query), so
        // records no rule watches never reach this process.
        using var reader = new EventLogReader(new EventLogQuery(channel, PathType.LogName, WindowsEventCatalog.Query(channel, cursor)));
        var read = new List<WindowsEventRecord>();

        while (read.Count < MaxPerRead)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }

            // As in the other readers: without an id or a time a record can neither move the
            // cursor nor be dated.
            if (record.RecordId is not { } recordId || record.TimeCreated is not { } created)
            {
                continue;
            }

            read.Add(new WindowsEventRecord(channel, recordId, record.Id, new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero)));
        }

        // Ascending record order, so the caller's cursor ends on the last record handled.
        read.Sort((left, right) => left.RecordId.CompareTo(right.RecordId));
        return read;
    }
}
