using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LansaVio.Core.Response;

namespace LansaVio.Core.Feeds;

/// <summary>
/// The text form of the server's address list, as a push delivers it and as
/// <c>feeds/server-addresses.txt</c> holds it: the header line, the list's version, when it was
/// generated and its id, then one entry a line.
/// </summary>
/// <remarks>
/// <code>
/// # lansavio-server-addresses v1
/// # version 12
/// # generated_utc 2026-01-02T03:04:05Z
/// # list_id fleet-main
/// 203.0.113.7	2026-02-01T00:00:00Z	forced	seen scanning the fleet
/// 198.51.100.0/24	-	-	hosting range
/// </code>
/// An entry line starts with its address or network and carries, separated by tabs, its expiry
/// (<c>-</c> for none), <c>forced</c> or <c>-</c>, and its reason, the same four things the sync
/// answer's <c>address_list</c> carries per entry (<see cref="Enrollment.SensorSync.ListJson"/>).
/// Other lines that begin with <c>#</c>, and blank lines, are comments.
/// </remarks>
public static class ServerAddressListFormat
{
    /// <summary>The first line of every list.</summary>
    private const string Header = "# lansavio-server-addresses v1";

    /// <summary>The most entries a list holds, as in the sync answer.</summary>
    private const int MaxEntries = 10000;

    /// <summary>The longest reason kept.</summary>
    private const int MaxReasonLength = 200;

    // A list id travels bare in the sync query, so it keeps to characters a query never escapes.
    private static readonly Regex ListIdPattern = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>Whether a value is a well-formed list id: 1 to 64 letters, digits, dots, dashes
    /// and underscores, starting with a letter or digit.</summary>
    public static bool IsListId(string? value) => value is not null && ListIdPattern.IsMatch(value);

    /// <summary>The UTC stamp the list's times are written in, to the second.</summary>
    public static string Stamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>The one spelling of a network: a bare address when it is one address, otherwise
    /// the network with its prefix, so a single entry compares equal to a block's address.</summary>
    public static string Canonical(IpNetwork network)
    {
        var text = network.ToString();
        return network.Prefix == (network.Family == AddressFamily.InterNetwork ? 32 : 128)
            ? text[..text.LastIndexOf('/')]
            : text;
    }

    /// <summary>A reason fit for one line: control characters become spaces, runs of spaces
    /// collapse and the text is cut at 200 characters; no reason is the empty text.</summary>
    public static string CleanReason(string? reason)
    {
        var flat = new string((reason ?? string.Empty).Select(character => char.IsControl(character) ? ' ' : character).ToArray());
        flat = string.Join(' ', flat.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return flat.Length <= MaxReasonLength ? flat : flat[..MaxReasonLength].TrimEnd();
    }

    /// <summary>
    /// Reads a list. A list that is malformed anywhere is refused whole, with the reason in
    /// <paramref name="rejected"/>; a network named twice keeps its first entry.
    /// </summary>
    public static bool TryParse(string text, out ServerAddressDocument? document, out string? rejected)
    {
        document = null;
        rejected = null;
        if (text is null)
        {
            rejected = "the list is empty";
            return false;
        }
        var lines = text.Split('\n');
        if (lines[0].TrimEnd('\r') != Header)
        {
            rejected = "the list does not start with \"" + Header + "\"";
            return false;
        }
        long? version = null;
        string? listId = null;
        var generated = DateTimeOffset.UnixEpoch;
        var entries = new List<ServerAddressEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 1; index < lines.Length; index++)
        {
            var line = lines[index].TrimEnd('\r');
            var number = (index + 1).ToString(CultureInfo.InvariantCulture);
            if (line.Trim().Length == 0)
                continue;
            if (line.StartsWith('#'))
            {
                var words = line[1..].Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                var value = words.Length == 2 ? words[1].Trim() : string.Empty;
                switch (words.FirstOrDefault())
                {
                    case "version":
                        if (version is not null || value.Length is 0 or > 18
                            || !long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                        {
                            rejected = "line " + number + ": the version is not one whole number";
                            return false;
                        }
                        version = parsed;
                        break;
                    case "list_id":
                        if (listId is not null || !IsListId(value))
                        {
                            rejected = "line " + number + ": the list id is malformed";
                            return false;
                        }
                        listId = value;
                        break;
                    // Metadata, not policy: an unreadable time is not a reason to refuse the list.
                    case "generated_utc":
                        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at))
                            generated = at;
                        break;
                }
                continue;
            }
            var fields = line.Split('\t');
            if (fields.Length != 4 || !IpNetwork.TryParse(fields[0], out var network))
            {
                rejected = "line " + number + " is not an address or network with its expiry, forced mark and reason";
                return false;
            }
            DateTimeOffset? expires = null;
            if (fields[1] != "-")
            {
                if (!DateTimeOffset.TryParse(fields[1], CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var until))
                {
                    rejected = "line " + number + " has a malformed expiry";
                    return false;
                }
                expires = until;
            }
            if (fields[2] is not ("forced" or "-"))
            {
                rejected = "line " + number + " is neither forced nor -";
                return false;
            }
            var canonical = Canonical(network);
            if (!seen.Add(canonical))
                continue;
            if (entries.Count == MaxEntries)
            {
                rejected = "the list holds more than " + MaxEntries.ToString(CultureInfo.InvariantCulture) + " entries";
                return false;
            }
            entries.Add(new ServerAddressEntry(canonical, CleanReason(fields[3]), expires, fields[2] == "forced"));
        }
        if (version is null)
        {
            rejected = "the list names no version";
            return false;
        }
        document = new ServerAddressDocument(version.Value, generated, entries) { ListId = listId };
        return true;
    }

    /// <summary>The list's text as <see cref="TryParse"/> reads it, in UTF-8.</summary>
    public static byte[] Format(ServerAddressDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var text = new StringBuilder();
        text.Append(Header).Append('\n');
        text.Append("# version ").Append(document.Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("# generated_utc ").Append(Stamp(document.GeneratedUtc)).Append('\n');
        if (document.ListId is { } listId)
            text.Append("# list_id ").Append(listId).Append('\n');
        foreach (var entry in document.Entries)
        {
            text.Append(entry.Network).Append('\t')
                .Append(entry.ExpiresUtc is { } expires ? Stamp(expires) : "-").Append('\t')
                .Append(entry.Forced ? "forced" : "-").Append('\t')
                .Append(CleanReason(entry.Reason)).Append('\n');
        }
        return new UTF8Encoding(false).GetBytes(text.ToString());
    }
}
