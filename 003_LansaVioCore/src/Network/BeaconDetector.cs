using System.Globalization;
using System.Net;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Core.Network;

/// <summary>
/// Finds a program that keeps opening connections to the same place on a timer.
///
/// Spyware that phones home checks in at a near-constant interval. The per-address
/// rules in this package cannot see that, because each address is too quiet and too
/// unremarkable to count.
///
/// A person's browser also opens connections to the same address over and over, but
/// not on a timer. So this looks only at the TIME BETWEEN the opens: the last six
/// connections, between 20 seconds and two hours apart on average, with gaps that
/// vary by no more than 20%. Earlier connections do not matter.
///
/// This says "something is checking in, repeatedly, on a machine", never "this is
/// malware". Programs the caller excludes are not looked at, and a finding for the
/// same program, address and port is repeated at most once a day.
/// </summary>
public sealed class BeaconDetector
{
    public const string Category = "host.beaconing";
    public const int MinimumConnections = 6;
    public const double MaxVariation = 0.2;
    public const int MaxTracked = 4096;
    /// <summary>
    /// At most 24 open times are kept per key; only the newest six are used for timing.
    /// </summary>
    private const int MaxOpensKept = 24;
    private readonly Dictionary<string, List<DateTimeOffset>> seen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);
    private readonly Func<string, bool> excluded;

    public static readonly TimeSpan ShortestInterval = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan LongestInterval = TimeSpan.FromHours(2);
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromHours(24);

    public BeaconDetector(Func<string, bool>? excluded = null)
    {
        this.excluded = excluded ?? (static _ => false);
    }

    public long Observed { get; private set; }
    public int Tracked => this.seen.Count;

    public Detection? Observe(string program, string remoteAddress, int remotePort, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(program);
        if (!IPAddress.TryParse(remoteAddress, out var parsed))
        {
            return null;
        }
        var address = ResponseAddress.Unmap(parsed);
        // Loopback, private and protected addresses are never tracked and do not count toward
        // Observed.
        if (IPAddress.IsLoopback(address)
            || ResponseAddress.PrivateRanges.Any(range => range.Network.Contains(address))
            || ResponseAddress.AlwaysProtected.Any(range => range.Network.Contains(address))
            || program.Length == 0
            || this.excluded(program))
        {
            return null;
        }
        this.Observed++;

        // Program names are lowercased, so differing case counts as one program; the address is
        // the unmapped form, so IPv4-mapped IPv6 and plain IPv4 share a key.
        var key = program.ToLowerInvariant() + "|" + address + "|" + remotePort.ToString(CultureInfo.InvariantCulture);
        if (!this.seen.TryGetValue(key, out var opens))
        {
            if (this.seen.Count >= MaxTracked)
            {
                // When the table is full, the key whose latest open is oldest is evicted. Every
                // list holds at least one time here because an add always follows its creation.
                var quietest = this.seen.MinBy(pair => pair.Value[^1]).Key;
                this.seen.Remove(quietest);
            }
            this.seen[key] = opens = [];
        }
        if (opens.Count > 0 && at <= opens[^1])
        {
            // Not later than the last one seen: the same connection, reported twice.
            return null;
        }
        opens.Add(at);
        if (opens.Count > MaxOpensKept)
        {
            opens.RemoveAt(0);
        }
        if (opens.Count < MinimumConnections)
        {
            return null;
        }
        // Checked before the timing maths, so within a day of a report nothing more is computed
        // for that key.
        if (this.reported.TryGetValue(key, out var last) && at - last < RepeatAfter)
        {
            // One finding a day, not one every check-in.
            return null;
        }

        var recent = opens.Skip(opens.Count - MinimumConnections).ToList();
        // Six opens give five gaps.
        var intervals = recent.Zip(recent.Skip(1), static (first, second) => (second - first).TotalSeconds).ToList();
        var mean = intervals.Average();
        if (mean < ShortestInterval.TotalSeconds || mean > LongestInterval.TotalSeconds)
        {
            return null;
        }
        // Population standard deviation of the gaps. Gaps of 60, 60, 60, 60 and 90 seconds give a
        // mean of 66, a deviation of 12 and a variation of about 0.18, which is reported; the mean
        // is at least 20 here, so the division is never by zero.
        var deviation = Math.Sqrt(intervals.Sum(value => (value - mean) * (value - mean)) / intervals.Count);
        if (deviation / mean > MaxVariation)
        {
            // Gaps that vary this much look like a person, not a timer.
            return null;
        }
        this.reported[key] = at;
        // Pruning happens only past the cap and removes only entries older than RepeatAfter, so
        // the table can stay above MaxTracked while reports are recent.
        if (this.reported.Count > MaxTracked)
        {
            foreach (var old in this.reported.Where(pair => at - pair.Value >= RepeatAfter).Select(pair => pair.Key).ToList())
            {
                this.reported.Remove(old);
            }
        }

        var interval = TimeSpan.FromSeconds(Math.Round(mean));
        // A 90-second mean reads "1.5 minutes"; 45 seconds reads "45 seconds".
        var text = interval.TotalMinutes >= 1
            ? Math.Round(interval.TotalMinutes, 1).ToString(CultureInfo.InvariantCulture) + " minutes"
            : interval.TotalSeconds.ToString(CultureInfo.InvariantCulture) + " seconds";
        var programName = Path.GetFileName(program);
        return new Detection(
            Category,
            Severity.Medium,
            $"{programName} keeps connecting to {address} port {remotePort} on a timer (about every {text}, {MinimumConnections} times in a row). "
            + "Malware checks in with its controller this way; if you do not know why this program talks to that address, look into it.",
            evidence: new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["program"] = program,
                ["remote"] = address.ToString(),
                ["remote_port"] = remotePort,
                ["interval_seconds"] = Math.Round(mean, 1),
                ["variation"] = Math.Round(deviation / mean, 3),
            },
            observedAt: Detection.FormatTimestamp(at));
    }
}
