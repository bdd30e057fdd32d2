using LansaVio.Core.Feeds;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

/// <summary>
/// The server's block list (feeds/server-addresses.txt) that this app applies. The
/// orders endpoint hands the applying of the list to the agent too: a pushed copy
/// lands here first, the poll loop keeps it in step with the server, and every pass
/// brings the response engine's single-address blocks under the server blocks of
/// the matching mechanism. Each entry becomes what an unknown incident would have
/// been: one request handed to the response engine, so the allowlist, the
/// management exemption, the provider guard, the category switch and
/// sensor.max_active apply exactly as they do to a newly seen address, an entry
/// with an expiry becomes the block's duration, and a block admitted from the list
/// is one the engine counts like any other.
/// </summary>
public sealed class ServerAddresses
{
    /// <summary>The response category the applying is recorded under.</summary>
    public const string Category = "server.address_list";

    /// <summary>The number of requests one pass hands the engine at the most — a
    /// server list of thousands of entries must not flood the response queue.</summary>
    public const int RequestsPerPass = 50;

    /// <summary>How long the response engine waits after a refusal
    /// before trying an address of the server list again.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

    /// <summary>How long before its expiry an address of the server list that is
    /// already taken by some other block gets blocked once more: the mechanism's
    /// own timeout stops on its own — without the block beside it the address would
    /// stand until the next list version — so the application over-blocks by the
    /// length of one pass, keeping hold ahead of an address that is renewed whenever
    /// the previous block has an hour left.</summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromHours(1);

    // The longest duration a request carries: a list entry without an expiry is
    // held for the longest duration the agent sends, until the next version of
    // the list takes it off.
    private static readonly TimeSpan Longest = TimeSpan.FromMinutes(ResponseSettings.LongestMinutes);

    // Refused in a way no later pass can change: the agent would say no to its own
    // address or management address, and an entry that is no address of one
    // network or carries a prefix narrower than the policy is refused for good.
    // Anything else answered by the response engine is transient (the provider
    // guard, max_active, local configuration) and is tried again.
    private static readonly HashSet<string> Final = new(StringComparer.Ordinal)
    {
        "allowlist", "management", "local_address", "not_unicast", "invalid", "too_wide",
    };

    // The system the heartbeat names, read once per process: the operating system
    // name (linux, windows, macos, other) and its version — on Linux the ID /
    // VERSION_ID of /etc/os-release, so the server can word its fix advice for the
    // platform that is actually there.
    private static readonly Lazy<(string System, string Version)> HostSystem = new(ReadSystem);

    /// <param name="stateDirectory">The agent's StateDirectory, the same tree the
    /// traffic watcher reads.</param>
    /// <param name="log">Where changes and problems are noted, like everywhere
    /// else in the application.</param>
    /// <param name="reload">Loads the list of <paramref name="stateDirectory"/>
    /// once more — whenever a newer copy was stored and whenever entries have
    /// expired.</param>
    public ServerAddresses(string stateDirectory, AgentLog log, Action? reload = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.reload = reload;
        path = Path.Combine(stateDirectory, "feeds", "server-addresses.txt");
        try
        {
            // A stored file that does not parse is ignored without a lastError, and the sensor
            // starts as if no list had been stored.
            if (File.Exists(path) &&
                ServerAddressListFormat.TryParse(File.ReadAllText(path, System.Text.Encoding.UTF8), out var document, out _))
            {
                this.document = document;
                // receivedUtc is taken from the file's write time, so after a restart it shows
                // when the copy was stored, not when the process started.
                this.receivedUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only read failures are recorded. The list then stays empty until a push or poll
            // stores a new copy.
            lastError = "the stored list could not be read: " + exception.GetType().Name;
        }
    }

    private readonly string path;
    private readonly AgentLog log;
    private readonly Action? reload;
    private readonly object gate = new();
    private readonly object storeGate = new();
    /// <summary>
    /// This maps an address to the refusal code and the list version under which it was refused for
    /// good.
    /// </summary>
    private readonly Dictionary<string, (string Code, long Version)> refused = new(StringComparer.Ordinal);
    /// <summary>
    /// This maps an address to the time a transient refusal may be tried again.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> retryAt = new(StringComparer.Ordinal);
    private string? receivedVia;
    private ServerAddressDocument? document;
    private DateTimeOffset? receivedUtc;
    private long requested;
    private long refusals;
    private long lifted;
    private long expired;
    private int waitingForRoom;
    private bool categoryOff;
    private string? lastRefusal;
    private string? lastError;

    /// <summary>Where the list lives on this sensor: feeds/server-addresses.txt.</summary>
    public string FilePath { get { return path; } }

    /// <summary>The version of the list held on this sensor, nothing before the
    /// first stored copy.</summary>
    public long? Version { get { lock (gate) { return document?.Version; } } }

    /// <summary>The list family of the list held on this sensor.</summary>
    public string? ListId { get { lock (gate) { return document?.ListId; } } }

    /// <summary>The entries of the list held on this sensor: empty before the
    /// first stored copy.</summary>
    public IReadOnlyList<ServerAddressEntry> Entries
    {
        // This returns the document's own list object. A later store or drop replaces the document
        // rather than changing that list.
        get { lock (gate) { return document?.Entries ?? Array.Empty<ServerAddressEntry>(); } }
    }

    /// <summary>Whether an orders or push feed entry body stores the address
    /// list.</summary>
    public static bool Handles(string name) { return string.Equals(name, "addresses", StringComparison.Ordinal); }

    /// <summary>Receives a pushed body. Malformed content is refused and an equal
    /// or older one confirmed without writing; a newer one is stored atomically
    /// before the answer is sent.</summary>
    public int Store(byte[] body, string via = "push")
    {
        ArgumentNullException.ThrowIfNull(body);
        string text;
        // A strict UTF-8 decoder turns invalid bytes into 422 instead of applying text with
        // replaced characters.
        try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(body); }
        catch (System.Text.DecoderFallbackException) { return 422; }
        if (!ServerAddressListFormat.TryParse(text, out var parsed, out var rejected) || parsed is null)
        {
            log.Write("the server's address list was refused: " + rejected);
            return 422;
        }

        // Version order and the write are taken in one storeGate step: two
        // concurrent pushes carrying the same version must not both be written and
        // be applied twice, and an older list that arrived in the meantime must
        // not overwrite the newer file.
        long? stored;
        lock (storeGate)
        {
            stored = null;
            // The write happens under gate, so the version compare and the file replace cannot
            // interleave with Status or the drop step.
            lock (gate)
            {
                // The same or an older version of the same list family confirms
                // without a write, and without replacing what this sensor already
                // applied. A new family may restart below the version used by the
                // family it replaces.
                if (document is not null && string.Equals(document.ListId, parsed.ListId, StringComparison.Ordinal) &&
                    parsed.Version <= document.Version)
                    stored = document.Version;
                else Write(body);
            }
            // An equal version confirms silently. Only an older version is logged, because a
            // repeated push of the current version is expected.
            if (stored is { } currentVersion)
            {
                if (parsed.Version < currentVersion)
                    log.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"the server's address list version {parsed.Version} ({via}) was not stored: this sensor holds version {currentVersion}"));
                return 202;
            }
            // reload re-reads the finished file on this thread under the store
            // gate, so it cannot read a half-written version.
            reload?.Invoke();
            lock (gate)
            {
                document = parsed;
                receivedUtc = DateTimeOffset.UtcNow;
                receivedVia = via;
                // A new list version resets refusals. An address refused for good under the old
                // version is offered again.
                refused.Clear();
                retryAt.Clear();
                lastError = null;
            }
        }

        log.Write(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"the server's address list version {parsed.Version} stored ({via}): {parsed.Entries.Count} entries"));
        return 202;
    }

    /// <summary>Brings the response engine's single-address blocks of the server
    /// blocks of the matching mechanism in step with the server's entries: every
    /// entry without one is handed to the engine at most <see cref="RequestsPerPass"/>
    /// requests per pass as an incident with the address as indicator, those the
    /// engine refuses for good are not tried again for the same list version, and
    /// a block the application admitted for an address the list no longer holds
    /// is given back. Blocks are requested again shortly before they run out, so a
    /// listed address stays blocked.</summary>
    public async Task ApplyAsync(ResponseEngine response, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(response);
        var entries = DropExpired(now);
        var status = response.Status();
        // The engine being off or stopped ends the pass only after DropExpired has run, so expired
        // entries are still written off while nothing is applied. waitingForRoom then keeps the
        // value of the last full pass.
        if (status["enabled"] is not true || status["mode"] as string is "stopped" or "off")
            return;
        // Only single-address entries are applied. The networks in the list are counted in Status
        // but never handed to the engine. When an address is listed twice, the first entry wins,
        // including its expiry and reason.
        var listed = entries.Where(entry => entry.IsSingleAddress).GroupBy(entry => entry.Network, StringComparer.Ordinal)
            .Select(group => group.First()).ToDictionary(entry => entry.Network, StringComparer.Ordinal);
        var blocks = response.Blocks();
        // Only blocks whose reason carries the "server.address_list:" prefix are lifted. Blocks
        // the engine admitted for other reasons stay, even for addresses the list no longer holds.
        foreach (var block in blocks.Where(block => block.Reason.StartsWith(Category + ":", StringComparison.Ordinal) &&
                                                    !listed.ContainsKey(block.Address)))
        {
            var decision = await response.UnblockAsync(block.Address, now, token).ConfigureAwait(false);
            if (decision.Executed)
                Interlocked.Increment(ref lifted);
        }
        // These are all blocks the engine holds, not only the application's own. An address
        // blocked for another reason is treated as already held and gets renewed only near its
        // end.
        var held = blocks.ToDictionary(block => block.Address, StringComparer.Ordinal);
        // The limit compares against active, pending and would_block together, and each missing
        // key reads as 0.
        var active = Number(status, "active") + Number(status, "pending") + Number(status, "would_block");
        // max_active is the most addresses the agent itself keeps blocked at once:
        // an entry the agent blocks adds one, so new blocks stop as soon as the
        // count reaches the limit (sensor.max_active). Blocks the
        // application already holds are renewals and keep coming.
        var cap = Number(status, "max_active");
        long version;
        lock (gate)
        {
            version = document?.Version ?? 0;
            categoryOff = false;
        }
        // Requests that cannot be handed to the engine this pass are counted: the
        // dashboard shows them as waiting for room.
        var handed = 0;
        var waiting = 0;
        foreach (var entry in listed.Values)
        {
            // The block the application already holds for the address (own or
            // somebody else's) is kept while it still has more than renew_before
            // left, or while it lasts at least as long as the entry itself.
            var existing = held.GetValueOrDefault(entry.Network);
            // For example, with an existing block that has 3 hours left, the entry is skipped
            // because that is more than RenewBefore. With 40 minutes left, it is skipped only if
            // the entry's own expiry is no later than the block's, since renewing would not make
            // the block last longer.
            if (existing is not null &&
                (existing.Expires - now > RenewBefore ||
                 (entry.ExpiresUtc is { } listedUntil && existing.Expires >= listedUntil)))
                continue;
            // A final refusal holds only for the list version it was given under. A transient one
            // holds until its retry time. A new stored version clears both maps, so every entry is
            // tried afresh.
            lock (gate)
                if ((refused.TryGetValue(entry.Network, out var seen) && seen.Version == version) ||
                    (retryAt.TryGetValue(entry.Network, out var due) && due > now))
                    continue;
            // Another address needing a block while the agent's own limit is
            // reached: nothing is handed over — the block is offered again on a
            // later pass if an address of the agent runs out.
            if (existing is null && active >= cap) { waiting++; continue; }
            // One pass hands the engine at the most RequestsPerPass blocks — a
            // server list of thousands of entries must not flood the response
            // queue.
            if (handed == RequestsPerPass)
            {
                waiting++;
                continue;
            }
            var request = response.RequestFor(new Detection(Category, Severity.High,
                Describe(entry), entry.Network, null, null, null, true, false));
            // A null request means no runner can take the category, and that holds for every entry
            // alike. So the pass stops here instead of asking again for each remaining entry, and
            // waitingForRoom does not count the entries left over.
            if (request is null)
            {
                // An address no runner of this platform knows to block is a
                // configuration the dashboard already shows (response.runners),
                // not a problem written into the log for every entry.
                lock (gate)
                    categoryOff = true;
                break;
            }
            handed++;
            // The duration is the time left on the entry. For example, an entry expiring 90
            // minutes from now asks for 90 minutes. An entry without an expiry asks for Longest,
            // which is 43200 minutes, or 30 days.
            var decision = await response.ConsiderAsync(request with { Duration = entry.ExpiresUtc is { } until
                ? until - now : Longest }, now, token).ConfigureAwait(false);
            lock (gate)
                if (decision.Executed)
                {
                    requested++;
                    // Only a new block takes a slot. A renewal replaces a block that active
                    // already counts, so counting it again would stop new blocks early.
                    if (existing is null)
                        active++;
                    retryAt.Remove(entry.Network);
                }
                else
                {
                    refusals++;
                    lastRefusal = entry.Network + ": " + decision.Reason;
                    // Codes outside Final are tried again on the first pass after now plus
                    // RetryAfter, 10 minutes later. Codes in Final wait for the next list version.
                    if (Final.Contains(decision.Code))
                        refused[entry.Network] = (decision.Code, version);
                    else retryAt[entry.Network] = now + RetryAfter;
                }
        }
        // waiting is published once at the end, so Status never shows a count that is only part of
        // a pass.
        lock (gate)
            waitingForRoom = waiting;
    }

    /// <summary>What the dashboard shows.</summary>
    public IReadOnlyDictionary<string, object?> Status()
    {
        lock (gate)
        {
            var entries = document?.Entries ?? Array.Empty<ServerAddressEntry>();
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["version"] = document?.Version,
                ["generated_utc"] = document is null ? null : ServerAddressListFormat.Stamp(document.GeneratedUtc),
                ["received_utc"] = receivedUtc is { } at ? ServerAddressListFormat.Stamp(at) : null,
                ["received_via"] = receivedVia,
                ["list_id"] = document?.ListId,
                ["entries"] = entries.Count,
                ["single_addresses"] = entries.Count(entry => entry.IsSingleAddress),
                ["networks"] = entries.Count(entry => !entry.IsSingleAddress),
                ["expired_dropped"] = expired,
                ["blocks_requested"] = requested,
                ["blocks_lifted"] = Interlocked.Read(in lifted),
                ["refusals"] = refusals,
                ["refused_for_good"] = refused.Count,
                ["last_refusal"] = lastRefusal,
                // Entries of the last pass that could not be handed to the engine:
                // they are offered again on a later pass. Count, not names: the
                // next pass recomputes it from the then-current entries against
                // the then-current max_active.
                ["waiting_for_room"] = waitingForRoom,
                ["category_off"] = categoryOff,
                ["last_error"] = lastError,
                ["file"] = path,
            };
        }
    }

    /// <summary>The fields the identity endpoint and the heartbeat report for the
    /// server's list.</summary>
    public static IReadOnlyList<KeyValuePair<string, string?>> HeartbeatFields(
        CorrelationSettings? correlation, ResponseEngine? response, ServerAddresses? addresses)
    {
        // The operating system the sensor runs on:
        // the name and the version let the dashboard word its fix advice for the
        // platform without the operator saying where the sensor runs.
        var (system, version) = HostSystem.Value;
        var fields = new List<KeyValuePair<string, string?>> { new("os", system), new("os_version", version) };
        fields.Add(new("response", response?.Status()["mode"] as string));
        // A null value means no list component exists, while "none" means the component exists but
        // has not stored a list yet.
        fields.Add(new("server_list", addresses is null
            ? null
            : addresses.Version?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none"));
        fields.Add(new("listen_host", correlation?.ListenHost));
        // The port is null when no correlation settings are given.
        fields.Add(new("listen_port", correlation?.ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return fields;
    }

    /// <summary>Drops the entries whose expiry has passed and stores what is left.</summary>
    private List<ServerAddressEntry> DropExpired(DateTimeOffset now)
    {
        // The store gate keeps the drop, the write and the reload one step, so a
        // drop cannot win over a pushed copy that carries the same version again.
        lock (storeGate) return DropExpiredStoring(now);
    }

    /// <summary>The drop step itself; the caller holds the store gate.</summary>
    private List<ServerAddressEntry> DropExpiredStoring(DateTimeOffset now)
    {
        lock (gate)
        {
            if (document is null)
                return new List<ServerAddressEntry>();
            // Expiry is judged against the pass's own now, so requests built later in the pass use
            // the same instant.
            var kept = document.Entries.Where(entry => !entry.ExpiredAt(now)).ToList();
            if (kept.Count == document.Entries.Count)
                return kept;
            var lapsed = document.Entries.Count - kept.Count;
            var reduced = document with { Entries = kept };
            try
            {
                Write(ServerAddressListFormat.Format(reduced));
                document = reduced;
                expired += lapsed;
                lastError = null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The copy used in memory still treats the entries as expired: an
                // entry that cannot be written off this pass is not applied while
                // it is already expired.
                lastError = "expired entries not written: " + exception.GetType().Name;
                // The reduced document is kept in memory even though the file still holds the
                // expired entries. No reload runs in this case, so a reload cannot bring those
                // entries back.
                document = reduced;
                expired += lapsed;
                return kept;
            }
        }
        // The reload runs outside gate but still under storeGate. That way a push cannot write
        // between the drop's write and the re-read.
        reload?.Invoke();
        log.Write("entries of the server's address list expired; the list was reloaded");
        lock (gate)
            return document?.Entries.ToList() ?? new List<ServerAddressEntry>();
    }

    private void Write(byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The list is written to a temporary file beside it and then moved over it. A reader of
        // path therefore sees either the whole old list or the whole new one, never a partial
        // write.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, content);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// An entry without a reason gets the plain description, with no trailing colon.
    /// </summary>
    private static string Describe(ServerAddressEntry entry)
        => entry.Reason.Length == 0 ? "listed by the LansaVio server" : "listed by the LansaVio server: " + entry.Reason;

    /// <summary>
    /// A missing or null status value counts as 0. Other values are converted with the invariant
    /// culture.
    /// </summary>
    private static long Number(IReadOnlyDictionary<string, object?> status, string key)
        => status.TryGetValue(key, out var value) && value is not null ? Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture) : 0;

    /// <summary>The operating system name and version for the heartbeat (read
    /// once per process): Linux reads ID / VERSION_ID of /etc/os-release,
    /// Windows and the other systems report the version the runtime sees.</summary>
    private static (string System, string Version) ReadSystem()
    {
        if (OperatingSystem.IsWindows())
            return ("windows", Environment.OSVersion.Version.ToString());
        if (OperatingSystem.IsLinux())
        {
            try
            {
                // Only the first "=" splits a line, and the first occurrence of a key wins.
                // Surrounding quotes are stripped, so ID=ubuntu and VERSION_ID="22.04" give
                // "ubuntu-22.04".
                var release = File.ReadLines("/etc/os-release")
                    .Select(line => line.Split('=', 2))
                    .Where(pair => pair.Length == 2)
                    .GroupBy(pair => pair[0], StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First()[1].Trim().Trim('"'), StringComparer.Ordinal);
                // An empty or absent ID falls through to the kernel version, with the name still
                // "linux".
                if (release.TryGetValue("ID", out var id) && id.Length > 0)
                    return ("linux", release.TryGetValue("VERSION_ID", out var idVersion) && idVersion.Length > 0 ? id + "-" + idVersion : id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // /etc/os-release not found or not readable: the kernel version
                // keeps the difference visible instead of an empty field.
            }
            return ("linux", Environment.OSVersion.Version.ToString());
        }
        return (OperatingSystem.IsMacOS() ? "macos" : "other", Environment.OSVersion.Version.ToString());
    }
}
