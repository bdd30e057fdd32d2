using System.Collections.Concurrent;
using LansaVio.Core.Model;

namespace LansaVio.Platform.Windows;

/// <summary>
/// Counts failed logons per remote address and reports a burst before the window forgets the
/// attempts.
///
/// This is deliberately not a general correlator: there is one rule, and it is kept on simple
/// counters.
/// </summary>
public sealed class LogonBursts
{
    /// <summary>
    /// Ten failures in five minutes from a single address.
    /// </summary>
    public const int Threshold = 10;

    /// <summary>
    /// Together with Threshold: the tenth failure inside any five-minute span from one key is what
    /// reports; the queue keeps only attempts no older than this relative to the newest.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Once an address has been reported it is not reported again inside this horizon, so a
    /// guesser that keeps coming back does not become a stream of notifications.
    /// </summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

    private const int MaxTracked = 4096;

    /// <summary>
    /// Keyed by the normalised remote address, or "local" for failures without one; each queue
    /// holds one key's attempts in arrival order.
    /// </summary>
    private readonly Dictionary<string, Queue<LogonFailure>> recent =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Last report time per key, consulted against RepeatAfter; entries outlive their queue until
    /// Prune drops them.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);

    /// <summary>
    /// Every failure seen, including the ones that did not add up to a report.
    /// </summary>
    public long FailuresSeen { get; private set; }

    public long BurstsReported { get; private set; }

    /// <summary>
    /// Returns a detection only on the failure that completes a burst and only when the key has not
    /// been reported within RepeatAfter; every other call returns null.
    /// </summary>
    public Detection? Observe(LogonFailure failure)
    {
        FailuresSeen++;

        var source = RemoteAddress(failure.Source);
        // All failures with no usable remote address share one counter, so a burst here means
        // failures on the PC itself rather than from one address.
        var key = source ?? "local";

        if (!recent.TryGetValue(key, out var queue))
        {
            // Pruning runs only when a new key would exceed the cap, so steady traffic from known
            // addresses never pays for the scan.
            if (recent.Count >= MaxTracked) Prune(failure.At);
            queue = new Queue<LogonFailure>();
            recent[key] = queue;
        }

        queue.Enqueue(failure);
        // The window is measured from this failure's time, not the clock, so an out-of-order older
        // event is evicted from the front only when it is the oldest.
        while (queue.Count > 0 && failure.At - queue.Peek().At > Window)
        {
            queue.Dequeue();
        }

        // With a report at minute 0, a fresh burst at minute 29 stays silent and one at minute 30
        // reports again.
        if (queue.Count < Threshold
            || (reported.TryGetValue(key, out var last) && failure.At - last < RepeatAfter))
        {
            return null;
        }

        reported[key] = failure.At;
        BurstsReported++;

        // Account names are compared case-insensitively, so "Admin" and "ADMIN" count as one name
        // tried.
        var tried = queue.Select(item => item.Account.ToUpperInvariant()).Distinct(StringComparer.Ordinal).Count();
        var logonType = Describe(failure.LogonType);
        var who = tried == 1 ? "one account name" : tried.ToString(System.Globalization.CultureInfo.InvariantCulture) + " different account names";

        var details = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["failures"] = queue.Count,
            ["window_minutes"] = (int)Window.TotalMinutes,
            ["account_names_tried"] = tried,
            ["logon_type"] = failure.LogonType,
        };

        // Local bursts carry no address and rank Medium; a remote address raises it to High and is
        // passed as the source.
        return source is null
            ? new Detection("host.logon_failures", Severity.Medium,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Windows: {queue.Count} failed sign-ins on this PC in {(int)Window.TotalMinutes} minutes ({logonType}, {who})."),
                null, details,
                Detection.FormatTimestamp(failure.At), null, false, true)
            : new Detection("host.brute_force", Severity.High,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"Windows: {queue.Count} failed sign-ins from {source} in {(int)Window.TotalMinutes} minutes ({logonType}, {who}); someone is guessing passwords."),
                source, details,
                Detection.FormatTimestamp(failure.At), null, true, false);
    }

    /// <summary>
    /// The address of a logon failure, or null when what came from the event is not a remote
    /// address worth alerting on.
    /// </summary>
    public static string? RemoteAddress(string? value)
    {
        // Blank, unparseable, loopback and unspecified addresses all map to the shared "local" key
        // in Observe.
        if (string.IsNullOrWhiteSpace(value)
            || !System.Net.IPAddress.TryParse(value.Trim(), out var address)
            || System.Net.IPAddress.IsLoopback(address)
            || address.Equals(System.Net.IPAddress.Any)
            || address.Equals(System.Net.IPAddress.IPv6Any))
        {
            return null;
        }

        // An IPv4 address arriving as an IPv6-mapped one is the same host; without this it
        // would be counted under two keys.
        return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
    }

    /// <summary>
    /// Covers the common logon types; any other number is still shown, never dropped.
    /// </summary>
    public static string Describe(int logonType) => logonType switch
    {
        2 => "at the keyboard",
        3 => "network sign-in",
        7 => "unlocking the screen",
        8 => "network sign-in with a plain-text password",
        LogonSuccessEvents.RemoteInteractive => "Remote Desktop",
        11 => "cached sign-in",
        _ => "sign-in type " + logonType.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    private void Prune(DateTimeOffset now)
    {
        // A queue is stale when its newest attempt is already older than Window, so it can no
        // longer reach Threshold.
        foreach (var stale in recent.Where(pair => pair.Value.Count == 0 || now - pair.Value.Last().At > Window).Select(pair => pair.Key).ToList())
        {
            recent.Remove(stale);
        }

        foreach (var stale in reported.Where(pair => now - pair.Value >= RepeatAfter).Select(pair => pair.Key).ToList())
        {
            reported.Remove(stale);
        }

        // If every tracked address is still active, all counters are dropped rather than letting
        // the map grow past the cap; the report times in reported survive.
        if (recent.Count >= MaxTracked) recent.Clear();
    }
}
