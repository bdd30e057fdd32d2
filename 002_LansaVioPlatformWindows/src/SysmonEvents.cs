using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Xml;

namespace LansaVio.Platform.Windows;

/// <summary>
/// One event from the Sysmon operational channel, carried as its number and its named fields.
///
/// The agent never reads rendered messages: Sysmon's text can change when a format string is
/// edited, which would silently turn every process into an unknown one. The named fields are the
/// schema.
/// </summary>
public sealed record SysmonRecord(int EventId, long RecordId, DateTimeOffset CreatedUtc, IReadOnlyDictionary<string, string> Fields);

/// <summary>
/// Reads the Sysmon operational channel and turns each event's XML into named fields.
/// </summary>
public static class SysmonEvents
{
    /// <summary>
    /// A busy desktop produces many Sysmon events a minute, so an unbounded read lets one pass
    /// run arbitrarily long; what is left arrives on the next read.
    /// </summary>
    public const int MaxPerRead = 5000;

    /// <summary>
    /// Whether Sysmon is installed *and enabled* on this machine. Absent is the normal case:
    /// Sysmon is optional.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool Available()
    {
        // Only a missing channel counts as absent; other event log errors reach the caller.
        try
        {
            using var configuration = new EventLogConfiguration("Microsoft-Windows-Sysmon/Operational");
            return configuration.IsEnabled;
        }
        catch (EventLogNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// The newest record in the channel, so the first run starts from now instead of replaying
    /// whatever Sysmon has recorded since it was installed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static long LatestRecordId() => WindowsEventSource.LatestRecordId("Microsoft-Windows-Sysmon/Operational");

    /// <summary>
    /// Reads new records oldest-first. The EventID conditions run inside the service, so the
    /// reader never materialises events the rules do not watch.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<SysmonRecord> ReadAfter(long cursor)
    {
        // Only the ids the rules watch are queried; an empty set would leave the query with an
        // empty condition.
        var ids = string.Join(" or ", SysmonRules.WatchedEventIds.Select(id => "EventID=" + id.ToString(CultureInfo.InvariantCulture)));

        var xml = "*[System[(" + ids + ") and EventRecordID > " +
                  cursor.ToString(CultureInfo.InvariantCulture) + "]]";

        using var reader = new EventLogReader(new EventLogQuery("Microsoft-Windows-Sysmon/Operational", PathType.LogName, xml));
        var read = new List<SysmonRecord>();

        while (read.Count < MaxPerRead)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }

            // Records missing an id or time are dropped, as in the logon readers.
            if (record.RecordId is not { } recordId || record.TimeCreated is not { } created)
            {
                continue;
            }

            read.Add(new SysmonRecord(record.Id, recordId, new DateTimeOffset(created.ToUniversalTime(), TimeSpan.Zero), Fields(record.ToXml())));
        }

        // Oldest-first, so the last element's RecordId is the next cursor.
        read.Sort((left, right) => left.RecordId.CompareTo(right.RecordId));
        return read;
    }

    private static readonly XmlReaderSettings Safe = new()
    {
        // An event's data is attacker-controlled (it is built from file names, URLs and command
        // lines), and it travels back through an XML document to reach this code. A read that
        // resolves entities or follows DTDs turns that path into a local-file disclosure.
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreWhitespace = true,
    };

    /// <summary>The named Data fields of an event's XML, bounded in count and length.</summary>
    public static IReadOnlyDictionary<string, string> Fields(string xml)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);

        using var reader = XmlReader.Create(new StringReader(xml), Safe);
        reader.MoveToContent();

        while (!reader.EOF)
        {
            // Only Data elements with a Name attribute become fields; unnamed Data and other
            // elements are stepped over.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Data")
            {
                var name = reader.GetAttribute("Name");
                if (name is not null)
                {
                    // ReadElementContentAsString already moves past the element, which is why both
                    // branches continue without calling Read.
                    var value = reader.ReadElementContentAsString();
                    // The bound is on what a compromised provider could write into an event that
                    // is then kept in memory.
                    if (fields.Count >= 64)
                    {
                        // Past 64 fields later ones are read and discarded; a repeated name
                        // overwrites earlier values, still within the limit.
                        continue;
                    }

                    // Values longer than 8192 characters keep only their first 8192.
                    fields[name] = value.Length <= 8 * 1024 ? value : value[..(8 * 1024)];
                    continue;
                }
            }

            reader.Read();
        }

        return fields;
    }
}
