namespace LansaVio.Core.Deception;

using System.Globalization;
using System.Net;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

/// <summary>
/// Judges attacks on decoy account names. A decoy name is worthless as a decoy once any real
/// account takes it, so every name is rechecked against the host's account list, and ignored
/// once it stops being a decoy. A probe is a signal the machine is being worked over, so repeats
/// are kept to one detection per source per window.
/// </summary>
public sealed class DecoyAccounts
{
    /// <summary>Stable category in the audit evidence.</summary>
    public const string Category = "deception.decoy_account";

    /// <summary>A source reported once per window.</summary>
    public static readonly TimeSpan RepeatAfter = TimeSpan.FromMinutes(30);

    /// <summary>Re-examines the host's account list this often, so a new real account settles the name.</summary>
    public static readonly TimeSpan RecheckAfter = TimeSpan.FromMinutes(10);

    private const int MaxRemembered = 4096;

    private readonly Func<string, bool> exists;
    private readonly SortedSet<string> names = new(StringComparer.Ordinal);
    private readonly SortedSet<string> real = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> checkedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> reported = new(StringComparer.Ordinal);

    public DecoyAccounts(IEnumerable<string> names, Func<string, bool> exists, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(exists);
        this.exists = exists;
        // Names are normalized before validation, and the sorted set drops duplicates that differ
        // only in case or qualifier.
        foreach (var name in names.Select(Normalize).Where(DecoySettings.ValidAccountName))
        {
            this.names.Add(name);
            // Each name is checked once at construction, so Active is correct before the first
            // attempt.
            Check(name, now);
        }
    }

    /// <summary>The names currently worth protecting — every configured name a real account has not taken.</summary>
    public IReadOnlyList<string> Active => names.Where(name => !real.Contains(name)).ToArray();

    /// <summary>Configured names skipped because a real account holds them, as of each name's last check.</summary>
    public IReadOnlyList<string> SkippedReal => real.ToArray();

    /// <summary>Attempts seen on decoy names, whether or not they raised a detection.</summary>
    public long Attempts { get; private set; }

    /// <summary>Detections raised this run.</summary>
    public long Reported { get; private set; }

    /// <summary>
    /// The name in its comparable form — the final segment of any domain or backslash
    /// qualifier, without an <c>@</c> suffix, trimmed, lowercased — so a check is never
    /// defeated by writing <c>DOMAIN\administrator</c> instead of <c>administrator</c>.
    /// </summary>
    public static string Normalize(string account)
    {
        var name = (account ?? "").Trim();
        var separator = name.LastIndexOf('\\');
        if (separator >= 0)
        {
            // Keeps the text after the last backslash, so "a\b\c" compares as "c".
            name = name[(separator + 1)..];
        }
        var at = name.IndexOf('@', StringComparison.Ordinal);
        // Only an @ after the first character strips a suffix; a leading @ stays part of the name.
        if (at > 0)
        {
            name = name[..at];
        }
        return name.ToLowerInvariant();
    }

    /// <summary>Whether the account name is one of the decoys, with the host's account list freshly consulted.</summary>
    public bool IsDecoy(string account, DateTimeOffset now)
    {
        var name = Normalize(account);
        if (!names.Contains(name))
        {
            return false;
        }
        // Rechecks a name never checked, one whose check is RecheckAfter or older, or one whose
        // check time is later than now (a clock set back), so a stale answer cannot last.
        if (!checkedAt.TryGetValue(name, out var last) || now - last >= RecheckAfter || now < last)
        {
            Check(name, now);
        }
        return !real.Contains(name);
    }

    /// <summary>
    /// Records an attempt on a decoy name and returns the detection, or null when the name is
    /// not (or no longer) a decoy or <paramref name="source"/> reported recently.
    /// </summary>
    public Detection? Observe(string account, string? source, string platform, string how, DateTimeOffset at, bool authorized = true)
    {
        if (!IsDecoy(account, at))
        {
            return null;
        }
        // Counted before the repeat check, so Attempts also includes suppressed repeats.
        Attempts++;
        var name = Normalize(account);
        // Every attempt without a source shares one key, so local attempts are reported once per
        // window in total.
        var key = source ?? "local";
        // Suppresses only within the window and only when the stored time is not in the future; an
        // earlier timestamp arriving out of order is reported again rather than silenced.
        if (reported.TryGetValue(key, out var when) && at - when < RepeatAfter && at >= when)
        {
            return null;
        }
        // The map is bounded at MaxRemembered sources: expired entries go first, and if every
        // entry is still live the whole map is dropped, so some sources may be reported again
        // early.
        if (reported.Count >= MaxRemembered)
        {
            foreach (var stale in reported.Where(pair => at - pair.Value >= RepeatAfter).Select(pair => pair.Key).ToList())
            {
                reported.Remove(stale);
            }
            if (reported.Count >= MaxRemembered)
            {
                reported.Clear();
            }
        }
        reported[key] = at;
        Reported++;
        var scope = Scope(source);
        var evidence = new Dictionary<string, object>(StringComparer.Ordinal) { ["decoy_name"] = name, ["how"] = how, ["scope"] = scope };
        var from = source is null ? "on this machine" : $"from {source}{(scope == "internet" ? "" : " (your own network)")}";
        var message = string.Create(CultureInfo.InvariantCulture, $"{platform}: someone tried to sign in as \"{name}\" {from} ({how}). That name is a decoy: no real account uses it, so whoever tried it is probing this machine.");
        // A source inside the private or protected ranges rates Critical, above an internet
        // source: a probe from the own network is taken as more serious.
        var severity = scope == "internet" ? Severity.High : Severity.Critical;
        // Only a detection with a source carries the caller's authorized flag; a local detection
        // always passes false with the final flag set.
        return source is not null
            ? new Detection(Category, severity, message, source, evidence, Detection.FormatTimestamp(at), null, authorized, false)
            : new Detection(Category, severity, message, null, evidence, Detection.FormatTimestamp(at), null, false, true);
    }

    /// <summary>
    /// Where the source came from: <c>local</c> (no source, or one that is not an address),
    /// <c>private</c> (the private and always-protected ranges) or <c>internet</c> (any other address).
    /// </summary>
    public static string Scope(string? source)
    {
        if (source is null || !IPAddress.TryParse(source, out var address))
        {
            return "local";
        }
        // A source that parses as an address is private when any private or always-protected
        // network contains it.
        return ResponseAddress.PrivateRanges.Concat(ResponseAddress.AlwaysProtected).Any(item => item.Network.Contains(address))
            ? "private" : "internet";
    }

    private void Check(string name, DateTimeOffset now)
    {
        // The time is stored before the lookup, so a lookup that throws still counts as a check
        // and is not retried until RecheckAfter passes.
        checkedAt[name] = now;
        bool taken;
        try
        {
            taken = exists(name);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A host that cannot be asked is treated as taken: a skipped detection is the
            // safer error than a false alarm.
            taken = true;
        }
        if (taken)
        {
            real.Add(name);
        }
        else
        {
            real.Remove(name);
        }
    }
}
