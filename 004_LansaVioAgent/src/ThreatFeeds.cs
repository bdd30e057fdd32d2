using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Feeds;

namespace LansaVio.Agent;

/// <summary>
/// The agent's own copy of the public threat lists: downloaded from their
/// publishers or relayed by the server, kept under <c>feeds/</c> in the
/// state directory together with lists a server posted, plus a local
/// list, and reported on the status page.
/// </summary>
public sealed class ThreatFeeds
{
    /// <summary>How often each list is fetched.</summary>
    public static readonly TimeSpan RefreshInterval = PublicListDownloads.RefreshInterval;

    /// <summary>
    /// Scatter added to every new schedule, so a fleet does not call the
    /// publishers all at once.
    /// </summary>
    public static readonly TimeSpan RefreshSpread = PublicListDownloads.RefreshSpread;

    /// <summary>How soon to retry after a failed download.</summary>
    public static readonly TimeSpan RetryAfterFailure = PublicListDownloads.RetryAfterFailure;

    /// <summary>How long a held copy is treated as fresh.</summary>
    public static readonly TimeSpan FreshFor = PublicListDownloads.FreshFor;

    /// <summary>
    /// How long after start an agent opted in to the relay waits for the
    /// server's first lists before going to the publishers itself.
    /// </summary>
    public static readonly TimeSpan FirstSyncGrace = TimeSpan.FromMinutes(15);

    /// <summary>How long a server's last relay keeps it the source of the lists.</summary>
    public static readonly TimeSpan RelayTrustFor = TimeSpan.FromDays(2);

    /// <summary>
    /// Names become part of a file name, so only lowercase letters, digits and hyphens are allowed,
    /// 1 to 32 characters, never leading with a hyphen.
    /// </summary>
    private static readonly Regex ServerListName = new(
        "^[a-z0-9][a-z0-9-]{0,31}$",
        RegexOptions.CultureInvariant
    );

    public const string RelayStateFileName = "relay.json";

    private readonly string directory;
    private readonly string localList;
    private readonly AgentLog log;

    private readonly TimeProvider time;
    private readonly DateTimeOffset startedUtc;
    private readonly PublicListDownloads downloads;
    private readonly object loadGate = new();
    private readonly object relayGate = new();

    private LoadedLists loaded = LoadedLists.Empty;
    private DateTimeOffset? relayedUtc;
    private bool serverOffersNone;
    private DateTime? localStamp;
    /// <summary>
    /// Ordinal keys keep the status output in a stable order on every culture.
    /// </summary>
    private SortedDictionary<string, string> relayErrors = new(
        StringComparer.Ordinal
    );

    public ThreatFeeds(
        string stateDirectory,
        AgentLog log,
        bool downloads = true,
        bool viaServer = false,
        Func<HttpMessageHandler>? transport = null,
        TimeProvider? time = null
    )
    {
        ArgumentNullException.ThrowIfNull(stateDirectory);
        this.log = log ?? throw new ArgumentNullException(nameof(log));
        this.time = time ?? TimeProvider.System;
        this.Downloads = downloads;
        this.ViaServer = viaServer;
        this.startedUtc = this.time.GetUtcNow();
        this.directory = Path.Combine(stateDirectory, "feeds");
        this.localList = LocalListPath(stateDirectory);
        this.downloads = new PublicListDownloads(
            this.directory,
            Program.UserAgent,
            transport,
            this.time
        );
        this.LoadRelayState();
    }

    /// <summary>Every list's published URL and tier.</summary>
    public static IReadOnlyList<ThreatListSource> Sources =>
        LansaVio.Core.Feeds.PublicThreatLists.Sources;

    /// <summary>
    /// Where the local list lives: <c>feeds/local.txt</c> beside the
    /// state directory, not inside the agent's own <c>feeds/</c>.
    /// </summary>
    public static string LocalListPath(string stateDirectory) =>
        Path.Combine(
            Path.GetDirectoryName(
                Path.GetFullPath(stateDirectory).TrimEnd(Path.DirectorySeparatorChar)
            )!,
            "feeds",
            "local.txt"
        );

    /// <summary>The published lists: a published address blocks; a hosting address
    /// only flags.</summary>
    public ThreatIndicators Current => Volatile.Read(ref this.loaded).Block;

    public ThreatIndicators Flagged => Volatile.Read(ref this.loaded).Flagged;

    /// <summary>When the feeds' own downloads last completed, null if never.</summary>
    public DateTimeOffset? LastRefresh => this.downloads.LastRefresh;

    /// <summary>Why the last refresh failed, if it did, else null.</summary>
    public string? LastError => this.downloads.LastError;

    /// <summary>False when the feeds' own downloads are off: no published
    /// list is loaded, only the server's and the local ones.</summary>
    public bool Downloads { get; }

    // Opted in to having the server relay the lists instead of the
    // publishers.
    public bool ViaServer { get; }

    public bool ServerRelays
    {
        get
        {
            // The relay only counts when this agent downloads at all and has opted in.
            if (!this.Downloads || !this.ViaServer)
                return false;

            DateTimeOffset now = this.time.GetUtcNow();
            lock (this.relayGate)
            {
                // A relay younger than two days keeps the server as the source. Before any relay,
                // the server gets the first 15 minutes after start.
                return this.relayedUtc is { } relayed
                    ? now - relayed < RelayTrustFor
                    // A server that has said it is not distributing ends
                    // the grace minutes early: the agent falls back to the
                    // publishers now, not at the fifteenth minute.
                    : !this.serverOffersNone && now - this.startedUtc < FirstSyncGrace;
            }
        }
    }

    /// <summary>
    /// Whether this agent should go to one of the publishers: its own
    /// feeds is on, the server is not that transport, and a list is due.
    /// </summary>
    public bool Due =>
        this.Downloads && !this.ServerRelays && this.downloads.IsDue(this.time.GetUtcNow());

    /// <summary>
    /// (Re)reads every downloaded list, then every list a server posted,
    /// then the local list. The whole pass runs under the same lock as
    /// <see cref="StoreServerList"/>, so a file read here is never
    /// half-written.
    /// </summary>
    public void Load()
    {
        lock (this.loadGate)
        {
            ThreatIndicators block = new();
            ThreatIndicators flag = new();
            SortedDictionary<string, int> entries = new(StringComparer.Ordinal);

            // With downloads off, no published list is read, even if copies remain on disk.
            IReadOnlyList<ThreatListSource> publishedSources = this.Downloads
                ? Sources
                : Array.Empty<ThreatListSource>();

            // Every cycle reads the publishers' lists already fetched.
            foreach (ThreatListSource source in publishedSources)
            {
                string? text = this.downloads.Read(source);
                if (text is null)
                    continue;

                // Hosting-tier lists go to the flag-only set, and every other tier blocks.
                int accepted = (
                    source.Tier == ThreatListTier.Flag ? flag : block
                )
                    .Add(source.MatchLabel, text)
                    .Accepted;
                // Keyed by source name, so the status page can tell "loaded" from "not received
                // yet".
                entries[source.Name] = accepted;
            }

            // Ordinal order makes repeated loads add server lists in the same sequence.
            foreach (
                string path in Directory.GetFiles(this.directory, "server-*.txt")
                    .Order(StringComparer.Ordinal)
            )
            {
                // Strips the "server-" prefix: "server-abusech.txt" gives "abusech".
                string name = Path.GetFileNameWithoutExtension(path)[
                    "server-".Length..
                ];
                block.Add(ServerLabel(name), File.ReadAllText(path));
            }

            // The stamp is taken in the same pass as the read, so the change check compares
            // against what was loaded.
            this.localStamp = this.LocalStamp();
            if (this.localStamp is not null)
                block.Add("the local LansaVio list", File.ReadAllText(this.localList));

            // Published last, whole, and atomically (fields of one record):
            // the request threads reading these two properties always get
            // one load's pair — Current's verdict with Flagged's origins —
            // never one load's lists with another's.
            Volatile.Write(ref this.loaded, new LoadedLists(block, flag, entries));
        }
    }

    /// <summary>Each known list with its state, entry count, age and last
    /// error, keyed by source name.</summary>
    public IReadOnlyDictionary<string, object> Lists()
    {
        LoadedLists snapshot = Volatile.Read(ref this.loaded);
        IReadOnlyDictionary<string, string> fetchErrors =
            this.downloads.ListErrors;
        Dictionary<string, string> relayed;
        lock (this.relayGate)
            relayed = new Dictionary<string, string>(this.relayErrors, StringComparer.Ordinal);
        bool relaying = this.ServerRelays;

        SortedDictionary<string, object> lists = new(StringComparer.Ordinal);
        foreach (ThreatListSource source in Sources)
        {
            string? lastError = null;
            if (this.Downloads)
                lastError = relaying
                    ? relayed.GetValueOrDefault(source.Name)
                    : fetchErrors.GetValueOrDefault(source.Name);

            bool hasEntries = snapshot.Entries.TryGetValue(source.Name, out int entryCount);
            string state = !this.Downloads
                ? "off"
                : hasEntries ? "loaded" : "not received yet";

            lists[source.Name] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["label"] = source.Label,
                ["tier"] = source.TierName,
                ["url"] = source.Url,
                ["state"] = state,
                ["entries"] = hasEntries ? entryCount : 0,
                ["refreshed_utc"] = this.Downloads && this.downloads.Written(source) is { } written
                    ? written.ToString("o", CultureInfo.InvariantCulture)
                    : null,
                // The relay's error while the server relays, else our own
                // download's.
                ["last_error"] = lastError
            };
        }

        return lists;
    }

    /// <summary>Where the agent's current lists come from: the server's
    /// relay, the publishers, or nowhere with the downloads off.</summary>
    public string Origin =>
        this.Downloads
            ? (this.ServerRelays ? "lansavio server" : "publishers")
            : "off";

    /// <summary>When a server's lists last arrived.</summary>
    public DateTimeOffset? LastRelayUtc
    {
        get
        {
            lock (this.relayGate)
                return this.relayedUtc;
        }
    }

    /// <summary>
    /// Each held list's published version, keyed by source name. Null
    /// unless this agent downloads and is opted in to the server relay.
    /// </summary>
    public IReadOnlyDictionary<string, string>? HeldForSync()
    {
        if (!this.Downloads || !this.ViaServer)
            return null;

        SortedDictionary<string, string> held = new(StringComparer.Ordinal);
        foreach (ThreatListSource source in Sources)
        {
            string? text = this.downloads.Read(source);
            if (text is not null)
                held[source.Name] = LansaVio.Core.Feeds.PublicThreatLists.Version(text);
        }

        return held;
    }

    /// <summary>Reloads when the local list has been written, created or
    /// removed since the last load.</summary>
    public bool ReloadIfLocalListChanged()
    {
        lock (this.loadGate)
        {
            // Only the check holds the lock. Load takes it again itself, so the lock is released
            // before the call.
            if (this.LocalStamp() == this.localStamp)
                return false;
        }

        this.Load();
        log.Write($"local threat list reloaded: {this.Current.NetworkCount} networks, {this.Current.DomainCount} domains in all lists");
        return true;
    }

    // No file is null, so a removal reloads too, or a deleted list would
    // keep firing.
    private DateTime? LocalStamp() =>
        File.Exists(this.localList)
            ? File.GetLastWriteTimeUtc(this.localList)
            : null;

    /// <summary>
    /// "abusech" gets its own label; any other name reads as one of the server's own lists.
    /// </summary>
    public static string ServerLabel(string name) =>
        name == "abusech"
            ? "abuse.ch (via the LansaVio server)"
            : "the LansaVio server's " + name + " list";

    /// <summary>
    /// Stores a list a server posted and reloads; returns the HTTP status
    /// to answer with. Written under Load's lock, so a load never reads a
    /// half-written file.
    /// </summary>
    public int StoreServerList(string name, byte[] body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // An unknown or malformed name answers 404 before anything is decoded or written.
        if (name is null || !ServerListName.IsMatch(name))
            return 404;

        string text;
        try
        {
            // Strict decoding: invalid UTF-8 is refused with 422 rather than stored with
            // replacement characters.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(body);
        }
        catch (DecoderFallbackException)
        {
            return 422;
        }

        // Parseable tokens are the only honest test of "a list"; an empty
        // file is stored as it is.
        ListValidation validation = new ThreatIndicators()
            .Add(ServerLabel(name), text);
        // With 1000 lines, more than 10 invalid ones refuses the list. With fewer than 100 lines,
        // a single invalid line refuses it, since Lines / 100 is then 0. A list with lines but no
        // accepted entry is refused too.
        if (validation.Lines > 0 && (validation.Accepted == 0 || validation.Invalid > validation.Lines / 100))
            return 422;

        lock (this.loadGate)
        {
            // The name has passed the pattern check, so the path stays inside feeds/.
            string path = Path.Combine(this.directory, $"server-{name}.txt");
            // Writing to .tmp and then moving it over the target means readers see either the old
            // file or the new one.
            File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
            File.Move(path + ".tmp", path, overwrite: true);
            // Reloads under the same lock, so the new list is in force before 202 is returned.
            this.Load();
        }
        this.log.Write($"server list {name} stored: {validation.Accepted} entries");
        return 202;
    }

    /// <summary>Every list a server has posted, by name, with its entry
    /// count and when it arrived.</summary>
    public IReadOnlyDictionary<string, object> ServerLists()
    {
        SortedDictionary<string, object> lists = new(StringComparer.Ordinal);
        foreach (string path in Directory.GetFiles(this.directory, "server-*.txt"))
        {
            string name = Path.GetFileNameWithoutExtension(path)["server-".Length..];
            ListValidation validation = new ThreatIndicators()
                .Add(ServerLabel(name), File.ReadAllText(path));
            lists[name] = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["entries"] = validation.Accepted,
                ["received_utc"] = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero)
                    .ToString("o")
            };
        }

        return lists;
    }

    /// <summary>Downloads what is due and reloads; a failure keeps the last
    /// good copy and is logged with the counts now in force.</summary>
    public async Task RefreshAsync(CancellationToken token)
    {
        string? error;
        try
        {
            // A download error comes back as text, not as an exception, so the load still runs
            // with whatever copies are held.
            error = await this.downloads.RefreshAsync(token).ConfigureAwait(false);
            this.Load();
        }
        catch (Exception exception) when (!token.IsCancellationRequested)
        {
            // Only the exception type is logged. A cancellation propagates instead of being logged
            // as a failure.
            error = "load: " + exception.GetType().Name;
        }

        this.log.Write(
            $"threat lists refreshed: {this.Current.NetworkCount} networks, " +
                $"{this.Current.DomainCount} domains, {this.Flagged.NetworkCount} flag-only " +
                "addresses" +
                (error is null ? "" : $"; kept the last good copy for {error}")
        );
    }

    /// <summary>
    /// Takes one public list the server relayed in a sync. A list with its text replaces the held
    /// copy once its version matches the text and the text passes the list's own checks; a list
    /// marked not modified is one this agent holds at that version already. Either way the server
    /// stays the source of the lists (<see cref="ServerRelays"/>). Returns null for a list held
    /// already, so nothing is logged for it.
    /// </summary>
    public ThreatFeedResult? ApplyServer(RelayedList list, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(list);
        ThreatListSource? source = LansaVio.Core.Feeds.PublicThreatLists.Find(list.Name);
        string? refusal =
            !this.Downloads ? "the public lists are off on this sensor"
            : !this.ViaServer ? "this sensor downloads the public lists itself"
            : source is null ? $"{list.Name} is not a public list this sensor knows"
            : list.Tier != source.TierName ? $"{list.Name} is a {source.TierName} list, not {list.Tier}"
            : list.Text is null
                ? this.downloads.Read(source) is { } held && LansaVio.Core.Feeds.PublicThreatLists.Version(held) == list.Version
                    ? null : $"{list.Name} {list.Version} is not modified, but this sensor does not hold that version"
            : LansaVio.Core.Feeds.PublicThreatLists.Version(list.Text) != list.Version
                ? $"{list.Name} does not match its version {list.Version}"
            : null;
        if (refusal is null && list.Text is not null)
        {
            try
            {
                // Stored and loaded under Load's lock, as StoreServerList does, so a load never
                // reads a half-written file; a page that fails the checks keeps the held copy.
                lock (this.loadGate)
                {
                    this.downloads.Store(source!, list.Text);
                    this.Load();
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                refusal = $"{list.Name}: {exception.Message}";
            }
        }
        lock (this.relayGate)
        {
            if (refusal is not null)
            {
                // Only a known list's error is shown on the status page, under its name.
                if (source is not null) this.relayErrors[source.Name] = refusal;
                return new ThreatFeedResult.Rejected(refusal);
            }
            this.relayErrors.Remove(source!.Name);
            this.relayedUtc = now;
            this.serverOffersNone = false;
        }
        this.SaveRelayState();
        return list.Text is null ? null : new ThreatFeedResult.Applied(source.Tier, list.Version);
    }

    /// <summary>
    /// Takes a whole relay: each list through <see cref="ApplyServer"/>. Null is a server that
    /// does not distribute the lists (it answered the sync with 404): what its relay sent stops
    /// counting, and the agent goes to the publishers itself at once.
    /// </summary>
    public void ApplyRelay(IReadOnlyList<RelayedList>? lists)
    {
        if (lists is not null)
        {
            foreach (RelayedList list in lists)
                this.ApplyServer(list, this.time.GetUtcNow());
            return;
        }
        lock (this.relayGate)
        {
            this.relayedUtc = null;
            this.serverOffersNone = true;
            this.relayErrors = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }
        this.SaveRelayState();
    }

    /// <summary>Keeps when the last relay arrived across restarts; no relay removes the file.</summary>
    private void SaveRelayState()
    {
        DateTimeOffset? relayed;
        lock (this.relayGate)
            relayed = this.relayedUtc;
        try
        {
            if (relayed is not { } at)
            {
                File.Delete(this.RelayStatePath);
                return;
            }
            string temporary = this.RelayStatePath + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["relayed_utc"] = at.ToString("o", CultureInfo.InvariantCulture),
            }));
            File.Move(temporary, this.RelayStatePath, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            this.log.Write("threat list relay state not written: " + error.GetType().Name);
        }
    }

    private string RelayStatePath => Path.Combine(this.directory, RelayStateFileName);

    private void LoadRelayState()
    {
        try
        {
            // With no state file, relayedUtc stays null and the first-sync grace applies.
            if (!File.Exists(this.RelayStatePath))
                return;

            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(this.RelayStatePath));
            // Anything other than an object holding a parseable "relayed_utc" string is ignored. A
            // time with no offset is read as UTC.
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("relayed_utc", out JsonElement relayed)
                && relayed.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(
                    relayed.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset parsed))
            {
                this.relayedUtc = parsed;
            }
        }
        catch (Exception error) when (error
            is IOException
            or UnauthorizedAccessException
            or JsonException)
        {
            this.log.Write("threat list relay state not read: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// One immutable record, so a single reference swap publishes both sets and the counts
    /// together.
    /// </summary>
    private sealed record LoadedLists(
        ThreatIndicators Block,
        ThreatIndicators Flagged,
        IReadOnlyDictionary<string, int> Entries
    )
    {
        public static LoadedLists Empty { get; } = new(
            ThreatIndicators.Empty,
            ThreatIndicators.Empty,
            new SortedDictionary<string, int>(StringComparer.Ordinal)
        );
    }
}
