using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using LansaVio.Core.Correlation;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Protocol;
using LansaVio.Core.Upgrade;

namespace LansaVio.Agent;

/// <summary>
/// Renews the sensor's client certificate before it runs out. A renewal is due within the configured number of days of the
/// certificate's expiry, clipped to a third of its validity, or at once when the certificate carries upgrade identity.
/// <para>
/// Failed attempts back off, only one renewal runs at a time on this machine, and the state of the attempts is kept in a file
/// in the state directory.
/// </para>
/// </summary>
public sealed partial class CertificateRenewer
{
    /// <summary>The default number of days before expiry at which a renewal becomes due. Zero turns renewal off.</summary>
    public const int DefaultRenewBeforeDays = 30;

    /// <summary>The state file's fixed name, beside the journal.</summary>
    public const string StateFileName = "certificate-renewal.json";

    /// <summary>The lock taken around a renewal, so two passes on one machine cannot interleave on the files.</summary>
    public const string LockFileName = "certificate-renewal.lock";

    /// <summary>The schema label of the state file.</summary>
    public const string StateSchema = "lansavio.certificate-renewal.v1";

    /// <summary>The wait after the first failed attempt. It doubles with every failure after that, up to <see cref="MaxBackoff"/>.</summary>
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(5);

    /// <summary>The longest wait between failed attempts.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);

    private readonly CorrelationSettings settings;
    private readonly string statePath;
    private readonly string lockPath;
    private readonly AgentLog? log;
    private readonly TimeProvider time;
    private readonly RenewCall renew;
    private readonly object gate = new();

    // The working state, under the gate. A renewal runs on its own task and the housekeeping timer reads this.
    private Task? running;
    private DateTimeOffset? lastRenewal, lastAttempt, nextAttempt;
    private string? lastError;
    private int failures;
    private long renewals;
    private DateTimeOffset? notBefore, notAfter;

    // The certificate file's last-write time and length when it was last loaded.
    private (DateTime Written, long Length)? seenFile;

    // Set while the certificate in use carries upgrade identity, which makes a renewal due at once.
    private bool upgradePending;

    public CertificateRenewer(
        CorrelationSettings settings,
        string stateDirectory,
        int renewBeforeDays,
        AgentLog? log,
        TimeProvider? time = null,
        RenewCall? renew = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        // Zero is allowed and turns renewal off. Anything outside 0 to 365 is rejected before any
        // field or file is touched.
        if (renewBeforeDays is < 0 or > 365)
        {
            throw new ArgumentOutOfRangeException(nameof(renewBeforeDays), "between 0 and 365");
        }

        this.settings = settings;
        this.RenewBeforeDays = renewBeforeDays;
        this.log = log;
        this.time = time ?? TimeProvider.System;
        // The default call captures the settings passed here and the agent's user agent. A test
        // passes its own so nothing goes out on the wire.
        this.renew = renew ?? new RenewCall((tls, key, token) => CertificateRenewal.RenewAsync(settings, tls, key, Program.UserAgent, token));
        // The directory must exist before the state and lock files under it are opened.
        Directory.CreateDirectory(stateDirectory);
        this.statePath = Path.Combine(stateDirectory, StateFileName);
        this.lockPath = Path.Combine(stateDirectory, LockFileName);
        // Runs last, once every field it may read or set has been assigned.
        LoadState();
    }

    /// <summary>How many days before expiry a renewal becomes due; zero turns renewal off.</summary>
    public int RenewBeforeDays { get; }

    /// <summary>Offered a renewal's license before it is installed.</summary>
    public Action<string>? LicenseOffered { get; init; }

    /// <summary>The day the certificate currently held runs out, <c>null</c> until one has been looked at.</summary>
    public DateTimeOffset? CertificateNotAfter
    {
        get
        {
            lock (this.gate)
            {
                return this.notAfter;
            }
        }
    }

    /// <summary>When the certificate last renewed here.</summary>
    public DateTimeOffset? LastRenewalUtc
    {
        get
        {
            lock (this.gate)
            {
                return this.lastRenewal;
            }
        }
    }

    /// <summary>The last failure, overwritten by the next one and cleared by the next success.</summary>
    public string? LastError
    {
        get
        {
            lock (this.gate)
            {
                return this.lastError;
            }
        }
    }

    /// <summary>When the next attempt may run, past a failure's backoff.</summary>
    public DateTimeOffset? NextAttemptUtc
    {
        get
        {
            lock (this.gate)
            {
                return this.nextAttempt;
            }
        }
    }

    /// <summary>The failures since the last success.</summary>
    public int Failures
    {
        get
        {
            lock (this.gate)
            {
                return this.failures;
            }
        }
    }

    /// <summary>
    /// Put an interrupted swap back before anything else looks at the files, and log it when there was one to find.
    /// </summary>
    public static CertificateSwapRecovery Recover(CorrelationSettings settings, AgentLog? log = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only an outcome other than None is logged. The result is returned either way.
        var result = CertificateFiles.Recover(settings.TlsCertFile, settings.TlsKeyFile);
        if (result != CertificateSwapRecovery.None)
        {
            log?.Write("certificate swap interrupted earlier: " + result.ToString().ToLowerInvariant());
        }

        return result;
    }

    /// <summary>
    /// Whether a renewal is due now: the certificate is within <paramref name="renewBeforeDays"/> of its expiry, the window being
    /// clipped to a third of its validity. Zero days is never due.
    /// </summary>
    public static bool IsDue(DateTimeOffset notBefore, DateTimeOffset notAfter, DateTimeOffset now, int renewBeforeDays)
    {
        if (renewBeforeDays <= 0)
        {
            return false;
        }
    
        // Clipped to a third of the validity at most.
        var window = TimeSpan.FromDays(renewBeforeDays);
        // The window is clipped to a third of the validity. A 90-day certificate with 30 days
        // configured gets 30 days, but a 30-day certificate gets 10. When notAfter is not after
        // notBefore, the window is zero or negative, so the certificate is due only from its
        // expiry on.
        var thirdOfValidity = (notAfter - notBefore) / 3;
        if (window > thirdOfValidity)
        {
            window = thirdOfValidity;
        }
    
        // The boundary itself counts as due. An expired certificate gives a negative remainder and
        // is always due.
        return notAfter - now <= window;
    }

    /// <summary>The wait after the given number of consecutive failures, capped.</summary>
    public static TimeSpan Backoff(int failures)
    {
        // FirstBackoff times 2^(failures-1): 1 failure waits 5 min, 3 wait 20, 7 wait 320. From 8
        // on it is capped at 6 h. Zero or negative failures also give 5 min.
        var wait = FirstBackoff;
        // The loop stops once the cap is reached, so a huge failure count neither loops long nor
        // overflows.
        for (var i = 1; i < failures && wait < MaxBackoff; i++)
        {
            wait += wait;
        }

        return wait < MaxBackoff ? wait : MaxBackoff;
    }

    /// <summary>
    /// Called from the sensor's housekeeping timer with <paramref name="tls"/> the sensor's own. When a renewal is due and no
    /// backoff holds it, the attempt is started on its own task, so it never stalls what shares the timer.
    /// </summary>
    public void Tick(CorrelationTls tls, DateTimeOffset now, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(tls);
        lock (this.gate)
        {
            // While an attempt runs, nothing is refreshed, not even the dates that Status reads.
            if (this.running is { IsCompleted: false })
            {
                return;
            }
        }
    
        // The reload check runs before tls.Certificate is read, so the dates below are taken after
        // it.
        this.ReloadIfChanged(tls);
        var current = tls.Certificate;
        // X509Certificate2 dates are local DateTime values. They are converted to UTC before being
        // given a zero offset.
        var holdsSince = new DateTimeOffset(current.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var holdsUntil = new DateTimeOffset(current.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        // A certificate with upgrade identity is due at once, whatever its dates.
        var carriesUpgradeIdentity = AegisUpgrade.CarriesAegisIdentity(current);
        lock (this.gate)
        {
            this.notBefore = holdsSince;
            this.notAfter = holdsUntil;
            this.upgradePending = carriesUpgradeIdentity;
            if (!carriesUpgradeIdentity && !IsDue(holdsSince, holdsUntil, now, this.RenewBeforeDays))
            {
                return;
            }

            // The backoff holds back every attempt, including one made due by upgrade identity.
            if (this.nextAttempt is { } after && now < after)
            {
                return;
            }

            // CancellationToken.None makes sure the task starts even when the token is already
            // cancelled. The token only reaches the renewal itself.
            this.running = Task.Run(() => this.RenewNowAsync(tls, token), CancellationToken.None);
        }
    }

    /// <summary>
    /// Wait up to <paramref name="limit"/> for an attempt that is running, for the handlers that need its outcome.
    /// </summary>
    public void Wait(TimeSpan limit)
    {
        Task? attempt;
        lock (this.gate)
        {
            attempt = this.running;
        }

        try
        {
            // A timeout is not an error here. Wait returns false and the caller reads the state as
            // it stands.
            attempt?.Wait(limit);
        }
        catch (AggregateException)
        {
            // The failure is already in LastError, and a wait that gave up is reported as the one it is.
        }
    }

    /// <summary>
    /// One renewal at a time across every process on this machine: the housekeeping timer's and an operator's command.
    /// </summary>
    private FileStream AcquireLock()
    {
        // FileShare.None makes a second open, from this or another process, fail for as long as
        // the returned stream stays open.
        var options = new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            // UnixCreateMode only applies when the open creates the file, and then only the owner
            // can read or write it.
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        }

        try
        {
            return new FileStream(this.lockPath, options);
        }
        catch (IOException e)
        {
            // Every IOException from the open is reported as a concurrent renewal.
            throw new CertificateRenewalException("another renewal of this sensor's certificate is running", e);
        }
    }

    /// <summary>The certificate file's last-write time and length, the two that change when the file is replaced.</summary>
    private (DateTime Written, long Length)? Stamp()
    {
        var file = new FileInfo(this.settings.TlsCertFile);
        // Null when the file is missing.
        return file.Exists ? (file.LastWriteTimeUtc, file.Length) : null;
    }

    /// <summary>Write the attempt state to the state file, through a temporary file that replaces it.</summary>
    private void SaveState()
    {
        Dictionary<string, object?> document;
        lock (this.gate)
        {
            // The snapshot is taken under the gate and the disk write happens outside it, so the
            // properties and Status never wait on I/O.
            document = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["schema"] = StateSchema,
                ["last_renewal_utc"] = Iso(this.lastRenewal),
                ["last_attempt_utc"] = Iso(this.lastAttempt),
                ["next_attempt_utc"] = Iso(this.nextAttempt),
                ["last_error"] = this.lastError,
                ["failures"] = this.failures,
                ["renewals"] = this.renewals,
            };
        }

        // The whole document goes to a .tmp file first and is then moved over the state file. A
        // failure while writing touches only the .tmp.
        var temporaryPath = this.statePath + ".tmp";
        File.WriteAllBytes(temporaryPath, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(document, Compact));
        File.Move(temporaryPath, this.statePath, overwrite: true);
    }

    private static DateTimeOffset? Time(System.Text.Json.JsonElement root, string name)
    {
        // A missing or non-string property gives null. A string that does not parse throws. A
        // timestamp without an offset is read as UTC.
        return !root.TryGetProperty(name, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String
            ? null
            : DateTimeOffset.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal);
    }

    private static string? Iso(DateTimeOffset? value)
    {
        // Second precision in UTC, fractions dropped: 09:15:42.7 +02:00 is written as 07:15:42Z.
        // Null stays null.
        return value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The state for <c>sensor status</c>, sorted so consecutive runs read the same.</summary>
    public IReadOnlyDictionary<string, object?> Status()
    {
        var now = this.time.GetUtcNow();
        lock (this.gate)
        {
            string state;
            // The order sets precedence: off over renewing, renewing over expired, and expired
            // over due.
            if (this.RenewBeforeDays == 0)
            {
                state = "off";
            }
            else if (this.running is { IsCompleted: false })
            {
                state = "renewing";
            }
            else if (this.notAfter is { } end && now >= end)
            {
                state = "expired";
            }
            else
            {
                state = this.upgradePending
                    ? "due"
                    : this.notBefore is { } start && this.notAfter is { } expiry && IsDue(start, expiry, now, this.RenewBeforeDays)
                        ? "due"
                        : "ok";
            }

            // The ordinal SortedDictionary keeps the key order fixed in the serialized output.
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["state"] = state,
                ["certificate_not_after"] = Iso(this.notAfter),
                ["renew_before_days"] = this.RenewBeforeDays,
                ["last_renewal_utc"] = Iso(this.lastRenewal),
                ["last_attempt_utc"] = Iso(this.lastAttempt),
                ["last_renewal_error"] = this.lastError,
                ["failures"] = this.failures,
                ["next_attempt_utc"] = Iso(this.nextAttempt),
                ["renewals"] = this.renewals,
            };
        }
    }

    /// <summary>The <c>sensor renew</c> command: a fresh certificate for the sensor that holds the files.</summary>
    public static async Task<int> RunCommandAsync(AgentConfiguration configuration, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(output);
        var settings = configuration.Correlation
            ?? throw new ArgumentException("renew needs a correlation section: a local-only sensor has no certificate");
        var log = new AgentLog(configuration.StateDirectory);
        // An interrupted swap is repaired before the pair is loaded below.
        Recover(settings, log);
        using var tls = CorrelationTls.Load(settings.TlsCaFile, settings.TlsCertFile, settings.TlsKeyFile);
        var renewer = new CertificateRenewer(settings, configuration.StateDirectory, configuration.RenewCertificateDays, log)
        {
            LicenseOffered = AgentLicense.Receiver(configuration, log),
        };
        // Called directly rather than through Tick, so Tick's due and backoff checks do not gate
        // the command.
        var renewed = await renewer.RenewNowAsync(tls, CancellationToken.None).ConfigureAwait(false);
        var status = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["renewed"] = renewed,
            ["sensor_id"] = settings.SensorId,
            ["certificate"] = settings.TlsCertFile,
            ["key"] = settings.TlsKeyFile,
            ["next"] = renewed
                ? "the running sensor loads the new pair at its next cycle; the old one stays accepted by the server for its overlap"
                : "the working certificate is unchanged",
        };
        // None of these keys collides with the five set above, so nothing here overwrites them.
        foreach (var (key, value) in renewer.Status())
        {
            status[key] = value;
        }

        await output.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(status)).ConfigureAwait(false);
        // The exit code is 0 only when a new certificate was obtained.
        return renewed ? 0 : 1;
    }

    /// <summary>The request a certificate is renewed by, replaceable so that a test does not go out on the wire.</summary>
    public delegate Task<RenewedCertificate> RenewCall(
        CorrelationTls tls, AsymmetricAlgorithm newKey, CancellationToken token);

    private static readonly System.Text.Json.JsonSerializerOptions Compact = new() { WriteIndented = false };
}
