using System.Text;
using System.Text.RegularExpressions;

namespace LansaVio.Core.Feeds;

/// <summary>
/// How one public page is fetched and stored. A broken download changes
/// nothing: the file that has passed the checks is never
/// replaced by a page that does not.
/// </summary>
public sealed class PublicListDownloads
{
    /// <summary>
    /// This is the largest response body accepted for one list: 4 MiB.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>One public feed's own clock.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(24);
    /// <summary>A random part spread over each refresh, so a hundred installations
    /// do not fetch at the same second.</summary>
    public static readonly TimeSpan RefreshSpread = TimeSpan.FromHours(1);
    /// <summary>How long a downloaded list counts as fresh: the refresh interval
    /// less its spread.</summary>
    public static readonly TimeSpan FreshFor = RefreshInterval - RefreshSpread;
    /// <summary>A list failed: try again in an hour, not in a day.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(1);
    private readonly string userAgent;
    private readonly TimeProvider time;
    private Schedule schedule;
    private IReadOnlyDictionary<string, string> listErrors =
        new SortedDictionary<string, string>(StringComparer.Ordinal);

    public PublicListDownloads(
        string directory, string userAgent, Func<HttpMessageHandler>? transport = null, TimeProvider? time = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentException.ThrowIfNullOrEmpty(userAgent);
        Directory = directory;
        this.userAgent = userAgent;
        Transport = transport;
        this.time = time ?? TimeProvider.System;
        System.IO.Directory.CreateDirectory(directory);

        // The due date survives a restart: when every list is on
        // disk, the next refresh is a refresh interval after the oldest one was
        // written, so a daemon that restarts often still downloads once a day.
        var files = PublicThreatLists.Sources.Select(source => new FileInfo(PathOf(source))).ToList();
        // The oldest file's write time drives the schedule, so one stale list makes the whole set
        // due. If any file is missing, MinValue makes a refresh due at once.
        schedule = files.All(file => file.Exists)
            ? new(files.Min(file => new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)) + RefreshInterval,
                  files.Min(file => new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)), null)
            : new(DateTimeOffset.MinValue, null, null);
    }

    public string Directory { get; }
    public Func<HttpMessageHandler>? Transport { get; }

    /// <summary>
    /// The schedule is one immutable record swapped with Volatile, so a reader sees next time, last
    /// success and error from the same pass.
    /// </summary>
    public DateTimeOffset? LastRefresh => Volatile.Read(in schedule).LastUtc;
    public string? LastError => Volatile.Read(in schedule).LastError;

    /// <summary>Each list's last failure, by name. Empty until a refresh runs,
    /// and after one with no failures.</summary>
    public IReadOnlyDictionary<string, string> ListErrors => Volatile.Read(in listErrors);

    /// <summary>Whether the schedule says a refresh is due now.</summary>
    public bool IsDue(DateTimeOffset now) => now >= Volatile.Read(in schedule).NextUtc;

    /// <summary>Where one list's file lives.</summary>
    public string PathOf(ThreatListSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return Path.Combine(Directory, source.Name + ".txt");
    }

    /// <summary>
    /// Read back the page one list last stored: the exact text, so it is parsed
    /// again identically at load time. A missing file is <see langword="null"/>.
    /// </summary>
    public string? Read(ThreatListSource source)
    {
        var path = PathOf(source);
        if (!File.Exists(path))
        {
            return null;
        }
        return File.ReadAllText(path);
    }

    /// <summary>When one list's file was last written, or <see langword="null"/> when there is none.</summary>
    public DateTimeOffset? Written(ThreatListSource source)
    {
        var path = PathOf(source);
        if (!File.Exists(path))
        {
            return null;
        }
        return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
    }

    /// <summary>Check a page and, only when it passes, replace the list's file with it.</summary>
    public ListValidation Store(ThreatListSource source, string text)
    {
        // Check throws on a failing page, so the temporary file is never written and the stored
        // copy stays in place.
        var validation = PublicThreatLists.Check(source, text);
        var path = PathOf(source);
        // Writing to a side file and moving it over the target keeps a crash mid-write from
        // leaving a truncated list behind.
        File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
        File.Move(path + ".tmp", path, true);
        return validation;
    }

    /// <summary>
    /// Ensure the public lists are reasonably fresh. A list written less than
    /// <see cref="FreshFor"/> ago is skipped, and an individual success or
    /// failure never stops the other lists. Returns the
    /// joined error strings when any list failed, otherwise <see langword="null"/>.
    /// </summary>
    public async Task<string?> RefreshAsync(CancellationToken token)
    {
        List<string> errors = [];
        SortedDictionary<string, string> perList = new(StringComparer.Ordinal);
        var now = time.GetUtcNow();
        // Redirects are off, so a list can only come from its configured host, and the HTTPS check
        // above cannot be bypassed by a redirect.
        using var transport = Transport?.Invoke()
            ?? new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) };
        using var client = new HttpClient(transport)
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = MaxBytes,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        foreach (var source in PublicThreatLists.Sources)
        {
            // A write time in the future, for example after a clock step back, gives a negative
            // age. That list is not treated as fresh and is downloaded again.
            if (Written(source) is { } last && now - last >= TimeSpan.Zero && now - last < FreshFor)
            {
                continue;
            }
            try
            {
                var uri = new Uri(source.Url);
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidDataException("a threat list is only downloaded over HTTPS");
                }
                // GetStringAsync fails when the body exceeds MaxBytes, and that failure lands in
                // the catch below like any other.
                Store(source, await client.GetStringAsync(uri, token).ConfigureAwait(false));
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // Only the exception type name is kept, so error text never carries response
                // content or URLs.
                errors.Add($"{source.Name}: {exception.GetType().Name}");
                perList[source.Name] = exception.GetType().Name;
            }
        }
        // The map is replaced on every pass, so lists skipped as fresh show no error even if they
        // failed earlier.
        Volatile.Write(ref listErrors, perList);
        var at = time.GetUtcNow();
        var error = errors.Count == 0 ? null : string.Join("; ", errors);

        // The next refresh is twenty-four hours and a random part away, so every
        // installation draws a different moment. A pass with a failure is tried again in an hour.
        var previous = Volatile.Read(in schedule);
        // The jitter is drawn in whole seconds, from 0 up to 3599 for a one-hour spread.
        var jitter = TimeSpan.FromSeconds(Random.Shared.Next(0, (int)RefreshSpread.TotalSeconds));
        // After a failure LastUtc keeps the previous success, so LastRefresh never reports a pass
        // that had errors.
        Volatile.Write(
            ref schedule,
            new(at + (error is null ? RefreshInterval + jitter : RetryAfterFailure),
                error is null ? at : previous.LastUtc,
                error));
        return error;
    }

    private sealed record Schedule(DateTimeOffset NextUtc, DateTimeOffset? LastUtc, string? LastError);
}

/// <summary>
/// One named threat list and the URL it downloads from. Minimum and Maximum
/// bound the entry count: a download outside them keeps
/// the previous file.
/// </summary>
public sealed record ThreatListSource(
    string Name, string Label, string Url, int Minimum, int Maximum, ThreatListTier Tier, string? Meaning = null)
{
    /// <summary>How the feed speaks of a match: the list's meaning where it has
    /// one, otherwise its label.</summary>
    public string MatchLabel => Meaning ?? Label;

    /// <summary>The action this category is allowed to carry.</summary>
    public string TierName => PublicThreatLists.TierName(Tier);
}

/// <summary>
/// The public threat lists the monitor downloads, and the checks every
/// list's text must pass.
/// </summary>
public static class PublicThreatLists
{
    public const int MaxLists = 32;
    /// <summary>
    /// Names are limited to 32 lowercase characters that are safe in a file name, since PathOf
    /// builds the file name from the list name.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant);
    private static readonly Regex VersionPattern = new(@"^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The public list with this name, or <see langword="null"/>.
    /// </summary>
    public static ThreatListSource? Find(string name) =>
        Sources.FirstOrDefault(source => source.Name == name);

    public static IReadOnlyList<ThreatListSource> Sources { get; } =
    [
        new("spamhaus-drop", "Spamhaus DROP", "https://www.spamhaus.org/drop/drop.txt", 500, 20000, ThreatListTier.Block),
        new("spamhaus-dropv6", "Spamhaus DROPv6", "https://www.spamhaus.org/drop/dropv6.txt", 10, 10000, ThreatListTier.Block),
        new("et-compromised", "Emerging Threats compromised hosts", "https://rules.emergingthreats.net/blockrules/compromised-ips.txt", 50, 50000, ThreatListTier.Block),
        new("cins-army", "CINS Army (Sentinel IPS)", "https://cinsscore.com/list/ci-badguys.txt", 1000, 50000, ThreatListTier.Block),
        new("tor-exits", "Tor exit relays (Tor Project)", "https://check.torproject.org/torbulkexitlist", 200, 20000, ThreatListTier.Flag, "a Tor exit relay (Tor Project list)"),
    ];

    /// <summary>The decision a list's category allows: a list is
    /// <c>block</c> or <c>flag</c>, and nothing else.</summary>
    public static string TierName(ThreatListTier tier) => tier is ThreatListTier.Flag ? "flag" : "block";

    public static bool IsName(string? value) => value is not null && NamePattern.IsMatch(value);
    public static bool IsVersion(string? value) => value is not null && VersionPattern.IsMatch(value);

    /// <summary>
    /// The first thirty-two hexadecimal digits of the SHA-256 of the text's
    /// UTF-8 bytes.
    /// </summary>
    public static string Version(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..MaxLists];
    }

    /// <summary>
    /// Check one list's text against the one parser and the only two refusals:
    /// more than a hundredth of the lines are unparsable, or the
    /// accepted count sits outside the expected range.
    /// </summary>
    public static ListValidation Check(ThreatListSource source, string text)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(text);
        // The page is parsed into a throwaway set, so a refused page never touches the indicators
        // in use.
        var preview = new ThreatIndicators().Add(source.MatchLabel, text);
        // Integer division sets the allowance. With 250 lines, 2 invalid lines are allowed and 3
        // refuse the page. Under 100 lines, any invalid line refuses it.
        if (preview.Lines > 0 && preview.Invalid > preview.Lines / 100)
        {
            throw new InvalidDataException("too many unparsable lines");
        }
        // Both bounds are inclusive. The DROP list accepts 500 to 20000 entries.
        if (preview.Accepted < source.Minimum || preview.Accepted > source.Maximum)
        {
            throw new InvalidDataException("entry count outside the expected range");
        }
        return preview;
    }

}
