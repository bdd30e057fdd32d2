using System.Globalization;
using System.Net.Sockets;
using LansaVio.Core.Response;

namespace LansaVio.Core.Feeds;

/// <summary>The networks and domains of threat lists, matched against addresses and names.</summary>
/// <remarks>
/// A list text holds one entry a line: an IPv4 or IPv6 address, a network in <c>/prefix</c>
/// notation, or a domain name. Blank lines and lines that begin with <c>#</c> or <c>;</c> are
/// comments, and so is whatever follows a <c>#</c> or <c>;</c> on an entry's line (the DROP
/// lists write <c>1.10.16.0/20 ; SBL256894</c>). Only the first word of a line is the entry.
/// A set is filled while it is loaded and only read after it is published.
/// </remarks>
public sealed class ThreatIndicators
{
    // The longest domain name DNS carries, and the longest of its labels.
    private const int MaxDomainLength = 253;
    private const int MaxLabelLength = 63;

    // Networks by prefix length, each mapping the network to the label of the first list that named
    // it; a family is part of IpNetwork's equality, so one table serves both families.
    private readonly SortedDictionary<int, Dictionary<IpNetwork, string>> networks =
        new(Comparer<int>.Create((left, right) => right.CompareTo(left)));

    private readonly Dictionary<string, string> domains = new(StringComparer.Ordinal);

    /// <summary>A set that lists nothing.</summary>
    public static ThreatIndicators Empty { get; } = new();

    /// <summary>The distinct addresses and networks held.</summary>
    public int NetworkCount { get; private set; }

    /// <summary>The distinct domains held.</summary>
    public int DomainCount => domains.Count;

    /// <summary>
    /// Parses one list text and adds its entries under <paramref name="label"/>, the words a
    /// match is reported with. An entry already held keeps the label of the list that named it
    /// first. Comment and blank lines are neither counted nor invalid.
    /// </summary>
    public ListValidation Add(string label, string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(label);
        ArgumentNullException.ThrowIfNull(text);
        var lines = 0;
        var accepted = 0;
        var invalid = 0;
        foreach (var raw in text.Split('\n'))
        {
            var cut = raw.IndexOfAny(['#', ';']);
            var line = (cut < 0 ? raw : raw[..cut]).Trim();
            if (line.Length == 0)
                continue;
            lines++;
            var end = line.IndexOfAny([' ', '\t']);
            var entry = end < 0 ? line : line[..end];
            if (IpNetwork.TryParse(entry, out var network))
            {
                AddNetwork(network, label);
                accepted++;
            }
            else if (Domain(entry) is { } domain)
            {
                domains.TryAdd(domain, label);
                accepted++;
            }
            else
            {
                invalid++;
            }
        }
        return new ListValidation(lines, accepted, invalid);
    }

    /// <summary>
    /// The label of the list that holds <paramref name="address"/>, in the narrowest network
    /// that covers it, or <see langword="null"/> when no list does or the text is not one address.
    /// </summary>
    public string? MatchAddress(string address)
    {
        if (NetworkCount == 0 || !IpNetwork.TryParse(address, out var single)
            || single.Prefix != (single.Family == AddressFamily.InterNetwork ? 32 : 128))
            return null;
        var text = single.ToString();
        var host = text[..text.LastIndexOf('/')];
        foreach (var (prefix, table) in networks)
        {
            if (prefix > single.Prefix)
                continue;
            var covering = IpNetwork.Parse(host + "/" + prefix.ToString(CultureInfo.InvariantCulture));
            if (table.TryGetValue(covering, out var label))
                return label;
        }
        return null;
    }

    /// <summary>
    /// The label of the list that holds <paramref name="name"/> or one of its parent domains, or
    /// <see langword="null"/>. Case and a trailing dot do not matter.
    /// </summary>
    public string? MatchDomain(string name)
    {
        if (domains.Count == 0 || string.IsNullOrWhiteSpace(name))
            return null;
        var wanted = name.Trim().TrimEnd('.').ToLowerInvariant();
        // "a.b.example.com" is looked up as itself, then "b.example.com", then "example.com", then "com".
        while (wanted.Length > 0)
        {
            if (domains.TryGetValue(wanted, out var label))
                return label;
            var dot = wanted.IndexOf('.');
            if (dot < 0)
                break;
            wanted = wanted[(dot + 1)..];
        }
        return null;
    }

    private void AddNetwork(IpNetwork network, string label)
    {
        if (!networks.TryGetValue(network.Prefix, out var table))
            networks[network.Prefix] = table = new Dictionary<IpNetwork, string>();
        if (table.TryAdd(network, label))
            NetworkCount++;
    }

    /// <summary>
    /// The lower-case form of a domain name of at least two labels, or <see langword="null"/>. A
    /// name whose last label is all digits is a mistyped address, not a domain.
    /// </summary>
    private static string? Domain(string entry)
    {
        var name = entry.TrimEnd('.').ToLowerInvariant();
        if (name.Length is 0 or > MaxDomainLength)
            return null;
        var labels = name.Split('.');
        if (labels.Length < 2 || labels[^1].All(char.IsAsciiDigit))
            return null;
        foreach (var label in labels)
        {
            if (label.Length is 0 or > MaxLabelLength || label[0] == '-' || label[^1] == '-'
                || !label.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character is '-' or '_'))
                return null;
        }
        return name;
    }
}
