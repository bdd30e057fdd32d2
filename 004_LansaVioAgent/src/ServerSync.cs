using System.Globalization;
using System.Text.Json;
using LansaVio.Core.Correlation;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Feeds;
using LansaVio.Core.Licensing;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;

namespace LansaVio.Agent;

// Keeps the agent's link with its server current. Once the link is up the
// agent syncs on its own every few minutes while the daemon runs. A callback
// signal that differs from the one the last sync saw brings the next sync
// forward.
//
// State file (server-sync.json): schema, last_ok_utc, last_error, syncs,
// license_id, license_outcome, server_list_version.
/// <summary>Syncs the agent's control with its LansaVio server.</summary>
public sealed partial class ServerSync
{
    public const int DefaultMinutes = 5;
    public const int MinMinutes = 1;
    public const int MaxMinutes = 60;
    public const string StateFileName = "server-sync.json";
    public const string StateSchema = "lansavio.server-sync.v1";

    private const string DefaultVendorKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n";

    /// <summary>The shortest time after the last attempt before a changed callback signal starts a sync.</summary>
    public static readonly TimeSpan SignalGap = TimeSpan.FromSeconds(30);
    /// <summary>How long the agent waits after the server answered 404 before asking again.</summary>
    public static readonly TimeSpan NotOfferedWait = TimeSpan.FromHours(1);

    /// <summary>One sync round-trip, replaced in tests.</summary>
    public delegate Task<SensorSyncResult> SyncCall(
        CorrelationTls tls, SensorSyncRequest have, CancellationToken token);

    private static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
    };

    private readonly string statePath;
    private readonly string stateDirectory;
    private readonly string licenseFile;
    private readonly string vendorKeyPem;
    private readonly ServerAddresses? addresses;
    private readonly AgentLog? log;
    private readonly TimeProvider time;
    private readonly SyncCall sync;
    private readonly Func<double> random;
    /// <summary>
    /// gate guards the sync fields shared with the statistics thread; fileGate only serialises
    /// writes of the state file, so a slow disk never holds up readers of gate.
    /// </summary>
    private readonly object gate = new();
    private readonly object fileGate = new();
    private Task? running;
    private DateTimeOffset? nextAttempt;
    private DateTimeOffset? lastAttempt;
    private DateTimeOffset? lastOk;
    private string? lastError;
    private int failures;
    private long syncs;
    // The rung the server currently sets the agent's response to.
    private volatile SessionLockPolicy? sessionLock;
    // When the server said the open quarantine's window closes, and whether
    // the agent has stopped its responses since.
    private DateTimeOffset? quarantineUntil;
    private volatile bool quarantineReleased;
    // Set when the server answered the last sync with 404.
    private bool notOffered;
    private volatile IReadOnlyCollection<string> fleetAddresses = [];
    // The callback signal the last sync saw, and the list version the server
    // last reported.
    private string? serverSignal;
    private long? serverListVersion;
    private string? licenseId;
    private string? licenseOutcome;
    private DateTimeOffset? serverTime;
    private double? clockOffsetSeconds;

    public ServerSync(
        CorrelationSettings settings,
        string stateDirectory,
        int minutes,
        AgentLog? log,
        ServerAddresses? addresses,
        string licenseFile,
        string? vendorKeyPem = null,
        TimeProvider? time = null,
        SyncCall? sync = null,
        Func<double>? random = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        ArgumentNullException.ThrowIfNull(licenseFile);
        // The schedule is bounded to one to sixty minutes; anything else throws before any state
        // is read.
        if (minutes is < MinMinutes or > MaxMinutes)
            throw new ArgumentOutOfRangeException(nameof(minutes), "between 1 and 60");
        Interval = TimeSpan.FromMinutes(minutes);
        this.stateDirectory = stateDirectory;
        this.licenseFile = licenseFile;
        // A null key falls back to the built-in one; an explicit empty key turns off licence
        // verification in Holding and Offer.
        this.vendorKeyPem = vendorKeyPem ?? DefaultVendorKeyPem;
        this.addresses = addresses;
        this.log = log;
        this.time = time ?? TimeProvider.System;
        this.sync = sync
            ?? ((tls, have, token) => SensorSync.SyncAsync(
                settings, tls, have, Program.UserAgent, token));
        this.random = random ?? Random.Shared.NextDouble;
        // The directory must exist before LoadState and SaveState touch the state file in it.
        Directory.CreateDirectory(stateDirectory);
        this.statePath = Path.Combine(stateDirectory, StateFileName);
        LoadState();
    }

    public TimeSpan Interval { get; }

    /// <summary>The session response the server set, or null until one has said.</summary>
    public SessionLockPolicy? SessionLock => sessionLock;

    /// <summary>The upstream relay's public addresses, or empty until one is relayed.</summary>
    public IReadOnlyCollection<string> FleetAddresses => fleetAddresses;

    /// <summary>When the server said it stops holding the responses it asks for.</summary>
    public DateTimeOffset? QuarantineUntil => quarantineUntil;

    /// <summary>True once the agent has stopped its responses because that time passed.</summary>
    public bool QuarantineReleased => quarantineReleased;

    /// <summary>
    /// Waits for a sync in flight, then syncs once within the limit. Returns
    /// the session response the server set, or null when the sync failed or
    /// ran out of time.
    /// </summary>
    public async Task<SessionLockPolicy?> ConfirmSessionLockAsync(
        CorrelationTls tls, TimeSpan limit, CancellationToken token)
    {
        // Waiting first lets a sync already in flight finish, so this call does not return a rung
        // that sync is about to replace.
        Wait(limit);
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        bounded.CancelAfter(limit);
        try
        {
            // A sync that succeeded but finished after the limit still yields null, so the caller
            // only sees a rung confirmed in time.
            return await SyncNowAsync(tls, bounded.Token).ConfigureAwait(false)
                && !bounded.IsCancellationRequested
                    ? sessionLock
                    : null;
        }
        catch (OperationCanceledException)
        when (!token.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The signed community threat lists this agent holds.</summary>
    /// <remarks>
    /// Offered on every sync, so the server knows which version the agent holds.
    /// </remarks>
    public ThreatFeeds? PublicLists { get; init; }

    /// <summary>How long the link may stay silent before the agent says so. Three schedules deep, at least 30 minutes.</summary>
    public TimeSpan StaleAfter => StaleAfterFor(Interval);

    /// <summary>
    /// Three intervals, floored at 30 minutes: 5 minutes gives 30, 20 minutes gives 60.
    /// </summary>
    public static TimeSpan StaleAfterFor(TimeSpan interval) =>
        interval * 3 < TimeSpan.FromMinutes(30) ? TimeSpan.FromMinutes(30) : interval * 3;

    public DateTimeOffset? LastOkUtc
    {
        get { lock (gate) return lastOk; }
    }

    public DateTimeOffset? NextAttemptUtc
    {
        get { lock (gate) return nextAttempt; }
    }

    public string? LastError
    {
        get { lock (gate) return lastError; }
    }

    /// <summary>
    /// Starts a sync when one is due: by the schedule, or when the callback
    /// signal differs from the one the last sync saw. At most one runs at a time.
    /// </summary>
    public void Tick(CorrelationTls tls, string? signal, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(tls);
        lock (gate)
        {
            // A sync still running blocks any new start, whether it was due by schedule or by
            // signal.
            if (running is { IsCompleted: false })
                return;
            // With no next attempt recorded, as on a fresh start, a sync is always due.
            var due = nextAttempt is not { } at || now >= at;
            // A changed signal only brings a sync forward while the link is healthy: no failures,
            // no 404, a signal seen before, and at least SignalGap since the last attempt. A
            // back-off or a 404 wait is never cut short by it.
            if (!due && failures == 0 && !notOffered
                && signal is not null && serverSignal is not null
                && !string.Equals(signal, serverSignal, StringComparison.Ordinal)
                && (lastAttempt is not { } by || now - by >= SignalGap))
                due = true;
            if (!due)
                return;
            // The task is stored under the gate, so two ticks racing here cannot both start a
            // sync.
            running = Task.Run(() => SyncNowAsync(tls, token));
        }
    }

    /// <summary>Waits up to the limit for a sync in flight.</summary>
    public void Wait(TimeSpan limit)
    {
        Task? task;
        lock (gate) task = running;
        try { task?.Wait(limit); }
        catch (AggregateException) { }
    }

    public async Task<bool> SyncNowAsync(CorrelationTls tls, CancellationToken token)
    {
        var started = time.GetUtcNow();
        // The request is built before the gate is taken, because reading and verifying licence
        // files can be slow.
        var request = Holding(started);
        lock (gate)
        {
            // Clearing the 404 flag at the start means Status no longer reports not_offered once a
            // retry is under way.
            notOffered = false;
            lastAttempt = started;
        }
        SensorSyncResult result;
        try
        {
            result = await sync(tls, request, token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Every failure, cancellation included, goes through Fail, which sets back-off and
            // saves state; the caller only sees false.
            Fail(time.GetUtcNow(), exception);
            return false;
        }

        // The licence is handled before the gate block so its file work runs outside the lock.
        if (result.License is not null)
            Offer(result.License, result.LicenseId, time.GetUtcNow());

        var clock = result.ServerTimeUtc is { } received
            ? (DateTimeOffset?)received
            : null;
        var publicLists = PublicLists;
        if (publicLists is not null)
            foreach (var wire in result.PublicLists)
                switch (publicLists.ApplyServer(wire, time.GetUtcNow()))
                {
                    case ThreatFeedResult.Applied applied:
                        log?.Write($"{PublicThreatLists.TierName(applied.Kind)} list {applied.Version} from the LansaVio server (sync)");
                        break;
                    case ThreatFeedResult.Rejected rejected:
                        log?.Write("server-carried threat list refused: " + rejected.Reason);
                        break;
                }
        // Back-off, the clock reading, and the list versions are all shared with
        // the statistics thread under the same gate.
        lock (gate)
        {
            // Back-off is measured from when the sync started, not when it ended, and jittered so
            // agents do not sync in step.
            nextAttempt = started + Jittered(Interval);
            failures = 0;
            lastError = null;
            lastOk = started;
            syncs++;
            // Only a signal that passes IsSignal replaces the stored one; otherwise the previous
            // signal is kept for comparison in Tick.
            if (SensorSync.IsSignal(result.Signal))
                serverSignal = result.Signal;
            serverListVersion = result.ListVersion;
            // A sync that names no rung keeps the one the last sync set.
            if (result.SessionLock is not null)
                sessionLock = result.SessionLock;
            // A server that has not said asks as it did; one that said keeps
            // asking until the window it set closes, then stops.
            quarantineUntil = result.QuarantineUntil ?? quarantineUntil;
            if (clock is not null)
            {
                serverTime = clock;
                // Positive when the server's clock is ahead: a server reading of 12:00:05 against
                // a start of 12:00:00 gives 5 seconds. Network delay is included.
                clockOffsetSeconds = (clock.Value - started).TotalSeconds;
            }
        }
        SaveState();
        // Asked last, so every field and list above is already current.
        ApplyServerControl(result, started);
        return true;
    }

    /// <summary>The sync state as a set of named values.</summary>
    public IReadOnlyDictionary<string, Object?> Status()
    {
        var current = time.GetUtcNow();
        lock (gate)
        {
            // Both halves test the same thing: a task that exists and has not completed.
            var running = this.running is { IsCompleted: false }
                || (this.running is not null && !this.running.IsCompleted);
            var state =
                running ? "syncing"
                : notOffered ? "not_offered"
                : failures > 0 ? "failing"
                : lastOk is null ? "starting"
                : current - lastOk.Value > StaleAfter ? "stale"
                : "ok";
            return new SortedDictionary<string, Object?>(StringComparer.Ordinal)
            {
                ["state"] = state,
                ["interval_minutes"] = (int)Interval.TotalMinutes,
                ["last_ok_utc"] = Iso(lastOk),
                ["last_attempt_utc"] = Iso(lastAttempt),
                ["last_error"] = lastError,
                ["failures"] = failures,
                ["syncs"] = syncs,
                ["next_utc"] = Iso(nextAttempt ?? current),
                ["list_version"] = addresses?.Version,
                ["list_id"] = addresses?.ListId,
                ["server_list_version"] = serverListVersion,
                ["license_id"] = licenseId,
                ["license_outcome"] = licenseOutcome,
                ["server_time_utc"] = Iso(serverTime),
                ["clock_offset_seconds"] = clockOffsetSeconds,
                ["stale_after_minutes"] = (int)StaleAfter.TotalMinutes,
            };
        }
    }

    /// <summary>
    /// What the agent holds, for the server to compare: the list it has and the
    /// issue time of the newest licence among its licence files that verifies.
    /// </summary>
    private SensorSyncRequest Holding(DateTimeOffset now)
    {
        DateTimeOffset? issued = null;
        // With no vendor key nothing is verified, so no issue time is sent.
        if (vendorKeyPem.Length > 0)
            foreach (var candidate in AgentLicense.Files(licenseFile, stateDirectory))
            {
                var license = LicenseVerifier.Verify(candidate, vendorKeyPem, now).License;
                // Among licences that verify, the latest issue time wins; files that fail
                // verification are skipped.
                if (license is not null && (issued is not { } before || license.Issued > before))
                    issued = license.Issued;
            }
        string? id;
        lock (gate) id = licenseId;
        return new()
        {
            WantsList = addresses is not null,
            ListVersion = addresses?.Version,
            ListId = addresses?.ListId,
            LicenseId = id,
            LicenseIssued = issued,
            PublicLists = PublicLists?.HeldForSync(),
        };
    }

    private void Offer(string offered, string? serverLicenseId, DateTimeOffset now)
    {
        // The offer is verified separately from adoption so its own id can be recorded when
        // installed.
        var license = vendorKeyPem.Length == 0
            ? null
            : LicenseVerifier.VerifyContent(
                System.Text.Encoding.UTF8.GetBytes(offered), vendorKeyPem, now).License;
        var outcome = AgentLicense.Adopt(licenseFile, stateDirectory, offered, vendorKeyPem, now);
        if (outcome.Outcome != LicenseAdoption.NotNewer)
            log?.Write("licence from the LansaVio server (sync): " + outcome);
        // An offer that verifies names the agent only once it is installed;
        // one that does not verify leaves the server's own id.
        var adopted = outcome.Outcome
            is LicenseAdoption.Saved
            || license is null;
        lock (gate)
        {
            licenseOutcome = outcome.Wire;
            if (adopted)
                licenseId = license?.Id ?? serverLicenseId;
        }
    }

    private void Fail(DateTimeOffset now, Exception exception)
    {
        // The message is capped at 300 characters of safe text before it is stored, logged or
        // saved.
        var message = TextRules.SafeText(exception.Message, 300);
        var messageChanged = false;
        TimeSpan wait;
        lock (gate)
        {
            // Comparing with the last stored error means a repeat of the same message is not
            // logged again.
            messageChanged = !string.Equals(lastError, message, StringComparison.Ordinal);
            failures++;
            lastError = message;
            notOffered = exception is SensorSyncException { Status: 404 };
            wait = notOffered ? NotOfferedWait : Jittered(Interval);
            // A server's Retry-After only lengthens the wait, never shortens it, and is capped at
            // one hour: 90 minutes asked gives 60.
            if (exception is SensorSyncException { RetryAfter: { } asked } && asked > wait)
                wait = asked < TimeSpan.FromHours(1) ? asked : TimeSpan.FromHours(1);
            nextAttempt = now + wait;
        }
        SaveState();
        // A 404 drops what the relay sent.
        if (exception is SensorSyncException { Status: 404 })
            PublicLists?.ApplyRelay(null);
        // Logs once when the failure changes, not on every failed sync.
        if (messageChanged)
            log?.Write("sync with the LansaVio server failed (next try " + Iso(NextAttemptUtc) + "): " + message);
    }

    /// <summary>
    /// Spreads the interval over 80 to 120 percent: with 5 minutes and a draw of 0.5 the wait is
    /// exactly 5 minutes. Out-of-range draws are clamped.
    /// </summary>
    private TimeSpan Jittered(TimeSpan interval) =>
        interval * (0.8 + (0.4 * Math.Clamp(random(), 0, 1)));

    // Written to a temporary file, then renamed over the old one.
    private void SaveState()
    {
        SortedDictionary<string, Object?> document;
        lock (gate)
        {
            document = new SortedDictionary<string, Object?>(StringComparer.Ordinal)
            {
                ["schema"] = StateSchema,
                ["last_ok_utc"] = Iso(lastOk),
                ["last_error"] = lastError,
                ["syncs"] = syncs,
                ["license_id"] = licenseId,
                ["license_outcome"] = licenseOutcome,
                ["server_list_version"] = serverListVersion,
            };
        }
        lock (fileGate)
        {
            try
            {
                var temp = statePath + ".tmp";
                // Writing to a temporary file and renaming over the old one means a reader never
                // sees a half-written state file.
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(document, Compact));
                File.Move(temp, statePath, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log?.Write("sync state not written: " + exception.GetType().Name);
            }
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static DateTimeOffset? Time(JsonElement root, string name) =>
        Text(root, name) is { } text
            ? DateTimeOffset.Parse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
            : null;

    private static string? Iso(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
