/*
 * Probes a set of watched addresses on a schedule, tracks each outage as a stored episode, and
 * queues alert and resolution texts for delivery. A caller polls Due, calls Start to run
 * RunOnceAsync on the thread pool, and can drain copies of new texts with TakeNotices. Each run
 * probes the targets, checks the internet only when needed, and passes one Observation to
 * Evaluate. It then appends the resulting texts to the outbox, and DeliverAsync sends what the age
 * and daily limits allow. Episodes, the outbox and send stamps live in one WatchState that is
 * saved as JSON after every change, and gate guards it and the notice list between the run task
 * and callers.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using LansaVio.Core;

namespace LansaVio.Agent;

// The server watchdog turns reachability facts into the agent's ordinary
// alert path. Two details keep it quiet: an episode must outlast the
// configured alert delay before it is worth a word, and one successful
// observation isn't an all-clear, because flapping is exactly as common
// as staying down.
public sealed class ServerWatch
{
    /// <summary>
    /// Caps sends in any rolling 24 hours; the count comes from Sent after DeliverAsync drops
    /// stamps older than a day.
    /// </summary>
    public const int DailyTextLimit = 20;
    public const string AlertPrefix = "LansaVio ALERT: ";
    public const string ResolvedPrefix = "LansaVio: resolved: ";
    /// <summary>
    /// A queued text older than this is dropped as GAVE_UP, which also ends a text that keeps
    /// asking to retry.
    /// </summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(6);

    private readonly ServerWatchSettings settings;
    private readonly string path;
    private readonly IProbe probe;
    private readonly ITexts? texts;
    /// <summary>
    /// Returns true when the link is up, false when it is down and null when unknown. Only false
    /// forces an internet check, and any value except true allows the all-down case.
    /// </summary>
    private readonly Func<bool?> linkOk;
    private readonly object gate = new();
    private readonly List<string> notices = [];
    private WatchState state;
    private DateTimeOffset? lastRun;
    /// <summary>
    /// The run in progress, read by Due and Wait so two runs never overlap through Start.
    /// </summary>
    private Task? running;

    public IReadOnlyDictionary<string, string?> LastResults { get; private set; }
        = new Dictionary<string, string?>();

    public bool LastInternetOk { get; private set; } = true;

    public ServerWatch(
        ServerWatchSettings settings,
        string stateDirectory,
        IProbe probe,
        ITexts? texts,
        Func<bool?> linkOk)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stateDirectory);
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(linkOk);
        this.settings = settings;
        this.probe = probe;
        this.texts = texts;
        this.linkOk = linkOk;
        path = Path.Combine(stateDirectory, "server-watch.json");
        // Reloading earlier state lets open episodes, queued texts and the daily count survive a
        // restart.
        state = Load(path);
    }

    public bool? LastLinkOk { get; private set; }

    public DateTimeOffset? LastTextUtc => state.LastTextUtc;

    public string? LastTextError => state.LastTextError;

    /// <summary>
    /// With Every at one minute and the last start at 10:00:00, a call at 10:00:59 is false and one
    /// at 10:01:00 is true, but only once the previous run has finished.
    /// </summary>
    public bool Due(DateTimeOffset now) =>
        (running is null || running.IsCompleted)
            && (lastRun is not { } last
            || now - last >= settings.Every);

    public void Start(DateTimeOffset now, DateTime local, CancellationToken token)
    {
        // The interval is measured from the start of a run, not its end.
        lastRun = now;
        // CancellationToken.None lets the task always start; the token is honoured inside
        // RunOnceAsync, which swallows cancellation.
        running = Task.Run(() => RunOnceAsync(now, local, token), CancellationToken.None);
    }

    public bool Wait(TimeSpan timeout) => running is null || running.Wait(timeout);

    public IReadOnlyList<string> TakeNotices()
    {
        lock (gate)
        {
            // Copying and clearing under the lock hands each notice out exactly once.
            var collected = notices.ToList();
            notices.Clear();
            return collected;
        }
    }

    public async Task RunOnceAsync(DateTimeOffset now, DateTime local, CancellationToken token)
    {
        try
        {
            // Results keep every target with "ok" or its problem for Status, while failures hold
            // only the failed ones for Evaluate.
            var results = new Dictionary<string, string?>(StringComparer.Ordinal);
            var failures = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var target in settings.Targets)
            {
                var problem = await probe.CheckAsync(target, token).ConfigureAwait(false);
                results[target] = problem ?? "ok";
                if (problem is not null) failures[target] = problem;
            }
            var link = linkOk();
            // The internet check only runs when a target failed or the link
            // is known to be down; without a working internet connection
            // no failure is worth a text.
            var internet = true;
            if (failures.Count > 0 || link == false)
            {
                internet = false;
                // If InternetChecks is empty, internet stays false and this run produces no texts.
                foreach (var reference in settings.InternetChecks)
                {
                    // A null problem means the reference answered, which is enough to call the
                    // internet working.
                    if (await probe.CheckAsync(reference, token).ConfigureAwait(false) is null)
                    {
                        internet = true;
                        break;
                    }
                }
            }
            // These are published before evaluation so Status shows the latest probe even when no
            // text follows.
            LastResults = results;
            LastLinkOk = link;
            LastInternetOk = internet;
            lock (gate)
            {
                foreach (var text in Evaluate(new Observation(now, local, failures, link, internet)))
                {
                    state.Outbox.Add(new OutboxText(text, now, 0));
                    notices.Add(text);
                }
                // The new texts are stored before any send is tried, so a crash during delivery
                // still leaves them queued.
                Save();
            }
            // Delivery covers every queued text, including retries left from earlier runs.
            await DeliverAsync(now, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    // One observation in, the texts it warrants out. No clock, no network,
    // no disk: RunOnceAsync adds those around this core.
    public IReadOnlyList<string> Evaluate(Observation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        var texts = new List<string>();
        // Returning early leaves every episode as it was, so nothing resolves or resets its
        // streak, while alert timing still runs from Since.
        if (!observation.InternetOk) return texts;
        // With three targets, three failures and a link reported as null, this yields a single
        // unreachable episode carrying the first failure's detail. If the link reports true, the
        // same failures become three site episodes.
        var allDown = settings.Targets.Count > 0
            && observation.Failures.Count == settings.Targets.Count
            && observation.LinkOk != true;
        (string Kind, string? Target, string Detail)[] active = allDown
            ? [("unreachable", null, observation.Failures.Values.First())]
            : observation.Failures.Select(pair => ("site", (string?)pair.Key, pair.Value)).ToArray();

        foreach (var (kind, target, detail) in active)
        {
            // An unreachable episode has a null Target, so it matches only another unreachable
            // entry.
            var episode = state.Episodes.FirstOrDefault(item => item.Kind == kind && item.Target == target);
            if (episode is null)
            {
                episode = new Episode { Kind = kind, Target = target, Since = observation.At, SinceLocal = observation.Local };
                state.Episodes.Add(episode);
            }
            episode.Detail = detail;
            // Any failure breaks an ok streak, so recovery needs two clean observations in a row.
            episode.OkStreak = 0;
            // With AlertAfter at five minutes and a failure first seen at 10:00, the alert goes
            // out on the first run at or after 10:05, and only once per episode.
            if (!episode.Alerted && observation.At - episode.Since >= settings.AlertAfter)
            {
                texts.Add(AlertText(episode));
                episode.Alerted = true;
            }
        }
        // An episode is resolved after two observations in a row without
        // it; only an alerted episode announces that.
        foreach (var episode in state.Episodes.ToList())
        {
            var stillFailing = active.Any(item => item.Kind == episode.Kind && item.Target == episode.Target);
            // While everything is down, site episodes are frozen: they neither count as ok nor
            // resolve.
            if (stillFailing || allDown && episode.Kind == "site") continue;
            // BackLocal records the first clean observation, so an outage seen at 10:00 with clean
            // runs at 10:06 and 10:07 reports 10:06 as its end.
            if (episode.OkStreak == 0) episode.BackLocal = observation.Local;
            episode.OkStreak++;
            if (episode.OkStreak < 2) continue;
            if (episode.Alerted) texts.Add(ResolvedText(episode));
            // An episode that never alerted is dropped silently.
            state.Episodes.Remove(episode);
        }
        return texts;
    }

    public IReadOnlyDictionary<string, object?> Status()
    {
        // The snapshot of the last run uses sorted keys so the output has a stable order;
        // texts_24h counts stamps as of the last delivery's pruning.
        var status = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["targets"] = LastResults,
            ["link_ok"] = LastLinkOk,
            ["internet_ok"] = LastInternetOk,
            ["episodes"] = state.Episodes.Select(episode => new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["kind"] = episode.Kind,
                    ["target"] = episode.Target,
                    ["since"] = episode.Since.ToString("o", CultureInfo.InvariantCulture),
                    ["detail"] = episode.Detail,
                    ["alerted"] = episode.Alerted,
                })
                .ToArray(),
            ["texts_pending"] = state.Outbox.Count,
            ["texts_24h"] = state.Sent.Count,
            ["last_text_utc"] = state.LastTextUtc?.ToString("o", CultureInfo.InvariantCulture),
            ["last_text_error"] = state.LastTextError,
            ["texting"] = this.texts is not null,
        };
        return status;
    }

    /// <summary>
    /// A site text names the host and says the watched server itself answers, while the unreachable
    /// text names the server and notes that its own alerts are cut off.
    /// </summary>
    private string AlertText(Episode episode) => episode.Kind != "unreachable"
        ? string.Create(CultureInfo.InvariantCulture,
            $"{AlertPrefix}{Host(episode.Target!)} isn't answering ({episode.Detail}) since {Clock(episode.SinceLocal)}, checked from {settings.WatcherName}; {settings.Name} itself is reachable.")
        : string.Create(CultureInfo.InvariantCulture,
            $"{AlertPrefix}{settings.Name} isn't answering ({episode.Detail}) since {Clock(episode.SinceLocal)}, checked from {settings.WatcherName}; the internet there works. Its own alerts can't reach you until it's back.");

    private string ResolvedText(Episode episode) => episode.Kind != "unreachable"
        ? string.Create(CultureInfo.InvariantCulture,
            $"{ResolvedPrefix}{Host(episode.Target!)} is answering again (out from {Clock(episode.SinceLocal)} to {Clock(episode.BackLocal ?? episode.SinceLocal)}).")
        : string.Create(CultureInfo.InvariantCulture,
            $"{ResolvedPrefix}{settings.Name} is answering again (out from {Clock(episode.SinceLocal)} to {Clock(episode.BackLocal ?? episode.SinceLocal)}, checked from {settings.WatcherName}).");

    /// <summary>
    /// Renders 14:05 as "2:05 PM".
    /// </summary>
    private static string Clock(DateTime local) => local.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// An absolute URL is reduced to its host; any other target is shown as given.
    /// </summary>
    private static string Host(string target) =>
        Uri.TryCreate(target, UriKind.Absolute, out var uri) ? uri.Host : target ?? "a watched address";

    private async Task DeliverAsync(DateTimeOffset now, CancellationToken token)
    {
        List<OutboxText> pending;
        lock (gate)
        {
            // Pruning here keeps Sent a rolling one-day window for the limit check below.
            state.Sent.RemoveAll(stamp => now - stamp > TimeSpan.FromDays(1));
            // Sending works from a copy so the lock is not held across network calls.
            pending = state.Outbox.ToList();
        }
        foreach (var text in pending)
        {
            string? attempt;
            if (texts is null) attempt = "failed:NO_TEXT_SETTINGS";
            else if (now - text.CreatedAt > GiveUpAfter) attempt = "failed:GAVE_UP";
            else if (state.Sent.Count >= DailyTextLimit) attempt = "failed:DAILY_LIMIT";
            else attempt = await texts.SendAsync(text.Body, token).ConfigureAwait(false);

            lock (gate)
            {
                // Each text leaves the outbox before its outcome is recorded, so it never ends up
                // listed twice.
                state.Outbox.Remove(text);
                if (attempt == "sent")
                {
                    state.Sent.Add(now);
                    state.LastTextUtc = now;
                    state.LastTextError = null;
                }
                else if (attempt == "retry")
                {
                    // A retry goes to the end of the outbox for the next run and keeps its
                    // CreatedAt, so GiveUpAfter still ends it.
                    state.Outbox.Add(text with { Attempts = text.Attempts + 1 });
                }
                else
                {
                    // Any other result, null included, is stored as the last error and the text is
                    // dropped.
                    state.LastTextError = attempt;
                }
                // Saving after each text keeps the file in step with what has already been sent.
                Save();
            }
        }
    }

    private void Save()
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(state, StateJson);
        // Writing a temporary file and moving it over the old one means an interrupted write
        // leaves the previous state file in place.
        File.WriteAllBytes(path + ".tmp", data);
        File.Move(path + ".tmp", path, true);
    }

    private static readonly JsonSerializerOptions StateJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private static WatchState Load(string path)
    {
        try
        {
            // A missing or unreadable file, bad JSON or a literal null all start from empty state.
            return JsonSerializer.Deserialize<WatchState>(File.ReadAllBytes(path), StateJson) ?? new WatchState();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return new WatchState();
        }
    }

    /// <summary>
    /// At gives the UTC time used to measure elapsed time, Local gives the wall-clock time shown in
    /// texts, and Failures maps each failed target to its problem.
    /// </summary>
    public sealed record Observation(
        DateTimeOffset At,
        DateTime Local,
        IReadOnlyDictionary<string, string> Failures,
        bool? LinkOk,
        bool InternetOk);

    /// <summary>
    /// Kind is "site" or "unreachable", and OkStreak counts consecutive observations without this
    /// failure.
    /// </summary>
    public sealed class Episode
    {
        public string Kind { get; set; } = "site";
        public string? Target { get; set; }
        public DateTimeOffset Since { get; set; }
        public DateTime SinceLocal { get; set; }
        public string Detail { get; set; } = "";
        public DateTime? BackLocal { get; set; }
        public bool Alerted { get; set; }
        public int OkStreak { get; set; }
    }

    /// <summary>
    /// CreatedAt drives the give-up age; Attempts counts retries.
    /// </summary>
    public sealed record OutboxText(string Body, DateTimeOffset CreatedAt, int Attempts);

    public sealed class WatchState
    {
        public List<Episode> Episodes { get; set; } = [];
        public List<OutboxText> Outbox { get; set; } = [];
        public List<DateTimeOffset> Sent { get; set; } = [];
        public DateTimeOffset? LastTextUtc { get; set; }
        public string? LastTextError { get; set; }
    }

    public sealed class HttpProbe : IProbe
    {
        /// <summary>
        /// One shared client reuses connections, and the two-minute pool lifetime makes it
        /// reconnect often enough to pick up address changes.
        /// </summary>
        private static readonly HttpClient Client = new(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        })
        { Timeout = TimeSpan.FromSeconds(20) };

        public async Task<string?> CheckAsync(string url, CancellationToken token)
        {
            try
            {
                // Reading only headers avoids downloading bodies, since only the status code
                // matters.
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // Only 5xx codes count as down; a 4xx reply still shows that the server answers.
                return status >= 500 ? "HTTP " + status.ToString(CultureInfo.InvariantCulture) : null;
            }
            catch (TaskCanceledException) when (!token.IsCancellationRequested)
            {
                // A cancellation the caller did not request is the client's 20-second timeout.
                return "timed out";
            }
            catch (HttpRequestException exception)
            {
                return exception.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "name not found",
                    HttpRequestError.ConnectionError => "no connection",
                    HttpRequestError.SecureConnectionError => "secure connection failed",
                    _ => "request failed",
                };
            }
        }
    }

    /// <summary>
    /// CheckAsync returns null when the address answers, or otherwise a short problem used as the
    /// episode detail.
    /// </summary>
    public interface IProbe
    {
        Task<string?> CheckAsync(string url, CancellationToken token);
    }

    /// <summary>
    /// SendAsync returns "sent" on success and "retry" to keep the text queued; any other value is
    /// recorded as the error.
    /// </summary>
    public interface ITexts
    {
        Task<string?> SendAsync(string body, CancellationToken token);
    }
}
