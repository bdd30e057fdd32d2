using System.Globalization;
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Linux;

/// <summary>A socket as the kernel holds it, as one line of <c>/proc/net/tcp</c>.</summary>
/// <param name="Family">"tcp" or "tcp6".</param>
/// <param name="LocalAddress">The local address as a readable string.</param>
/// <param name="LocalPort">The local port.</param>
/// <param name="RemoteAddress">The remote address as a readable string.</param>
/// <param name="RemotePort">The remote port.</param>
/// <param name="State">The kernel's socket state code. 1 is established, 10 is listening.</param>
/// <param name="Uid">The owning account's numeric uid.</param>
/// <param name="Inode">The socket inode, which links a socket to its owning process.</param>
public sealed record ProcNetSocket(
    string Family, string LocalAddress, int LocalPort, string RemoteAddress, int RemotePort, int State,
    long Uid, long Inode);

/// <summary>
/// The pure reading of the kernel's socket table. <c>/proc/net/tcp</c> and <c>/proc/net/tcp6</c> are the
/// Linux kernel's live socket tables, and every connection any process on the host makes, accepted or
/// initiated, outbound or inbound, has a line in them while it exists. Every function here is pure over
/// text a test supplies, because the byte order and the hexadecimal encoding are the whole of the job and
/// both are ordinary data.
/// </summary>
public static class ProcNet
{
    /// <summary>The kernel's own name for an established connection.</summary>
    public const int Established = 1;

    /// <summary>The kernel's own name for a socket that is listening for connections.</summary>
    public const int Listen = 10;

    /// <summary>
    /// The sockets in one socket table's text. A bad line is skipped rather than failing the whole table,
    /// because a single line the reader cannot read must not blank the host's entire view.
    /// </summary>
    public static IReadOnlyList<ProcNetSocket> Parse(string text, string family, bool littleEndian)
    {
        ArgumentNullException.ThrowIfNull(text);
        var sockets = new List<ProcNetSocket>();

        foreach (var line in text.Split('\n'))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // The first line of a table is its column header, whose first field does not end in a
            // colon; a truncated line fails the field count, so both are dropped here.
            if (fields.Length < 10 || !fields[0].EndsWith(':') ||
                !Endpoint(fields[1], littleEndian, out var localAddress, out var localPort) ||
                !Endpoint(fields[2], littleEndian, out var remoteAddress, out var remotePort) ||
                !int.TryParse(fields[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var state) ||
                !long.TryParse(fields[7], NumberStyles.None, CultureInfo.InvariantCulture, out var uid) ||
                !long.TryParse(fields[9], NumberStyles.None, CultureInfo.InvariantCulture, out var inode))
            {
                continue;
            }

            // The family is taken from the caller, not the text, so a tcp6 table parsed with "tcp"
            // keeps that label in every listener key.
            sockets.Add(new ProcNetSocket(family, localAddress, localPort, remoteAddress, remotePort, state, uid, inode));
        }
        return sockets;
    }

    /// <summary>
    /// One endpoint from its hexadecimal text, which is the address in hexadecimal and the port after the
    /// colon. IPv4 arrives as one four-byte word, written either in packet order or byte-reversed;
    /// <paramref name="littleEndian" /> records which. IPv6 arrives as four such words in the same two orders.
    /// </summary>
    public static bool Endpoint(string text, bool littleEndian, out string address, out int port)
    {
        address = "";
        port = 0;

        var colon = text.IndexOf(':', StringComparison.Ordinal);
        // The port is hexadecimal after the colon: "0016" is port 22 and "1F90" is port 8080. The
        // range check is the 16-bit port range.
        if (colon < 0 || !int.TryParse(text.AsSpan(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out port) ||
            port is < 0 or > 0xFFFF)
        {
            return false;
        }

        var decoded = DecodeAddress(text[..colon], littleEndian);
        if (decoded == null)
        {
            return false;
        }
        address = decoded;
        return true;
    }

    /// <summary>
    /// An address from its hexadecimal text, as four bytes for IPv4 and sixteen for IPv6, in the stated byte
    /// order. An address read the wrong way round is a different, valid-looking address that names another
    /// host.
    /// </summary>
    public static string? DecodeAddress(string hex, bool littleEndian)
    {
        ArgumentNullException.ThrowIfNull(hex);

        // Eight hex characters make the four IPv4 bytes and thirty-two make the sixteen IPv6
        // bytes; any other length is refused rather than padded.
        if (hex.Length is not 8 and not 32)
        {
            return null;
        }
        var bytes = new byte[hex.Length / 2];
        for (var word = 0; word < hex.Length / 8; word++)
        {
            for (var octet = 0; octet < 4; octet++)
            {
                if (!byte.TryParse(hex.AsSpan(word * 8 + octet * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                {
                    return null;
                }

                // Each four-byte word is reversed independently under little-endian.
                bytes[word * 4 + (littleEndian ? 3 - octet : octet)] = value;
            }
        }

        // The array is always 4 or 16 bytes here, the only lengths this constructor accepts.
        var address = new System.Net.IPAddress(bytes);
        // A tcp6 socket carrying IPv4 shows as ::ffff:a.b.c.d; reducing it to the IPv4 form lets
        // list lookups and scope checks treat it the same as a tcp socket.
        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    /// <summary>What an address names in words: an address that accepts connections from anywhere, or that specific address.</summary>
    public static string Scope(string address) =>
        address is "0.0.0.0" or "::" ? "all addresses" : address;

    /// <summary>True when the address is one the host itself answers to.</summary>
    public static bool IsLoopback(string address) =>
        System.Net.IPAddress.TryParse(address, out var ip) && System.Net.IPAddress.IsLoopback(ip);
}

/// <summary>
/// The connection rules. <para>The socket tables record what the network did, never an intention or an
/// identity, so each finding names a destination and the program that opened the connection and writes
/// the computed conclusion into Evidence.</para></summary>
public sealed class NetworkRules
{
    /// <summary>The most listeners the baseline will remember. When a table is too large to remember, the
    /// remembered listeners are forgotten and learned afresh rather than warning endlessly. Legitimate
    /// hosts have dozens.</summary>
    public const int MaxListenersRemembered = 4096;

    private readonly HashSet<string> listenersSeen = new(StringComparer.Ordinal);
    private readonly HashSet<long> listedReported = new();
    private readonly FlagThrottle flagThrottle = new();
    private readonly bool loopbackListeners;
    private bool listenerBaseline;

    /// <summary>
    /// A detector baselined over <paramref name="knownListeners" /> already has a baseline, so its first
    /// pass draws its alerts rather than being silent.
    /// </summary>
    public NetworkRules(IEnumerable<string>? knownListeners, bool loopbackListeners)
    {
        this.loopbackListeners = loopbackListeners;
        if (knownListeners != null)
        {
            listenerBaseline = true;
            // Only the first MaxListenersRemembered keys are taken, so a larger saved set cannot
            // exceed the cap from the start.
            listenersSeen.UnionWith(knownListeners.Take(MaxListenersRemembered));
        }
    }

    public IReadOnlyCollection<string> ListenersSeen => listenersSeen;
    public bool HasListenerBaseline => listenerBaseline;

    /// <summary>A listener's identity: the table it came from and the place it is asking to be reached.</summary>
    public static string ListenerKey(ProcNetSocket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        var address = socket.LocalAddress.Contains(':') ? "[" + socket.LocalAddress + "]" : socket.LocalAddress;
        return socket.Family + ":" + address + ":" + socket.LocalPort.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A listener not in the machine's recent past, which is a program now offering a way in. Not a
    /// determination that anything is wrong: a service starting is the host's own administrator, or the
    /// program the administrator installed. Reported never blocked.
    /// </summary>
    public IReadOnlyList<LinuxFinding> NewListeners(IEnumerable<ProcNetSocket> sockets, DateTimeOffset at,
        Func<long, string?> programOf, Func<long, string> accountOf)
    {
        ArgumentNullException.ThrowIfNull(sockets);
        ArgumentNullException.ThrowIfNull(programOf);
        ArgumentNullException.ThrowIfNull(accountOf);

        var findings = new List<LinuxFinding>();
        foreach (var socket in sockets.Where(item => item.State == ProcNet.Listen))
        {
            // Loopback listeners are skipped before they are remembered, so they never enter the
            // baseline or count toward the cap.
            if (!loopbackListeners && ProcNet.IsLoopback(socket.LocalAddress))
            {
                continue;
            }

            var key = ListenerKey(socket);
            if (!listenersSeen.Contains(key))
            {
                if (listenersSeen.Count >= MaxListenersRemembered)
                {
                    // Clearing also drops the baseline, so every listener met from here through
                    // the end of this pass is relearned silently instead of reported.
                    listenersSeen.Clear();
                    listenerBaseline = false;
                }
                listenersSeen.Add(key);

                // The first table read is the baseline, and every listener it holds was already there.
                if (!listenerBaseline)
                {
                    continue;
                }
                var program = programOf(socket.Inode) is { } named ? LinuxText.Name(named, 32) : "a program";
                var account = accountOf(socket.Uid);
                var port = socket.LocalPort.ToString(CultureInfo.InvariantCulture);
                findings.Add(new LinuxFinding("new_listener", "host.new_listener", Severity.Low,
                    $"Network: {program} (running as {account}) started listening on port {port} "
                    + $"({ProcNet.Scope(socket.LocalAddress)}), a port not open on this host before.",
                    port, at)
                {
                    Origin = "proc",
                    Evidence = new Dictionary<string, object?>(StringComparer.Ordinal) { ["listener"] = key, ["uid"] = socket.Uid },
                });
            }
        }
        // Set after the loop, so the pass that built or rebuilt the baseline reports nothing, and
        // every later pass reports what it had not seen.
        listenerBaseline = true;
        return findings;
    }

    /// <summary>
    /// One finding for each connection to a listed address, reported once while the connection lasts.
    /// Connections to a port something here is listening on are excluded first: a listener's own clients
    /// are not beaconing.
    /// </summary>
    public IReadOnlyList<LinuxFinding> ListedDestinations(IReadOnlyCollection<ProcNetSocket> sockets,
        ThreatIndicators indicators, DateTimeOffset at,
        Func<long, string?> programOf, Func<long, string> accountOf, ThreatIndicators? flagged = null)
    {
        ArgumentNullException.ThrowIfNull(sockets);
        ArgumentNullException.ThrowIfNull(indicators);
        ArgumentNullException.ThrowIfNull(programOf);
        ArgumentNullException.ThrowIfNull(accountOf);

        var findings = new List<LinuxFinding>();
        if (indicators.NetworkCount == 0 && (flagged == null || flagged.NetworkCount == 0))
        {
            // With no network indicators at all, the remembered connections are forgotten, so once
            // lists return a connection still open is reported again.
            listedReported.Clear();
            return findings;
        }
        // Matched by port alone, across addresses and families: a connection whose local port
        // equals any listening port is taken as an inbound client.
        var listening = sockets.Where(item => item.State == ProcNet.Listen).Select(item => item.LocalPort).ToHashSet();

        var remembered = new HashSet<long>();
        foreach (var socket in sockets.Where(item => item.State == ProcNet.Established && !listening.Contains(item.LocalPort)))
        {
            var matched = indicators.MatchAddress(socket.RemoteAddress);
            if (matched == null)
            {
                var flag = flagged?.MatchAddress(socket.RemoteAddress);
                // A flagged address is rate-limited per address by the throttle, not by inode, so
                // it is never entered into the remembered set.
                if (flag != null && flagThrottle.Admit(socket.RemoteAddress, at))
                {
                    findings.Add(FlaggedDestination(socket, flag, at, programOf, accountOf));
                }
                continue;
            }

            // An inode identifies a kernel connection, not one report of it. The same connection remaining
            // in the table for another pass supplies another reading, but must not become another finding.
            remembered.Add(socket.Inode);
            // Inode 0 never suppresses a finding, so a connection without an inode is reported on
            // every pass it is listed.
            if (socket.Inode != 0 && listedReported.Contains(socket.Inode))
            {
                continue;
            }

            var program = programOf(socket.Inode) is { } named ? LinuxText.Name(named, 32) : "a program";
            var account = accountOf(socket.Uid);
            var port = socket.RemotePort.ToString(CultureInfo.InvariantCulture);
            findings.Add(new LinuxFinding("listed_destination", "host.malware_contact", Severity.High,
                $"Network: {program} (running as {account}) connected to {socket.RemoteAddress} port {port}, "
                + $"which is listed by {matched}.",
                program + ">" + socket.RemoteAddress, at)
            {
                Origin = "proc",
                Source = socket.RemoteAddress.ToString(),
                ResponseAuthorized = true,
                Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["indicator"] = socket.RemoteAddress, ["list"] = matched,
                    ["remote_port"] = socket.RemotePort, ["uid"] = socket.Uid,
                },
            });
        }
        // Keeping only inodes seen this pass, then adding this pass's, leaves exactly this pass's
        // set: a connection that closes is forgotten, and an inode the kernel reuses later reports
        // afresh.
        listedReported.IntersectWith(remembered);
        listedReported.UnionWith(remembered);
        return findings;
    }

    /// <summary>
    /// A record that a program connected somewhere a flag list names. Low severity and never an alarm:
    /// the address is on a list of where attacks have come from, which is evidence of where something
    /// was going, not of being under attack, and the connection is recorded and left alone.
    /// </summary>
    private static LinuxFinding FlaggedDestination(ProcNetSocket socket, string flag, DateTimeOffset at,
        Func<long, string?> programOf, Func<long, string> accountOf)
    {
        var program = programOf(socket.Inode) is { } named ? LinuxText.Name(named, 32) : "a program";
        var account = accountOf(socket.Uid);
        var port = socket.RemotePort.ToString(CultureInfo.InvariantCulture);
        return new LinuxFinding("flagged_destination", "reputation.flagged", Severity.Low,
            $"Network: {program} (running as {account}) connected to {socket.RemoteAddress} port {port}, {flag}; recorded only, never blocked.",
            socket.RemoteAddress.ToString(), at)
        {
            Origin = "proc",
            Evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["indicator"] = socket.RemoteAddress, ["list"] = flag, ["tier"] = "flag",
                ["remote_port"] = socket.RemotePort, ["uid"] = socket.Uid,
            },
        };
    }
}
