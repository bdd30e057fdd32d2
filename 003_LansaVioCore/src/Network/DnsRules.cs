using LansaVio.Core.Model;
using LansaVio.Core.Protocol;

namespace LansaVio.Core.Network;

/// <summary>
/// DNS queries carrying data out (DNS tunnelling), told apart from ordinary names.
///
/// Under one registrable parent, a machine that starts looking up a stream of
/// labels that are long and written like hex or base64, each one different, has
/// nothing to ask: the names are how the answer gets back. The names themselves
/// do not say which process asked - nor does LinuxDnsWatch, which supplies
/// them - but whichever process asks, the behaviour is the same one this
/// product reports.
///
/// The rules do not know the suffix list, so a parent is the last two labels,
/// and a name needs at least three labels before anyone may complain.
/// </summary>
public sealed class DnsRules
{
    /// <summary>How long encoded-looking names under one parent are remembered.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>A part this long that reads like hex is an encoded name on its own.</summary>
    public const int EncodedHexLength = 12;

    /// <summary>A label this long is an encoded name when it reads like base64.</summary>
    public const int EncodedMixedLength = 24;

    /// <summary>A part this long is flagged. Ordinary names are shorter; carried data is placed to fit.</summary>
    public const int LongLabel = 40;

    /// <summary>A part this long is flagged whatever it reads like.</summary>
    public const int VeryLongLabel = 56;

    /// <summary>A name this long is flagged whatever the parts look like.</summary>
    public const int LongName = 150;

    /// <summary>How many different encoded children of one parent make it a tunnel.</summary>
    public const int TunnelLabels = 10;

    /// <summary>The detection category DNS findings are reported under.</summary>
    public const string Category = "host.dns_tunnel";

    /// <summary>How long one parent is remembered before it may say the same thing again.</summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromHours(1);

    /// <summary>
    /// Caps both maps, so a stream of made-up parents or keys cannot grow memory without bound.
    /// When a map fills it is cleared outright, not trimmed, so a flood of new parents also forgets
    /// bursts already under way.
    /// </summary>
    private const int MaxRemembered = 2048;
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> encodedUnder = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);

    /// <summary>Names looked at by <see cref="Evaluate"/>.</summary>
    public long Names { get; private set; }

    /// <summary>
    /// Look at one name a process asked for at a point in time, and say what it means.
    /// The caller supplies the time: the same replay gives the same alerts.
    /// </summary>
    /// <param name="name">the name as LinuxDnsWatch saw it</param>
    public DnsFinding? Evaluate(string name, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(name);
        Names++;
        string lower = name.Trim().TrimEnd('.').ToLowerInvariant();
        // 253 is the longest name DNS allows once the trailing dot is gone. Empty or longer input
        // is ignored instead of being flagged.
        if (lower.Length > 253 || lower.Length == 0) return null;

        string[] labels = lower.Split('.');
        // Two labels are only a parent with nothing under it to carry data. For example
        // "example.com" stops here and "abc.example.com" goes on.
        if (labels.Length < 3) return null;
        string tld = labels[^1];
        if (tld is "arpa" or "local" or "localhost") return null;

        // This takes the last two labels, so under a two-part suffix every name shares one parent.
        // For example "a.b.co.uk" counts under "co.uk".
        string parent = labels[^2] + "." + labels[^1];
        // The part before the parent is the one the data travels in; leading
        // underscores are protocol noise (_acme-challenge, _dmarc, _sip).
        List<string> dataLabels = labels[..^2].Where(label => label.Length > 0 && label[0] != '_' && !label.StartsWith("xn--", StringComparison.Ordinal)).ToList();
        // Empty labels (from ".." in the name) and punycode labels are already gone, so "longest"
        // and the encoded checks only see parts that could carry data.
        int longest = dataLabels.Count == 0 ? 0 : dataLabels.Max(label => label.Length);
        List<string> encoded = dataLabels.Where(IsEncoded).ToList();
        bool tooLong = dataLabels.Any(IsLong) || lower.Length >= LongName;
        // Most names leave here without touching any state, so ordinary lookups never create an
        // entry under their parent.
        if (encoded.Count == 0 && !tooLong) return null;

        if (!encodedUnder.TryGetValue(parent, out Dictionary<string, DateTimeOffset>? seen))
        {
            if (encodedUnder.Count >= MaxRemembered) encodedUnder.Clear();
            encodedUnder[parent] = seen = new(StringComparer.Ordinal);
        }
        // A long label is remembered even when it is not encoded-looking, so long plain parts also
        // count towards the tunnel burst.
        List<string> remember = encoded.Concat(dataLabels.Where(IsLong)).Distinct(StringComparer.Ordinal).ToList();
        // Worked out before the timestamps are refreshed. Otherwise a name would always look like
        // one already seen, and it would never count as new.
        bool repeat = remember.Count > 0 && remember.All(seen.ContainsKey);
        foreach (string label in remember) seen[label] = at;
        // Older lookups are no longer part of the same burst.
        foreach (string label in seen.Where(pair => at - pair.Value > Window || pair.Value > at).Select(pair => pair.Key).ToList()) seen.Remove(label);
        // A hard cap of 40 names per parent (TunnelLabels * 4). It evicts the oldest, so a parent
        // flooded within one window stays bounded.
        if (seen.Count > TunnelLabels * 4) seen.Remove(seen.MinBy(pair => pair.Value).Key);

        // Checked first, so a burst is reported as a tunnel even when the same lookup is also long
        // or encoded. Only one finding comes back per call.
        if (seen.Count >= TunnelLabels && Once("tunnel:" + parent, at))
        {
            return new DnsFinding("dns_tunnel", Severity.Medium, $"DNS: {seen.Count} lookups under {parent} within five minutes, each with a different encoded name. That is how data is carried out of a machine through DNS (DNS tunnelling), piece by piece.", parent, Evidence(parent, longest, seen.Count));
        }
        if (tooLong && Once("long:" + parent, at))
        {
            return new DnsFinding("dns_long", Severity.Medium, $"DNS: this machine looked up a name under {parent} with a part of {longest} characters ({lower.Length} in all). Names that long are how data is carried out through DNS.", parent, Evidence(parent, longest, seen.Count));
        }
        // Once() is only reached while the earlier checks pass, because && stops at the first
        // false. Each new label and the parent are then marked reported. A label already reported
        // keeps the whole name quiet for RepeatAfter.
        if (encoded.Count > 0 && !repeat && encoded.All(label => Once("label:" + label, at)) && Once("encoded:" + parent, at))
        {
            return new DnsFinding("dns_encoded", Severity.Low, $"DNS: this machine looked up a name under {parent} whose first part is {encoded[0].Length} characters of encoded-looking text. One such lookup can carry a small piece of data out of the machine; content networks and some security products also name things this way.", parent, Evidence(parent, encoded[0].Length, seen.Count));
        }
        return null;
    }

    /// <summary>
    /// The part of a name that carries data: lower-case hex, or a long mix of
    /// lower-case letters and digits. Anything else in the label means it is not encoded.
    /// </summary>
    public static bool IsEncoded(string label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Below 12 characters nothing counts as encoded, not even hex. 24 more characters are
        // needed before a letters-and-digits mix counts.
        if (label.Length < EncodedHexLength) return false;
        int digits = label.Count(char.IsAsciiDigit);
        int letters = label.Count(char.IsAsciiLetterLower);
        if (digits + letters != label.Length) return false;   // only lower-case letters and digits count
        // Hex needs at least one digit and one letter, so all-digit labels such as long serials,
        // and all-letter words, are not counted as hex.
        bool hex = label.All(char.IsAsciiHexDigitLower) && digits >= 1 && letters >= 1;
        bool mixed = label.Length >= EncodedMixedLength && digits >= 4 && letters >= 4;
        return hex || mixed;
    }

    /// <summary>
    /// Unusually long, whatever it is made of - or unusually long for a letters-and-
    /// digits name, which is what data put into a name looks like.
    /// </summary>
    public static bool IsLong(string label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // From 56 characters any content is flagged. From 40 to 55 it is flagged only when every
        // character is an ASCII letter or digit, so a single hyphen keeps it quiet.
        if (label.Length >= VeryLongLabel) return true;
        return label.Length >= LongLabel && label.All(char.IsAsciiLetterOrDigit);
    }

    private static Dictionary<string, object> Evidence(string parent, int length, int distinctEncoded)
    {
        return new(StringComparer.Ordinal) { ["domain"] = parent, ["longest_part"] = length, ["different_encoded_names"] = distinctEncoded, ["source"] = "dns" };
    }

    private bool Once(string key, DateTimeOffset at)
    {
        // A time earlier than the last report (a replay going backwards) does not hold the key
        // back. It reports again and resets the clock.
        if (reported.TryGetValue(key, out DateTimeOffset last) && at - last < RepeatAfter && at >= last) return false;
        // Twice the parent cap, because each parent can use up to three keys plus one per label.
        if (reported.Count >= MaxRemembered * 2) reported.Clear();
        reported[key] = at;
        return true;
    }
}
