using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;

namespace LansaVio.Agent;

/// <summary>
/// Enrolls the sensor with the server from its service. <c>lansavio-agent enroll --defer</c> writes a
/// request file into the state directory; the service reads it, asks the server with a back-off
/// between attempts, saves the certificate, the key and the link, and restarts with them. A request
/// that fails for good is renamed aside and reported once as a finding.
/// </summary>
/// <remarks>
/// The request file holds the one-time code, so it is written through <c>PrivateFiles</c> and deleted
/// once the enrollment is saved. The request's key is kept under <see cref="EnrollingKeySuffix"/>
/// until its answer is on disk, so a retry reuses the same key.
/// </remarks>
public sealed partial class DeferredEnrollment
{
    /// <summary>The message group of the finding about an enrollment that could not complete.</summary>
    public const string FindingCategory = "sensor.enrollment_failed";

    /// <summary>The longest lifetime an enrollment code may have.</summary>
    public static readonly TimeSpan CodeLifetimeLimit = TimeSpan.FromDays(30);

    /// <summary>The wait before the second attempt; the wait doubles from there.</summary>
    public static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(1);

    /// <summary>The longest wait between attempts.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    /// <summary>The waiting request's file name in the state directory.</summary>
    public const string PendingFileName = "pending-enrollment.json";

    /// <summary>The suffix the file is renamed with when the request fails for good.</summary>
    public const string FailedSuffix = ".failed";

    /// <summary>The readable progress next to the request.</summary>
    public const string StatusFileName = "enrollment-status.json";

    /// <summary>The link this sensor saved when it enrolled — written by the service itself.</summary>
    public const string EnrolledFileName = "enrolled-correlation.json";

    /// <summary>The schema identifier of <see cref="PendingFileName"/>.</summary>
    public const string PendingSchema = "lansavio.pending-enrollment.v1";

    /// <summary>The schema identifier of <see cref="StatusFileName"/>.</summary>
    public const string StatusSchema = "lansavio.enrollment-status.v1";

    /// <summary>The schema identifier of <see cref="EnrolledFileName"/>.</summary>
    public const string EnrolledSchema = "lansavio.enrolled-correlation.v1";

    /// <summary>The suffix under which a request's key is kept until its answer is on disk.</summary>
    public const string EnrollingKeySuffix = ".enrolling";

    private static readonly JsonSerializerOptions Compact = new() { WriteIndented = false };

    private readonly AgentConfiguration configuration;
    private readonly AgentLog? log;
    private readonly TimeProvider time;
    private readonly EnrollCall enroll;
    private readonly string pendingPath;
    private readonly string statusPath;
    private readonly string enrolledPath;
    private readonly string privateDirectory;
    private readonly object gate = new();
    private readonly object fileGate = new();
    private Task? running;
    private bool enrolledHere;
    private StatusRecord? status;

    /// <summary>Creates the enrollment around a configuration; the delegate defaults to the real client.</summary>
    public DeferredEnrollment(AgentConfiguration configuration, AgentLog? log, TimeProvider? time = null,
                              EnrollCall? enroll = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        this.configuration = configuration;
        this.log = log;
        this.time = time ?? TimeProvider.System;
        this.enroll = enroll ?? ((request, sensorId, key, token) =>
            new EnrollmentClient(request.Server, request.Fingerprint).EnrollAsync(sensorId, request.Code, key, token));
        pendingPath = Path.Combine(configuration.StateDirectory, PendingFileName);
        statusPath = Path.Combine(configuration.StateDirectory, StatusFileName);
        enrolledPath = Path.Combine(configuration.StateDirectory, EnrolledFileName);
        privateDirectory = PrivateDirectory(configuration.Path);
        status = LoadStatus();
    }

    /// <summary>The waiting request's path — where the enrollment command writes it and the service reads it.</summary>
    public string PendingFile => pendingPath;

    /// <summary>True once this process has enrolled on the server's response; false when the service restarts.</summary>
    public bool Enrolled
    {
        get
        {
            // The flag is read under the same lock as the code that sets it.
            lock (gate) return enrolledHere;
        }
    }

    /// <summary>The directory the server's CA and the certificates are kept in — beside the configuration.</summary>
    public static string PrivateDirectory(string configurationPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configurationPath))!, "private");

    /// <summary>
    /// The directory the sensor's state lives in when its configuration names none: the
    /// <c>state</c> directory beside the configuration, or <c>/var/lib/lansavio-sensor/state</c>
    /// for a configuration in <c>/etc/lansavio-sensor</c> outside Windows.
    /// </summary>
    public static string DefaultStateDirectory(string configurationPath)
    {
        var beside = Path.GetDirectoryName(Path.GetFullPath(configurationPath))!;
        // The system path is used only for this exact configuration directory outside Windows;
        // anywhere else the state directory sits beside the configuration.
        return !OperatingSystem.IsWindows() && beside == "/etc/lansavio-sensor"
            ? "/var/lib/lansavio-sensor/state"
            : Path.Combine(beside, "state");
    }

    /// <summary>
    /// The wait after the given number of attempts: <see cref="FirstBackoff"/>, doubled for each
    /// further attempt, at most <see cref="MaxBackoff"/>.
    /// </summary>
    public static TimeSpan Backoff(int attempts)
    {
        var wait = FirstBackoff;
        // The first attempt keeps FirstBackoff; each further attempt doubles it.
        for (var attempt = 1; attempt < attempts && wait < MaxBackoff; attempt++)
        {
            wait += wait;
        }
        // The loop stops once the wait reaches the limit, so a large attempt count never
        // overflows. For example, 1 attempt waits 1 minute, 3 wait 4 minutes, and 6 would reach 32
        // minutes but are capped at 30.
        return wait < MaxBackoff ? wait : MaxBackoff;
    }

    /// <summary>
    /// True when an attempt's error will not go away by trying again: a damaged request, a wrong
    /// server fingerprint, a rejection (400, 403, 404, 410) or a failure that is not the network's.
    /// </summary>
    public static bool IsPermanent(Exception exception)
    {
        // ReadPending reports a damaged request this way, so a request that cannot be read is
        // never retried.
        if (exception is InvalidDataException) return true;
        if (exception is not EnrollmentException enrollment) return false;
        if (enrollment.WrongFingerprint) return true;
        // Any other HTTP status, such as a 500 or a 429, counts as passing and is retried.
        if (enrollment.Status is { } code) return code is 400 or 403 or 404 or 410;
        // With no status, only an inner network, cancellation or I/O error is worth retrying;
        // anything else is treated as final.
        return exception.InnerException is not (HttpRequestException or TaskCanceledException or IOException);
    }

    /// <summary>
    /// Writes the enrollment request that makes the service enroll with the server later.
    /// </summary>
    /// <remarks>
    /// The configuration gets the request's sensor id, or keeps the one it names; a changed file is
    /// backed up first and restored when it no longer loads. A correlation section already in the
    /// file, or a link the service saved, means the sensor enrolled earlier and the request is refused.
    /// </remarks>
    public static DeferredRequest Defer(EnrollmentRequest request, string configurationPath, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(configurationPath);
        var path = Path.GetFullPath(configurationPath);
        var directory = Path.GetDirectoryName(path)!;
        var existed = File.Exists(path);
        JsonObject node;
        try
        {
            node = (existed
                ? JsonNode.Parse(File.ReadAllText(path))
                : JsonNode.Parse(InstallerDefaults.Configuration(Environment.MachineName,
                                                                 DefaultStateDirectory(path), "127.0.0.1",
                                                                 "on")))?.AsObject()
                   ?? throw new ArgumentException(path + " must hold a JSON object");
        }
        catch (InvalidOperationException)
        {
            // AsObject throws this when the document is valid JSON but not an object.
            throw new ArgumentException(path + " must hold a JSON object");
        }
        if (node.ContainsKey("correlation"))
        {
            throw new ArgumentException("this sensor reports to a LansaVio server already (" + path +
                " has a correlation section); to enroll it again, run lansavio-agent enroll without --defer");
        }
        // state_dir is read from the raw JSON, before loading, so that a link left by an earlier
        // service enrollment can refuse the request.
        var stateDirectory = node["state_dir"] is null
            ? DefaultStateDirectory(path)
            : Text(node["state_dir"]) ?? throw new ArgumentException("state_dir must be a non-empty string");
        if (!Path.IsPathFullyQualified(stateDirectory))
        {
            throw new ArgumentException("state_dir must be an absolute path");
        }
        if (File.Exists(Path.Combine(stateDirectory, EnrolledFileName)))
        {
            throw new ArgumentException("this sensor was enrolled by its service already (" +
                Path.Combine(stateDirectory, EnrolledFileName) + "); to enroll it again, run lansavio-agent enroll without --defer");
        }
        var existing = Text(node["sensor_id"]);
        var sensorId = request.SensorId ?? existing ??
            throw new ArgumentException("--sensor-id is required: the configuration names no sensor");
        // Rejects a sensor id the correlation side would not accept before anything is written, so
        // a bad id leaves the configuration untouched.
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        // A new file always counts as changed, so it is written even when the request repeats the
        // id it would default to.
        var sensorChanged = !existed || !string.Equals(existing, sensorId, StringComparison.Ordinal);
        var backup = path + ".before-enroll";
        if (sensorChanged)
        {
            node["sensor_id"] = sensorId;
            Directory.CreateDirectory(directory);
            if (existed)
            {
                // The backup is taken before the rewrite so that a failing load below can put the
                // original bytes back.
                File.Copy(path, backup, overwrite: true);
            }
            File.WriteAllText(path, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        AgentConfiguration loadedConfiguration;
        try
        {
            // Loading the rewritten file checks the whole configuration, not just the sensor id;
            // the request is written only if it passes.
            loadedConfiguration = AgentConfiguration.Load(path);
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or IOException)
        {
            // An existing file is restored from the backup and a file this call created is
            // removed, so a failed check leaves the disk as it was found.
            if (sensorChanged && existed) File.Copy(backup, path, overwrite: true);
            else if (sensorChanged) File.Delete(path);
            throw;
        }
        Directory.CreateDirectory(loadedConfiguration.StateDirectory);
        PrivateFiles.CreateDirectory(PrivateDirectory(path));
        var requestPath = Path.Combine(loadedConfiguration.StateDirectory, PendingFileName);
        // The random id ties the status file to this request, and created_utc lets the service
        // tell whether a saved link answers this request or an earlier one.
        var record = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = PendingSchema,
            ["id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            ["created_utc"] = Iso(now),
            ["server"] = request.Server.ToString(),
            ["code"] = request.Code,
            ["fingerprint"] = request.Fingerprint,
            ["sensor_id"] = sensorId,
        };
        PrivateFiles.WriteAtomic(requestPath, JsonSerializer.SerializeToUtf8Bytes(record, Compact));
        // These are removed only after the new request is on disk: an old failed request or status
        // would otherwise make the service report a failure for this new request.
        foreach (var stale in new[] { requestPath + FailedSuffix, Path.Combine(loadedConfiguration.StateDirectory, StatusFileName) })
        {
            if (File.Exists(stale)) File.Delete(stale);
        }
        return new DeferredRequest(sensorId, request.Server, requestPath, path, sensorChanged);
    }

    /// <summary>The link a service-enrolled sensor saved, or null when it has not enrolled yet.</summary>
    public static CorrelationSettings? EnrolledCorrelation(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        var path = Path.Combine(stateDirectory, EnrolledFileName);
        if (!File.Exists(path)) return null;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schema", out var schemaElement) ||
                schemaElement.GetString() != EnrolledSchema ||
                !root.TryGetProperty("correlation", out var correlationElement))
            {
                throw new JsonException("not an lansavio.enrolled-correlation.v1 document");
            }
            var correlation = CorrelationSettings.FromJson(correlationElement);
            // A link saved with correlation turned off is treated as damaged.
            if (!correlation.Enabled) throw new ArgumentException("correlation.enabled must be true");
            return correlation;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
            // Every read or validation error is reported as an ArgumentException that names the
            // file and tells how to recover.
            throw new ArgumentException(path + " (the link the service saved when it enrolled) is damaged: " +
                exception.Message + "; delete it and enroll the sensor again");
        }
    }

    /// <summary>Waits for a running background attempt — the sensor's stop waits here.</summary>
    public void Wait(TimeSpan limit)
    {
        Task? task;
        // The task is read under the lock, but the wait happens outside it, so the attempt can
        // still take the lock while it finishes.
        lock (gate) task = running;
        try
        {
            task?.Wait(limit);
        }
        catch (AggregateException)
        {
            // The attempt records its own failures; a cancelled wait is the shutdown's choice.
        }
    }

    /// <summary>The progress record: the state and the server's answer, null before any attempt.</summary>
    public IReadOnlyDictionary<string, object?>? Status()
    {
        lock (gate)
        {
            if (status == null) return null;
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["state"] = status.State,
                ["sensor_id"] = status.SensorId,
                ["server"] = status.Server,
                ["attempts"] = status.Attempts,
                ["last_error"] = status.LastError,
                ["last_attempt_utc"] = Iso(status.LastAttemptUtc),
                ["next_attempt_utc"] = status.State == "pending"
                    ? Iso(status.NextAttemptUtc ?? time.GetUtcNow()) : null,
                ["enrolled_utc"] = Iso(status.EnrolledUtc),
                ["failed_utc"] = Iso(status.FailedUtc),
            };
        }
    }

    /// <summary>
    /// The finding about an enrollment that failed for good, reported once; null before the
    /// failure, when it went through, and on every call after the first. The sensor keeps watching
    /// unenrolled, with the request kept as <c>pending-enrollment.json.failed</c>.
    /// </summary>
    public Detection? TakeFailureFinding()
    {
        StatusRecord copy;
        lock (gate)
        {
            // The flag is set under the lock before the save, so when callers race only one of
            // them gets the finding.
            if (status is not { State: "failed", FindingReported: false }) return null;
            status.FindingReported = true;
            // A copy is taken so the message below is built without holding the lock.
            copy = status.Copy();
        }
        SaveStatus();
        var server = copy.Server is { } text && Uri.TryCreate(text, UriKind.Absolute, out var uri)
            ? uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture) : "(unknown)";
        return new Detection(FindingCategory, Severity.Medium,
            "LansaVio could not enroll this sensor" + (copy.SensorId == null ? "" : " (" + copy.SensorId + ")") +
            " with the LansaVio server " + server + ": " + (copy.LastError ?? "no reason given") +
            ". It will not try again; make a new enrollment code and enroll this sensor again (lansavio-agent enroll).", null,
            new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["server"] = server,
                ["attempts"] = copy.Attempts,
                ["kept_as"] = "pending-enrollment.json.failed",
            }, null, null, false, true);
    }

    private string EnrollingKeyPath(string sensorId) =>
        Path.Combine(privateDirectory, sensorId + "-key.pem" + EnrollingKeySuffix);

    /// <summary>
    /// Reusing the saved key means that a retry sends the same public key the server may already
    /// have seen.
    /// </summary>
    private static ECDsa LoadOrCreateKey(string path)
    {
        if (File.Exists(path))
        {
            var loaded = ECDsa.Create();
            try
            {
                loaded.ImportFromPem(File.ReadAllText(path));
                return loaded;
            }
            catch (Exception exception) when (exception is CryptographicException or ArgumentException)
            {
                // An unreadable key file is deleted and replaced with a fresh P-256 key rather
                // than failing the attempt.
                loaded.Dispose();
                File.Delete(path);
                // The file was unusable, so a fresh key replaces it.
            }
        }
        var created = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            PrivateFiles.WriteAtomic(path, Encoding.ASCII.GetBytes(created.ExportPkcs8PrivateKeyPem()));
        }
        catch
        {
            // The new key is disposed of if it cannot be saved, so it never leaves memory without
            // a copy on disk.
            created.Dispose();
            throw;
        }
        return created;
    }

    private void Save(Pending pending, EnrollmentResult result, ECDsa key, DateTimeOffset now)
    {
        var keyPath = Path.Combine(privateDirectory, pending.SensorId + "-key.pem");
        var certificatePath = Path.Combine(privateDirectory, pending.SensorId + "-cert.pem");
        var caPath = Path.Combine(privateDirectory, "server-ca.pem");
        var correlation = result.CorrelationSection(caPath, certificatePath, keyPath, "127.0.0.1", 9443);
        // The section is validated before any file is written.
        var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(correlation));
        try
        {
            CorrelationSettings.FromJson(document.RootElement);
        }
        finally
        {
            document.Dispose();
        }
        PrivateFiles.WriteAtomic(caPath, Encoding.ASCII.GetBytes(result.CaPem));
        var privateKeyPem = key.ExportPkcs8PrivateKeyPem();
        // An existing pair is replaced as one; a new pair is written key first.
        if (File.Exists(certificatePath) && File.Exists(keyPath))
        {
            CertificateFiles.Commit(certificatePath, keyPath, result.CertificatePem, privateKeyPem);
        }
        else
        {
            PrivateFiles.WriteAtomic(keyPath, Encoding.ASCII.GetBytes(privateKeyPem));
            PrivateFiles.WriteAtomic(certificatePath, Encoding.ASCII.GetBytes(result.CertificatePem));
        }
        // This checks after the write that the certificate on disk belongs to the key on disk.
        if (!CertificateFiles.Matches(certificatePath, keyPath))
        {
            throw new CryptographicException("the saved certificate and key do not form a pair");
        }
        var enrolled = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = EnrolledSchema,
            ["sensor_id"] = pending.SensorId,
            ["server"] = pending.Request.Server.ToString(),
            ["enrolled_utc"] = Iso(now),
            ["correlation"] = correlation,
        };
        // The link is written last; its presence is what marks the sensor as enrolled to Defer and
        // to EnrolledAfter.
        PrivateFiles.WriteAtomic(enrolledPath,
            JsonSerializer.SerializeToUtf8Bytes(enrolled, new JsonSerializerOptions { WriteIndented = true }));
        Complete(pending, now, quiet: false);
    }

    /// <summary>
    /// True when the saved link answers this request: the same sensor, enrolled no earlier than the
    /// request was created.
    /// </summary>
    private bool EnrolledAfter(Pending pending)
    {
        try
        {
            if (!File.Exists(enrolledPath)) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(enrolledPath));
            var root = document.RootElement;
            // The link counts only if it names the same sensor and was written no earlier than the
            // request was created, so an older link does not complete a newer request.
            return root.TryGetProperty("sensor_id", out var sensor) &&
                   sensor.ValueKind == JsonValueKind.String &&
                   sensor.GetString() == pending.SensorId &&
                   root.TryGetProperty("enrolled_utc", out var enrolled) &&
                   enrolled.ValueKind == JsonValueKind.String &&
                   ParseTime(enrolled.GetString()!) >= pending.CreatedUtc;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the request and its key once the certificate, the CA and the record are on disk.
    /// Only here: a kill before this point leaves a request the next start completes again.
    /// </summary>
    private void Complete(Pending pending, DateTimeOffset now, bool quiet)
    {
        DeleteQuietly(pendingPath);
        DeleteQuietly(EnrollingKeyPath(pending.SensorId));
        lock (gate)
        {
            // A record is created when none was loaded, so completion is recorded even after a
            // restart that lost the status file.
            status ??= new StatusRecord { PendingId = pending.Id, SensorId = pending.SensorId,
                                          Server = pending.Request.Server.ToString() };
            status.State = "enrolled";
            // The first enrollment time is kept if the record already has one.
            status.EnrolledUtc ??= now;
            status.LastError = null;
            status.NextAttemptUtc = null;
            // A quiet completion records the state but does not mark this process as enrolled and
            // does not log.
            if (!quiet) enrolledHere = true;
        }
        SaveStatus();
        if (!quiet)
        {
            log?.Write("enrolled with the LansaVio server " + pending.Request.Server + " as " + pending.SensorId +
                "; the link is kept in " + enrolledPath + " and the sensor restarts with it");
        }
    }

    /// <summary>
    /// Ends a request that will not be tried again: it is renamed out of the way and recorded as the
    /// failure finding reports.
    /// </summary>
    private void Fail(DateTimeOffset now, Pending? pending, string reason)
    {
        try
        {
            // Overwriting replaces any earlier failed request, so only the latest one is kept.
            File.Move(pendingPath, pendingPath + FailedSuffix, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log?.Write("enrollment request not renamed to " + PendingFileName + FailedSuffix + ": " +
                       exception.GetType().Name);
        }
        if (pending != null) DeleteQuietly(EnrollingKeyPath(pending.SensorId));
        lock (gate)
        {
            status ??= new StatusRecord { PendingId = pending?.Id, SensorId = pending?.SensorId,
                                          Server = pending?.Request.Server.ToString() };
            status.State = "failed";
            status.LastError = reason;
            status.NextAttemptUtc = null;
            status.FailedUtc = now;
            // Cleared so that every new final failure is reported once through TakeFailureFinding.
            status.FindingReported = false;
        }
        SaveStatus();
        log?.Write("enrollment" + (pending == null ? "" : " with " + pending.Request.Server + " as " + pending.SensorId) +
                   " failed and will not be tried again: " + reason +
                   "; the request is kept as " + PendingFileName + FailedSuffix);
    }

    /// <summary>
    /// Records that an attempt did not complete and schedules the next one. The back-off exists so a
    /// restarting service does not hammer the server.
    /// </summary>
    private void Retry(DateTimeOffset now, Pending? pending, string reason)
    {
        DateTimeOffset next;
        int attempts;
        lock (gate)
        {
            status ??= new StatusRecord { PendingId = pending?.Id, SensorId = pending?.SensorId };
            status.LastError = reason;
            attempts = status.Attempts;
            // An attempt count of zero is treated as one, so the shortest wait is always
            // FirstBackoff.
            next = now + Backoff(Math.Max(1, attempts));
            status.NextAttemptUtc = next;
        }
        SaveStatus();
        log?.Write("enrollment" + (pending == null ? "" : " with " + pending.Request.Server + " as " + pending.SensorId) +
                   " did not complete (attempt " + attempts.ToString(CultureInfo.InvariantCulture) + "): " + reason +
                   "; next try " + Iso(next));
    }

    /// <summary>
    /// The waiting request; any damage to it is reported as <see cref="InvalidDataException"/>.
    /// </summary>
    private Pending ReadPending()
    {
        var bytes = File.ReadAllBytes(pendingPath);
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Field(root, "schema") != PendingSchema)
            {
                throw new JsonException("not an lansavio.pending-enrollment.v1 document");
            }
            var sensorId = CorrelationConstants.SafeSensorIdPublic(Field(root, "sensor_id"));
            var request = EnrollmentRequest.Create(Field(root, "server"), Field(root, "code"),
                                                   Field(root, "fingerprint"), sensorId);
            // A missing id becomes an empty string rather than failing the read; a missing
            // created_utc does fail it.
            return new Pending(Field(root, "id") ?? "",
                               ParseTime(Field(root, "created_utc") ?? throw new JsonException("created_utc is missing")),
                               sensorId, request);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException)
        {
            // ArgumentException covers the sensor id and the request's own checks.
            throw new InvalidDataException("the waiting enrollment request (" + PendingFileName + ") is damaged: " +
                                           TextRules.SafeText(exception.Message, 200) +
                                           "; write it again with lansavio-agent enroll --defer");
        }
    }

    private static string? Field(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private void SaveStatus()
    {
        SortedDictionary<string, object?> document;
        // A snapshot is taken under the main lock, and the file is written under a separate lock,
        // so readers of the status are not held up by disk I/O.
        lock (gate)
        {
            if (status == null) return;
            document = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["schema"] = StatusSchema,
                ["pending_id"] = status.PendingId,
                ["state"] = status.State,
                ["sensor_id"] = status.SensorId,
                ["server"] = status.Server,
                ["attempts"] = status.Attempts,
                ["last_error"] = status.LastError,
                ["last_attempt_utc"] = Iso(status.LastAttemptUtc),
                ["next_attempt_utc"] = Iso(status.NextAttemptUtc),
                ["enrolled_utc"] = Iso(status.EnrolledUtc),
                ["failed_utc"] = Iso(status.FailedUtc),
                ["finding_reported"] = status.FindingReported,
            };
        }
        lock (fileGate)
        {
            try
            {
                // Writing to a temporary file and then moving it into place means a reader never
                // sees a half-written status.
                var temporary = statusPath + ".tmp";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(document, Compact));
                File.Move(temporary, statusPath, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A status that cannot be written is only logged; the enrollment itself goes on.
                log?.Write("enrollment state not written: " + exception.GetType().Name);
            }
        }
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && text.Length > 0 ? text : null;

    /// <summary>
    /// A time with no offset is taken as UTC, and the result is always in UTC.
    /// </summary>
    private static DateTimeOffset ParseTime(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static DateTimeOffset? OptionalTime(string? text) =>
        text == null ? null : ParseTime(text);

    private static string? Iso(DateTimeOffset? value) =>
        value?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static string Iso(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private sealed record Pending(string Id, DateTimeOffset CreatedUtc, string SensorId, EnrollmentRequest Request);

    private sealed class StatusRecord
    {
        public string? PendingId { get; set; }
        public string State { get; set; } = "pending";
        public string? SensorId { get; set; }
        public string? Server { get; set; }
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public DateTimeOffset? LastAttemptUtc { get; set; }
        public DateTimeOffset? NextAttemptUtc { get; set; }
        public DateTimeOffset? EnrolledUtc { get; set; }
        public DateTimeOffset? FailedUtc { get; set; }
        public bool FindingReported { get; set; }

        /// <summary>
        /// A shallow copy is enough because every field is a string, a number, a flag or a date.
        /// </summary>
        public StatusRecord Copy() => (StatusRecord)MemberwiseClone();
    }

    /// <summary>The network enrollment, abstracted so the agent's tests need no server.</summary>
    public delegate Task<EnrollmentResult> EnrollCall(EnrollmentRequest request, string sensorId,
                                                      AsymmetricAlgorithm key, CancellationToken token);
}
