using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace LansaVio.Platform.Linux;

/// <summary>
/// The /64 networks that have completed a login in this installation, stored independently of the protected event log. A network
/// seen before is not reported as new; a fresh installation knows none, so the first login after it is reported once and then learned.
/// </summary>
public sealed class KnownLoginSources
{
    /// <summary>
    /// At most 2048 networks are kept; loading stops adding at the limit, and Learn evicts the
    /// oldest one once it is passed.
    /// </summary>
    public const int Limit = 2048;

    private readonly Dictionary<string, DateTimeOffset> seen = new(StringComparer.Ordinal);
    private readonly string path;

    public KnownLoginSources(string path)
    {
        this.path = path;
        foreach (var (network, when) in LinuxState.ReadMap(path))
        {
            // An entry whose timestamp does not parse is dropped rather than failing construction,
            // so a damaged file only forgets that network.
            if (DateTimeOffset.TryParse(when, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) && seen.Count < Limit)
            {
                seen[network] = at;
            }
        }
    }

    public int Count => seen.Count;

    /// <summary>The /64 network an address belongs to, so consecutive addresses of one connection are not treated as new sources.</summary>
    public static string? Network(string address)
    {
        if (!IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetworkV6)
        {
            // IPv4 addresses and unparseable text pass through unchanged, so each IPv4 address
            // counts as its own source.
            return address;
        }
        var bytes = parsed.GetAddressBytes();
        // Zeroes the interface half, so 2001:db8:1:2:aa::1 becomes 2001:db8:1:2::/64.
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes)?.ToString() + "/64";
    }

    /// <summary>Records the network and reports whether it was new before this login.</summary>
    public bool Learn(string address, DateTimeOffset at)
    {
        var network = Network(address);
        var isNew = !seen.ContainsKey(network);
        // The timestamp is refreshed even for a known network, so eviction by oldest value removes
        // the network least recently seen, not the first one learned.
        seen[network] = at;
        if (seen.Count > Limit)
        {
            // MinBy scans every entry; with at most 2049 entries this runs once per login that
            // overflows the limit.
            seen.Remove(seen.MinBy(pair => pair.Value).Key);
        }
        try
        {
            // The whole map is rewritten on every login, so the file always matches memory after a
            // successful write.
            LinuxState.WriteMap(path, seen.ToDictionary(pair => pair.Key, pair => pair.Value.ToString("o", CultureInfo.InvariantCulture), StringComparer.Ordinal));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // unmemorised: a network already seen may be reported again if it returns after a restart
        }
        // isNew was taken before recording, so a failed write still reports the correct answer for
        // this login.
        return isNew;
    }
}
