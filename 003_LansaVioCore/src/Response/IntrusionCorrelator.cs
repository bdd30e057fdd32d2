using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using LansaVio.Core.Model;

namespace LansaVio.Core.Response;

/// <summary>
/// Recognizes the highest-confidence remote culprit: a sign-in from an address
/// never before seen, followed quickly by an account-and-group-changing alert, or failed sign-ins
/// from one address followed by a successful one and then a group change. A wrong answer cancels an
/// address that somebody needed, so an ordinary, unremarkable sign-in <i>never</i> produces the
/// trigger and the rules are kept narrow enough that they almost certainly do not: an address that
/// signed in before is not a new one on every later occasion (the known set is kept durably, under
/// the protection of this LocalSystem state directory), and only membership-changing alerts count,
/// never watched-file ones a legitimate key being installed also produces.
/// </summary>
public sealed class IntrusionCorrelator
{
    /// <summary>The detector this is evidence about. The pairing between a sign-in and an admin-tool
    /// block rides on it, and is the same value the agent's ordinary detection carries.</summary>
    public const string Category = "response.correlated_intrusion";
    /// <summary>How soon a change has to follow a sign-in from a new address.</summary>
    public static readonly TimeSpan ChangeWindow = TimeSpan.FromMinutes(10);
    /// <summary>How long failed sign-ins count, and how soon a group change has to follow the
    /// successful sign-in after them.</summary>
    public static readonly TimeSpan PrivilegeWindow = TimeSpan.FromMinutes(30);
    /// <summary>How long after install an address the machine has never seen is still just "new", not
    /// the administrator signing in remotely for the first time.</summary>
    public static readonly TimeSpan LearningTime = TimeSpan.FromHours(24);
    /// <summary>Failed sign-ins from one address that mark it worth watching for a success.</summary>
    public const int FailuresBefore = 3;
    /// <summary>The most addresses kept, both known and with failures.</summary>
    public const int MaxKnown = 4096;

    /// <summary>Events a new sign-in is followed by before it counts: an account created
    /// (<c>4720</c>), a member added to a group (<c>4728</c>/<c>4732</c>/<c>4756</c>) and an
    /// attacker's service or scheduled task. File alerts deliberately do not count — see the class comment.</summary>
    public static IReadOnlySet<int> ChangeEvents { get; } = new HashSet<int> { 4720, 4728, 4732, 4756, 4698, 7045, 4697 };
    /// <summary>Events that mean an account gained new standing: a member added to a group.</summary>
    public static IReadOnlySet<int> PrivilegeEvents { get; } = new HashSet<int> { 4728, 4732, 4756 };

    private sealed record SignIn(string Source, string Account, DateTimeOffset At);

    private static readonly JsonSerializerOptions StateJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private sealed class Stored
    {
        public DateTimeOffset StartedUtc { get; set; }
        public Dictionary<string, DateTimeOffset> Sources { get; set; } = new(StringComparer.Ordinal);
    }

    private readonly string path;
    private readonly Dictionary<string, List<DateTimeOffset>> failures = new(StringComparer.Ordinal);
    private readonly List<SignIn> newSources = [];
    private readonly List<SignIn> afterFailures = [];
    private readonly Stored stored;

    public IntrusionCorrelator(string stateDirectory, DateTimeOffset now)
    {
        // The constructor creates the directory and reads the known set, so it can throw on IO
        // errors.
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        var root = Path.Combine(stateDirectory, "response");
        Directory.CreateDirectory(root);
        path = Path.Combine(root, "known-sources.json");
        stored = Load(path, now);
    }

    /// <summary>Whether the correlator is still learning, so an address with no record in
    /// <see cref="Known"/> does not count as new yet.</summary>
    public bool Learning(DateTimeOffset now) => now - stored.StartedUtc < LearningTime;

    public int Known => stored.Sources.Count;

    /// <summary>
    /// Remembers a failed sign-in. Only an address this can ever correlate is kept; the count is
    /// only ever read at a success, so a wrong source has nothing to matter.
    /// </summary>
    public void ObserveFailure(string source, DateTimeOffset at)
    {
        // Hostnames, loopback and non-unicast addresses are dropped, so they are never counted.
        var canonical = Canonical(source);
        if (canonical is null)
        {
            return;
        }
        if (!failures.TryGetValue(canonical, out var list))
        {
            // Bounded against a new address per attempt: a full table starts over rather
            // than reading every address as one that has failed.
            if (failures.Count >= MaxKnown)
            {
                // A full table is cleared, not trimmed, so a flood of new addresses loses every
                // count but never marks an address as failed.
                failures.Clear();
            }
            failures[canonical] = list = [];
        }
        // Entries older than PrivilegeWindow are pruned only when the same address fails again;
        // the list is capped at 64 entries.
        list.RemoveAll(time => at - time > PrivilegeWindow);
        if (list.Count < 64)
        {
            list.Add(at);
        }
    }

    /// <summary>Remembers a successful remote interactive sign-in (4624 type 10) and, when enough
    /// failures from that address preceded it, holds it for a possible move to privilege.</summary>
    public void ObserveSignIn(string source, string account, DateTimeOffset at)
    {
        var canonical = Canonical(source);
        if (canonical is null)
        {
            return;
        }
        // Trim runs first so stale pending sign-ins are gone before new ones are added.
        Trim(at);
        if (failures.TryGetValue(canonical, out var list)
            && list.Count(time => at - time <= PrivilegeWindow && time <= at) >= FailuresBefore)
        {
            afterFailures.Add(new SignIn(canonical, account, at));
            // The counts are cleared, so one run of failures can arm at most one success.
            failures.Remove(canonical);
        }
        if (!stored.Sources.ContainsKey(canonical))
        {
            // During the learning period a new address is recorded as known but never held as a
            // trigger.
            if (!Learning(at))
            {
                newSources.Add(new SignIn(canonical, account, at));
            }
            if (stored.Sources.Count >= MaxKnown)
            {
                // At capacity the address with the oldest last sign-in is evicted. Ties go to
                // whichever sorts first.
                stored.Sources.Remove(stored.Sources.OrderBy(pair => pair.Value).First().Key);
            }
        }
        // The last-seen time is always refreshed, which keeps an active address from being
        // evicted.
        stored.Sources[canonical] = at;
        // The state is written on every sign-in, including known ones, so last-seen times survive
        // a restart.
        Save();
    }

    /// <summary>
    /// Turns a change-category detection into the critical ownership one when it follows a
    /// correlatable sign-in, and otherwise returns <c>null</c>. The source is the address the
    /// sign-in came from.
    /// </summary>
    public Detection? Observe(Detection detection, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(detection);
        // Only an int event_id in ChangeEvents goes on; a boxed long or a string id is ignored.
        if (!detection.Evidence.TryGetValue("event_id", out var value) || value is not int id || !ChangeEvents.Contains(id))
        {
            return null;
        }
        Trim(at);
        // The latest matching new-source sign-in wins, and it is removed so it triggers only once.
        // This check runs before the escalation path.
        if (newSources.LastOrDefault(item => at >= item.At && at - item.At <= ChangeWindow) is { } fresh)
        {
            newSources.Remove(fresh);
            return Trigger(fresh, $"a remote sign-in from a new address ({fresh.Source}, as {fresh.Account}) was followed {Minutes(at - fresh.At)} later by Windows event {id.ToString(System.Globalization.CultureInfo.InvariantCulture)} ({detection.Category})", at);
        }
        // Only group-membership events can complete the failures-then-success path.
        if (PrivilegeEvents.Contains(id)
            && afterFailures.LastOrDefault(item => at >= item.At && at - item.At <= PrivilegeWindow) is { } escalated)
        {
            afterFailures.Remove(escalated);
            return Trigger(escalated, $"failed sign-ins from {escalated.Source} were followed by a successful one (as {escalated.Account}) and {Minutes(at - escalated.At)} later by a group membership change", at);
        }
        return null;
    }

    private static Detection Trigger(SignIn signIn, string summary, DateTimeOffset at)
        => new(Category, Severity.Critical, $"Likely intruder: {summary}.", signIn.Source,
            new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["user"] = signIn.Account,
                ["signed_in_utc"] = Detection.FormatTimestamp(signIn.At),
            },
            Detection.FormatTimestamp(at));

    private static string Minutes(TimeSpan span)
        => Math.Max(0, (int)Math.Round(span.TotalMinutes)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";

    private void Trim(DateTimeOffset at)
    {
        newSources.RemoveAll(item => at - item.At > ChangeWindow);
        afterFailures.RemoveAll(item => at - item.At > PrivilegeWindow);
    }

    /// <summary>The response vocabulary: a concrete address, unicast. A hostname is not one and may
    /// never be learned as "known" either.</summary>
    private static string? Canonical(string source)
    {
        var parsed = ResponseAddress.Canonical(source, out _);
        // Loopback is excluded along with non-unicast, so local sign-ins never count as new
        // sources.
        return parsed is not null && ResponseAddress.IsUnicast(parsed) && !IPAddress.IsLoopback(parsed)
            ? parsed.ToString()
            : null;
    }

    private void Save()
    {
        try
        {
            var temporary = path + ".tmp";
            // Writing to a temp file and then moving it over the target means a crash never leaves
            // a half-written state file.
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(stored, StateJson));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Losing this memory merely delays a trigger; it is recovered from the next sign-in.
        }
    }

    private static Stored Load(string path, DateTimeOffset now)
    {
        try
        {
            if (File.Exists(path))
            {
                // A corrupt file is treated as missing, which restarts learning from now.
                var loaded = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), StateJson);
                if (loaded is not null)
                {
                    // The dictionary is rebuilt with the ordinal comparer, since deserialization
                    // uses the default comparer, and a null Sources becomes empty.
                    loaded.Sources = new(loaded.Sources ?? [], StringComparer.Ordinal);
                    return loaded;
                }
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        return new Stored { StartedUtc = now };
    }
}
