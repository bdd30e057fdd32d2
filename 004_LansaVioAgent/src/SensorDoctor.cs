/*
 * Builds a DoctorReport for an installed sensor by running checks in a fixed order. Most checks
 * record one Pass, Warn, Fail or Skip line under their own name. RunAsync reads the configuration
 * first, then asks the service manager, then parses status.json. It passes the configuration, the
 * service facts and the parsed status forward, so later checks judge against them and skip when
 * they are null. Clock, command runner, key, pinned fingerprint and probes all come through
 * SensorSupportOptions, so tests can replace every outside fact. Platform checks run only on
 * Windows or only on Linux; on any other system neither set runs.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LansaVio.Core;
using LansaVio.Core.Alerts;
using LansaVio.Core.Correlation;
using LansaVio.Core.Deception;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Licensing;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Core.Support;
using LansaVio.Core.Upgrade;

namespace LansaVio.Agent;

// Health check for an installed sensor: folder
// permissions, the service (its state, start type and account), the
// status the service last wrote (sync with the server, decoys, clock
// offset), the server (reachable, TLS version, certificate dates,
// pinning), certificate expiry and renewal, bait files, the licence and
// the alert channels, and per OS (Sysmon, the Event Log registration,
// the audit policy, the Windows Firewall helper, the system journal,
// nftables). Never writes a block.
public static class SensorDoctor
{
    /// <summary>
    /// The order of calls is load-bearing. Configuration, ServiceAsync and Status each return a
    /// value that later checks need, so they run first. A missing or unloadable configuration never
    /// throws here: it becomes a Fail line and a null that later checks turn into Skip lines. The
    /// caller takes the exit code from the returned report.
    /// </summary>
    public static async Task<DoctorReport> RunAsync(SensorLayout layout, SensorSupportOptions options,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(options);
        // The clock is read once, so every date comparison in the run (status age, certificate and
        // licence expiry, sync age) uses the same instant.
        DateTimeOffset now = options.Time.GetUtcNow();
        var report = new DoctorReport("lansavio-agent", Program.Version, now);
        // Lack of elevation is only a warning and stops nothing. Later checks that cannot read
        // files or services report their own warnings.
        if (!options.IsElevated)
        {
            report.Warn("privileges",
                "Not running as an administrator: the configuration, the keys and some checks may be out of reach.",
                OperatingSystem.IsWindows()
                    ? "Run it from an elevated prompt (Run as administrator)."
                    : "Run it with sudo.");
        }
        // Null only when no configuration could be loaded. A configuration whose key material
        // fails its check is still returned, so its paths and settings feed the checks below.
        AgentConfiguration? configuration = Configuration(report, layout);
        // Null when this system has no service manager the doctor knows. Status then treats the
        // sensor as not running.
        ServiceFacts? service = await ServiceAsync(report, options, layout, token).ConfigureAwait(false);
        // Null when status.json is missing or unreadable. A stale status is still returned,
        // because ServerSyncCheck, Clock, Certificate and Decoys read its sections.
        JsonElement? status = Status(report, layout, configuration, service, now);
        Permissions(report, layout);
        // The status is passed in only for its last_renewal_error text, which is appended to
        // certificate warnings.
        Certificate(report, configuration, status, now);
        // Opens network connections. Each probe is bounded by options.NetworkTimeout, so an
        // unreachable server cannot hang the doctor.
        await ServerAsync(report, configuration, options, now, token).ConfigureAwait(false);
        ServerSyncCheck(report, configuration, status, now);
        Clock(report, status);
        License(report, layout, configuration, options, now);
        // Sysmon, the event log registration, the audit policy and the firewall helper exist only
        // on Windows.
        if (OperatingSystem.IsWindows())
        {
            Sysmon(report, configuration, options);
            EventLog(report, configuration, options);
            await AuditPolicyAsync(report, options, token).ConfigureAwait(false);
            await FirewallHelperAsync(report, configuration, options, token).ConfigureAwait(false);
        }
        // Linux gets the journal and nftables checks. Other Unix systems get neither block.
        if (OperatingSystem.IsLinux())
        {
            await JournalAsync(report, options, token).ConfigureAwait(false);
            await NftablesAsync(report, configuration, options, token).ConfigureAwait(false);
        }
        Response(report, layout, configuration);
        Decoys(report, configuration, status, now);
        // The agent log lives in the state folder.
        DoctorChecks.Disk(report, layout.StateDirectory);
        // Alerts runs last and verifies the licence again on its own, so it does not depend on the
        // result of the licence check above.
        Alerts(report, layout, configuration, options);
        return report;
    }

    /// <summary>
    /// Three outcomes: no file or an unloadable file (Fail, null), a file that loads but fails
    /// Program.Check (Fail, configuration still returned), or a full pass (configuration returned).
    /// </summary>
    private static AgentConfiguration? Configuration(DoctorReport report, SensorLayout layout)
    {
        if (layout.Configuration is null)
        {
            // File existence decides between the two failure texts and fixes. A missing file
            // points at installing again; an unloadable one points at editing it and running the
            // check verb.
            bool missing = !File.Exists(layout.ConfigPath);
            report.Fail("configuration",
                (missing ? "No configuration: " : "The configuration does not load: ")
                    + layout.ConfigurationError,
                missing
                    ? OperatingSystem.IsWindows()
                        ? "Install the LansaVio Sensor MSI again; it writes a configuration named after the PC."
                        : "Copy /usr/share/lansavio-sensor/agent.json.sample to " + layout.ConfigPath
                            + " and set sensor_id and host_ip."
                    : "Correct what the message names in " + layout.ConfigPath
                        + ", then run lansavio-agent check --config \"" + layout.ConfigPath + "\".");
            return null;
        }
        try
        {
            // Program.Check revalidates the loaded configuration. Any of the exception types
            // caught below turns the pass into a failure instead of ending the doctor.
            Program.Check(layout.Configuration, true);
            // The pass text mentions keys and certificate only when a correlation section exists,
            // because a local-only sensor has none to check.
            report.Pass("configuration", "The configuration " + layout.ConfigPath + " is valid (sensor "
                + layout.Configuration.SensorId + ", " + layout.Configuration.Mode
                + (layout.Configuration.Correlation is null
                    ? ""
                    : ", keys and certificate check out") + ").");
            return layout.Configuration;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or CorrelationException
            or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException
            or JsonException or FormatException)
        {
            report.Fail("configuration", "The configuration loads but its key material does not check out: "
                + DoctorReport.Outside(ex.Message),
                "Run lansavio-agent check --config \"" + layout.ConfigPath
                    + "\"; if the certificate or key is gone or wrong, enroll again.");
            // Returning the configuration despite the failure keeps the later checks running
            // against its settings rather than skipping them all.
            return layout.Configuration;
        }
    }

    /// <summary>
    /// The branches run from worst to best, and only the first one that matches adds a line: query
    /// failed, not installed, not running, not starting with the machine, then pass.
    /// </summary>
    private static async Task<ServiceFacts?> ServiceAsync(DoctorReport report, SensorSupportOptions options,
        SensorLayout layout, CancellationToken token)
    {
        // Windows is queried by the service name and Linux by the systemd unit name. Any other
        // system gets null and a Skip line.
        ServiceFacts? service = OperatingSystem.IsWindows()
            ? await SupportFacts.WindowsServiceAsync(options.Runner, "LansaVio", token).ConfigureAwait(false)
            : OperatingSystem.IsLinux()
                ? await SupportFacts.SystemdUnitAsync(options.Runner, "lansavio-sensor", token).ConfigureAwait(false)
                : null;
        if (service is null)
        {
            report.Skip("service", "No service manager this doctor knows on this system.");
            return null;
        }
        bool windows = OperatingSystem.IsWindows();
        // Installed is three-valued: null means the service manager could not be asked, false
        // means the service is absent, and true means it was found.
        if (service.Installed is null)
        {
            report.Warn("service", "Could not ask the service manager: "
                + DoctorReport.Outside(service.Problem),
                windows ? "Run Get-Service LansaVio to see its state." : "Run systemctl status lansavio-sensor to see its state.");
        }
        else if (service.Installed is not true)
        {
            report.Fail("service", windows
                    ? "The LansaVio sensor service is not installed."
                    : "The lansavio-sensor unit is not installed.",
                windows
                    ? "Install the LansaVio Sensor MSI (msiexec /i LansaVioSensor-<version>-x64.msi), or run lansavio-agent install from an elevated prompt."
                    : "Install the package (dpkg -i lansavio-sensor_<version>_amd64.deb), then systemctl enable --now lansavio-sensor.");
        }
        else if (!service.Running)
        {
            report.Fail("service", (windows ? "The LansaVio sensor service is " : "The lansavio-sensor unit is ")
                + (service.State ?? "not running") + ": nothing is being watched.",
                windows
                    ? "Start-Service LansaVio. If it stops again, read "
                        + Path.Combine(layout.StateDirectory, "agent.log")
                        + " and the System event log."
                    : "systemctl start lansavio-sensor. If it stops again, journalctl -u lansavio-sensor -n 50 says why.");
        }
        else if (windows ? !(service.StartType?.StartsWith("automatic", StringComparison.Ordinal) is true)
            : service.StartType != "enabled")
        {
            // On Windows the start type must begin with "automatic" (an ordinal, case-sensitive
            // test). On Linux the unit state must be exactly "enabled".
            report.Warn("service", "The service runs but does not start with the machine (start type "
                + (service.StartType ?? "unknown") + ").",
                windows ? "Set-Service LansaVio -StartupType Automatic" : "systemctl enable lansavio-sensor");
        }
        else
        {
            // The account is appended only when the service manager reported a non-empty one.
            report.Pass("service", (windows ? "The LansaVio sensor service is running"
                : "The lansavio-sensor unit is running") + " (" + service.StartType + " start"
                + (service.Account is { Length: > 0 } account ? ", as " + account : "") + ").");
        }
        // Facts are returned even after a Fail, so Status can still use Running to pick its
        // advice.
        return service;
    }

    private static JsonElement? Status(DoctorReport report, SensorLayout layout,
        AgentConfiguration? configuration, ServiceFacts? service, DateTimeOffset now)
    {
        // A null service counts as not running. That choice picks the "start the sensor" advice
        // over the "wait one cycle" advice.
        bool running = service?.Running == true;
        // No status file means no completed cycle. When the service runs, the advice quotes the
        // configured cycle, or 60 seconds without a configuration.
        if (!File.Exists(layout.StatusFile))
        {
            report.Warn("status", "No status.json in " + layout.StateDirectory
                + ": the sensor has not completed a cycle there.",
                running
                    ? "Wait one cycle (" + (configuration?.CycleSeconds ?? 60).ToString(CultureInfo.InvariantCulture)
                        + " s); if it never appears, the service may use another configuration: compare its command line with --config."
                    : "Start the sensor first.");
            return null;
        }
        JsonElement status;
        try
        {
            using JsonDocument document = JsonDocument.Parse(SupportFacts.ReadShared(layout.StatusFile));
            // Clone detaches the root element from the document, which the using declaration
            // disposes at the end of the try block; without it the returned element would be
            // unusable.
            status = document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            report.Warn("status", "status.json cannot be read: " + DoctorReport.Outside(ex.Message),
                "Run the doctor as an administrator.");
            return null;
        }
        // The utc field is read as UTC when it carries no offset. A missing, non-string or
        // unparsable value leaves updated null, and a null counts as stale below.
        DateTimeOffset? updated = status.TryGetProperty("utc", out JsonElement utc)
            && utc.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(utc.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset at)
                ? at
                : null;
        TimeSpan cycle = TimeSpan.FromSeconds(configuration?.CycleSeconds ?? 60);
        // Stale means older than three cycles, but never less than three minutes. With a 60 s
        // cycle the bound is max(180 s, 3 min) = 3 min; with a 300 s cycle it is 15 min.
        bool stale = updated is null || now - updated.Value > TimeSpan.FromTicks(
            Math.Max(cycle.Ticks * 3, TimeSpan.FromMinutes(3).Ticks));
        string when = updated is null ? "at an unknown time" : Ago(now - updated.Value);
        // A stale status fails only while the service runs, because a running loop that stopped
        // writing is stuck. When the service is stopped, an old status is expected, so it only
        // warns.
        if (stale)
        {
            if (running)
            {
                report.Fail("status", "The service runs but the sensor last wrote its status " + when
                    + ": its loop is stuck or it uses another state folder.",
                    "Restart the service. If it happens again, make a support bundle (lansavio-agent support-bundle) for support.");
            }
            else
            {
                report.Warn("status", "The sensor last wrote its status " + when + " (it is not running).",
                    "Start the service.");
            }
            // The stale status is returned anyway; its server_sync, decoys and renewal sections
            // still describe the last known state.
            return status;
        }
        // Only string-valued entries of event_query_errors are kept, each rendered as "name
        // (message)". A missing or non-object section yields an empty list.
        List<string> unreadable = status.TryGetProperty("event_query_errors", out JsonElement eventErrors)
            && eventErrors.ValueKind == JsonValueKind.Object
                ? eventErrors.EnumerateObject()
                    .Where(pair => pair.Value.ValueKind == JsonValueKind.String)
                    .Select(pair => pair.Name + " (" + pair.Value.GetString() + ")")
                    .ToList()
                : [];
        string? reportedVersion = status.TryGetProperty("version", out JsonElement version)
            && version.ValueKind == JsonValueKind.String
                ? version.GetString()
                : null;
        // Only the first matching problem is reported: unreadable event sources, then an explicit
        // not-ready flag, then a version different from this program's, else a pass.
        if (unreadable.Count > 0)
        {
            report.Warn("status", "The sensor cannot read " + string.Join(", ", unreadable) + ".",
                "Run the installer again: it adds the service to Event Log Readers and turns on the auditing the detectors read.");
        }
        else if (status.TryGetProperty("ready", out JsonElement ready)
            && ready.ValueKind == JsonValueKind.False)
        {
            report.Warn("status", "The sensor reports it is not ready (its link to the server, or its findings file, is failing).",
                "See the server line below, and status.json's publisher and local_findings sections.");
        }
        else if (reportedVersion is not null && reportedVersion != Program.Version)
        {
            report.Warn("status", "The running sensor is version " + reportedVersion + "; this program is "
                + Program.Version + ".",
                OperatingSystem.IsWindows()
                    ? "Restart-Service LansaVio after an upgrade."
                    : "systemctl restart lansavio-sensor after an upgrade.");
        }
        else
        {
            report.Pass("status", "The sensor wrote its status " + when + " (version "
                + (reportedVersion ?? "unknown") + ", ready).");
        }
        return status;
    }

    /// <summary>
    /// Key folders and the files directly in them fail the check when any broad reader exists. The
    /// configuration file and the state folder only warn, and only readers kept by Broad count for
    /// them.
    /// </summary>
    private static void Permissions(DoctorReport report, SensorLayout layout)
    {
        var exposedKeyPaths = new List<string>();
        var broadlyReadablePaths = new List<string>();
        try
        {
            // Only key folders that exist are examined. EnumerateFiles with no options lists the
            // folder's top level only, so subfolders are not checked.
            foreach (string secret in layout.PrivateDirectories.Where(Directory.Exists))
            {
                Collect(exposedKeyPaths, secret, PrivateFile.BroadReaders(secret));
                foreach (string file in Directory.EnumerateFiles(secret))
                {
                    Collect(exposedKeyPaths, file, PrivateFile.BroadReaders(file));
                }
            }
            if (File.Exists(layout.ConfigPath))
            {
                // Broad narrows the reader list on Unix before it is collected, so a group reader
                // alone does not flag the configuration or the state.
                Collect(broadlyReadablePaths, layout.ConfigPath, Broad(PrivateFile.BroadReaders(layout.ConfigPath)));
            }
            if (Directory.Exists(layout.StateDirectory))
            {
                Collect(broadlyReadablePaths, layout.StateDirectory, Broad(PrivateFile.BroadReaders(layout.StateDirectory)));
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            report.Warn("permissions", "Could not read the folders' permissions: " + DoctorReport.Outside(ex.Message),
                "Run the doctor as an administrator.");
            return;
        }
        string fix = OperatingSystem.IsWindows()
            ? "Run the installer again (it resets the access lists), or remove the entries with icacls."
            : "chmod 700 the key folder and chmod 600 the files in it; chmod o-rwx the configuration and state.";
        if (exposedKeyPaths.Count > 0)
        {
            // At most four exposed paths are named, to keep the line short; the fix text covers
            // them all.
            report.Fail("permissions", "Keys or credentials can be read by other users: "
                + string.Join("; ", exposedKeyPaths.Take(4)) + ".", fix);
            // A key exposure outranks, and hides, any broad readers of the configuration or the
            // state.
            return;
        }
        if (broadlyReadablePaths.Count > 0)
        {
            report.Warn("permissions", "Readable by other users: " + string.Join("; ", broadlyReadablePaths.Take(4)) + ".", fix);
            return;
        }
        // The pass text names only the key folders that exist, or none at all when there are no
        // key folders.
        List<string> present = layout.PrivateDirectories.Where(Directory.Exists).ToList();
        report.Pass("permissions", (present.Count == 0
            ? "The configuration and the state"
            : "The configuration, the state and the key folder (" + string.Join(", ", present) + ")")
            + " are not open to other users.");
    }

    // On Unix only a reader that is everyone else counts for the
    // configuration and the state: the daemon's group can open its own
    // folder.
    private static IReadOnlyList<string> Broad(IReadOnlyList<string> readers) =>
        OperatingSystem.IsWindows()
            ? readers
            : readers.Where(reader => reader == "others").ToList();

    /// <summary>
    /// Adds "path (reader, reader)" to the list only when at least one reader was reported; an
    /// empty reader list adds nothing.
    /// </summary>
    private static void Collect(List<string> into, string path, IReadOnlyList<string> readers)
    {
        if (readers.Count > 0)
        {
            into.Add(path + " (" + string.Join(", ", readers) + ")");
        }
    }

    /// <summary>
    /// Checks run in order, and the first one that applies adds the only line: unreadable file, no
    /// certificate in it, expired, other issuer identity, near expiry, else pass.
    /// </summary>
    private static void Certificate(DoctorReport report, AgentConfiguration? configuration,
        JsonElement? status, DateTimeOffset now)
    {
        // No correlation section means a local-only sensor without a certificate, so the check
        // skips rather than fails.
        CorrelationSettings? settings = configuration?.Correlation;
        if (settings is null)
        {
            report.Skip("certificate", configuration is null
                ? "No configuration to read."
                : "Local-only sensor: it has no certificate.");
            return;
        }
        X509Certificate2? certificate = null;
        try
        {
            var chain = new X509Certificate2Collection();
            // The PEM may hold several certificates. The first one is taken as the sensor's own
            // certificate, and the rest are disposed at once.
            chain.ImportFromPem(SupportFacts.ReadSharedText(settings.TlsCertFile));
            certificate = chain.Count > 0 ? chain[0] : null;
            // One PEM may hold the sensor's certificate and the CA: keep
            // the leaf, dispose the rest.
            foreach (X509Certificate2 extra in chain.Skip(1))
            {
                extra.Dispose();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // The null-forgiving operator holds here because settings came from configuration, so
            // configuration is non-null.
            report.Fail("certificate", "The sensor certificate " + settings.TlsCertFile + " cannot be read: "
                + DoctorReport.Outside(ex.Message),
                "Enroll again: lansavio-server enroll-code --sensor-id "
                    + configuration!.SensorId + " on the server, then lansavio-agent enroll here.");
            return;
        }
        if (certificate is null)
        {
            report.Fail("certificate", "The file " + settings.TlsCertFile + " holds no certificate.",
                "Enroll again with a new code from the server.");
            return;
        }
        using (certificate)
        {
            // NotAfter and NotBefore are local DateTime values, converted to UTC offsets so they
            // compare correctly with the UTC "now".
            DateTimeOffset notAfter = new(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            TimeSpan span = notAfter - new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero);
            // The warning window is 30 days when automatic renewal is off, otherwise the smaller
            // of the renewal days and a third of the lifetime. Example: a 30-day certificate with
            // RenewCertificateDays 14 gives min(14, 10) = 10 days.
            TimeSpan threshold = configuration!.RenewCertificateDays == 0
                ? TimeSpan.FromDays(30)
                : TimeSpan.FromDays(Math.Min(configuration.RenewCertificateDays, span.TotalDays / 3));
            // The last renewal error comes from status.json when it is a string. It is appended to
            // the warnings below but never changes which line is chosen.
            string? renewalError = status is { } lastStatus && lastStatus.TryGetProperty("last_renewal_error", out JsonElement error)
                    && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
            // Expiry is tested first: an expired certificate cannot renew, so re-enrolment is the
            // only fix.
            if (notAfter <= now)
            {
                report.Fail("certificate", "The sensor certificate " + DoctorReport.DaysLeft(notAfter, now)
                    + ": the server refuses it and it cannot renew.",
                    "Enroll again: lansavio-server enroll-code --sensor-id "
                        + configuration.SensorId + " on the server, then lansavio-agent enroll --server ... here.");
                return;
            }
            // AegisUpgrade.CarriesAegisIdentity is tested before nearing expiry, so such a
            // certificate warns about renewal even when it has a long life left.
            if (AegisUpgrade.CarriesAegisIdentity(certificate))
            {
                // A certificate with the Aegis identity works only until
                // the sensor renews it with its LansaVio server.
                report.Warn("certificate", "The sensor certificate was issued by an Aegis server (urn:aegis:sensor): the sensor renews it with its LansaVio server when it starts; until then the LansaVio server accepts it only for that renewal"
                    + (renewalError is null ? "." : "; last renewal error: " + DoctorReport.Outside(renewalError) + "."),
                    "Upgrade the LansaVio server first; then run lansavio-agent renew --config \""
                        + configuration.Path + "\". A peer that is not a LansaVio server cannot renew it: issue a new certificate for this sensor.");
                return;
            }
            // Inside the window: when renewal is on, reaching it means renewal has not happened
            // yet; when it is off, nothing will renew it.
            if (notAfter - now <= threshold)
            {
                report.Warn("certificate", "The sensor certificate " + DoctorReport.DaysLeft(notAfter, now)
                    + (configuration.RenewCertificateDays == 0
                        ? " and automatic renewal is off"
                        : " and has not renewed yet")
                    + (renewalError is null ? "." : "; last renewal error: " + DoctorReport.Outside(renewalError) + "."),
                    "Run lansavio-agent renew --config \"" + configuration.Path + "\" (the server's sensor port must be reachable).");
                return;
            }
            // Floor drops a fraction of a day. Example: a threshold of 10.0 days prints "10", and
            // 29.9 prints "29".
            report.Pass("certificate", "The sensor certificate " + DoctorReport.DaysLeft(notAfter, now)
                + (configuration.RenewCertificateDays == 0
                    ? "; automatic renewal is off."
                    : "; it renews on its own " + Math.Floor(threshold.TotalDays)
                        .ToString(CultureInfo.InvariantCulture) + " days before."));
        }
    }

    /// <summary>
    /// Skips when there is no correlation section or when the TLS material does not load. Otherwise
    /// it probes the first four configured endpoints, one after another.
    /// </summary>
    private static async Task ServerAsync(DoctorReport report, AgentConfiguration? configuration,
        SensorSupportOptions options, DateTimeOffset now, CancellationToken token)
    {
        CorrelationSettings? settings = configuration?.Correlation;
        if (settings is null)
        {
            report.Skip("server", configuration is null
                ? "No configuration to read."
                : "Local-only sensor: it reports to no server.");
            return;
        }
        CorrelationTls tls;
        try
        {
            // A load failure is a Skip, not a Fail, because the configuration check has already
            // reported bad key material.
            tls = CorrelationTls.Load(settings.TlsCaFile, settings.TlsCertFile, settings.TlsKeyFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or CorrelationException)
        {
            report.Skip("server", "Not tried: the sensor's key material does not load ("
                + DoctorReport.Outside(ex.Message) + ").");
            return;
        }
        // The loaded material is shared by every endpoint probe and disposed only after the last
        // one.
        using (tls)
        {
            // The doctor checks the servers the configuration names, each
            // under its own name and port, at most four of them.
            foreach (PeerEndpoint endpoint in settings.Endpoints.Take(4))
            {
                // Probes are awaited one at a time, so each endpoint adds its own server line in
                // configuration order.
                await ServerEndpointAsync(report, settings, tls, endpoint, options, now, token)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Tests run in a fixed order and stop at the first failure: reachability, server certificate,
    /// pinned fingerprint, CA trust, identity, host name, acceptance of the client certificate,
    /// then expiry.
    /// </summary>
    private static async Task ServerEndpointAsync(DoctorReport report, CorrelationSettings settings,
        CorrelationTls tls, PeerEndpoint endpoint, SensorSupportOptions options, DateTimeOffset now,
        CancellationToken token)
    {
        string where = endpoint.Host + ":" + endpoint.Port.ToString(CultureInfo.InvariantCulture);
        // The sensor's own certificate is offered as the client certificate, so the probe can tell
        // a server that refuses this sensor from one that cannot be reached.
        TlsProbeResult probe = await TlsProbe.ProbeAsync(endpoint.Host, endpoint.Port, tls.Certificate,
            options.NetworkTimeout, token).ConfigureAwait(false);
        using (probe)
        {
            // No TCP connection at all. The advice points at the port and the firewalls.
            if (!probe.Connected)
            {
                report.Fail("server", "Cannot reach the LansaVio server at " + where + ": "
                    + probe.ConnectError + ".",
                    "Check that the server runs and that TCP "
                        + endpoint.Port.ToString(CultureInfo.InvariantCulture)
                        + " is open from this host to it (firewalls on both sides).");
                return;
            }
            X509Certificate2? serverCertificate = probe.ServerCertificate;
            // Connected but with no server certificate: the port answered without completing a TLS
            // handshake that showed one.
            if (serverCertificate is null)
            {
                report.Fail("server", where + " answers but the TLS handshake failed: "
                    + (probe.HandshakeError ?? "no certificate") + ".",
                    "Check that " + where + " is the LansaVio server's sensor port (9443 by default), not its console port or another service.");
                return;
            }
            // The fingerprint is computed with the same helper whose normalized form --fingerprint
            // is turned into, so the ordinal comparison below lines up.
            string fingerprint = EnrollmentClient.Fingerprint(serverCertificate);
            string? peerId = null;
            try
            {
                // A certificate without a sensor identity throws. peerId stays null and is
                // reported by the identity test, not here.
                peerId = PeerIdentity.SensorIdFromCertificate(serverCertificate);
            }
            catch (CorrelationException)
            {
                // No identity: reported below.
            }
            string? pinned = options.PinnedFingerprint;
            // A pinned fingerprint is compared before CA trust, so a mismatch is reported as the
            // wrong certificate even when the CA would trust it.
            if (pinned is not null && !string.Equals(pinned, fingerprint, StringComparison.Ordinal))
            {
                report.Fail("server", where + " presents the certificate " + fingerprint
                    + ", not the expected " + pinned + ".",
                    "Another machine answers at this address, or the server's certificate was renewed; compare with lansavio-server fingerprint on the server.");
                return;
            }
            // A certificate not signed by the enrolment CA points to another server at that
            // address or a server set up again.
            if (!tls.Trusts(serverCertificate, false))
            {
                report.Fail("server", where + " presents a certificate (" + fingerprint
                    + ") that the CA this sensor enrolled with (" + settings.TlsCaFile
                    + ") did not sign: another server answers there, or the server was set up again.",
                    "Check the address in correlation.peers; if the server was re-initialized, enroll this sensor again.");
                return;
            }
            // The identity must be one of the configured peer sensor IDs, compared ordinally. A
            // missing identity fails here with "nobody".
            if (peerId is null
                || !settings.PeerSensorIds.Contains(peerId, StringComparer.Ordinal))
            {
                string answers = peerId ?? "nobody (no LansaVio identity)";
                report.Fail("server", where + " is identified as " + answers + ", not as "
                    + string.Join(" or ", settings.PeerSensorIds) + ".",
                    "Point correlation.peers at the LansaVio server this sensor enrolled with, or enroll again with the new one.");
                return;
            }
            // A name mismatch is tested only after trust and identity pass, so a right server with
            // a wrong name gets its own advice.
            if ((probe.PolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
            {
                report.Fail("server", "The server's certificate does not name " + endpoint.Host
                    + ", the address in correlation.peers.",
                    "Use a name or address the server certificate carries, or add it on the server (server.json names, then lansavio-server renew-certificate).");
                return;
            }
            // A handshake reported as failed after a server certificate was received is reported
            // as the server refusing this sensor's certificate.
            if (!probe.Handshake)
            {
                report.Fail("server", where + " refused this sensor's certificate: " + probe.HandshakeError + ".",
                    "The host may be revoked or enrolled again elsewhere; enroll again with a new code.");
                return;
            }
            DateTimeOffset serverExpiry = new(serverCertificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
            // Only TLS 1.3 and 1.2 get friendly names; any other protocol value prints its enum
            // name.
            string protocol = probe.Protocol == System.Security.Authentication.SslProtocols.Tls13
                ? "TLS 1.3"
                : probe.Protocol == System.Security.Authentication.SslProtocols.Tls12
                    ? "TLS 1.2"
                    : probe.Protocol.ToString();
            // The text says whether the certificate matched --fingerprint or only the enrolled CA,
            // depending on whether a pin was given.
            string result = "Reaches the LansaVio server " + peerId + " at " + where
                + " (" + protocol + ", certificate " + fingerprint
                + (options.PinnedFingerprint is null ? ", signed by the enrolled CA" : ", matches --fingerprint")
                + ", " + DoctorReport.DaysLeft(serverExpiry, now) + ").";
            // A server certificate with under 30 days left turns the same text into a warning with
            // renewal advice.
            if (serverExpiry - now < TimeSpan.FromDays(30))
            {
                report.Warn("server", result,
                    "On the server: lansavio-server renew-certificate (server stopped), then start it again.");
            }
            else
            {
                report.Pass("server", result);
            }
        }
    }

    // What the status file says about the sync with the server: the
    // sensor fetches its configured peers' address lists and licences
    // every few minutes (a LansaVio Server older than this program, or a
    // peer that is not a LansaVio Server, never offers a list).
    private static void ServerSyncCheck(DoctorReport report, AgentConfiguration? configuration,
        JsonElement? status, DateTimeOffset now)
    {
        // Skips for a local-only sensor or a missing configuration, since there is no server to
        // sync with.
        if (configuration?.Correlation is null)
        {
            report.Skip("server-sync", configuration is null
                ? "No configuration to read."
                : "Local-only sensor: it has no server to sync with.");
            return;
        }
        // A missing status or one with no server_sync object gives a Skip: an older sensor or one
        // with no completed cycle writes none.
        if (status is not { } current || !current.TryGetProperty("server_sync", out JsonElement sync)
            || sync.ValueKind != JsonValueKind.Object)
        {
            report.Skip("server-sync", "The sensor's status does not report a sync with the server "
                + "(it has not completed a cycle, or it is older than this program): see the status line.");
            return;
        }
        // Reads a string field of server_sync; any other JSON kind, or no field, yields null.
        string? StringAt(string name) => sync.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        string state = StringAt("state") ?? "unknown";
        string? lastError = StringAt("last_error");
        // The interval comes from the status, or ServerSync.DefaultMinutes when it is absent or
        // not an integer. It is clamped into the allowed range before the tolerance is derived
        // from it.
        int interval = sync.TryGetProperty("interval_minutes", out JsonElement configured)
            && JsonNumbers.TryInt32(configured, out int n) ? n : ServerSync.DefaultMinutes;
        TimeSpan tolerance = ServerSync.StaleAfterFor(
            TimeSpan.FromMinutes(Math.Clamp(interval, ServerSync.MinMinutes, ServerSync.MaxMinutes)));
        string? text = StringAt("last_ok_utc");
        DateTimeOffset? lastOk = text is not null
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset at) ? at : null;
        // The list version appears only in the pass text; a missing or non-integer value prints
        // "none".
        string version = sync.TryGetProperty("list_version", out JsonElement listVersion)
            && JsonNumbers.TryInt64(listVersion, out long number)
                ? "version " + number.ToString(CultureInfo.InvariantCulture) : "none";
        string fix = "Check the server line above: the sensor port must be reachable from this host. The sensor "
            + "tries again every " + interval.ToString(CultureInfo.InvariantCulture) + " minutes by itself.";
        // "not_offered" is checked before any time test, because such a peer never syncs and so
        // has no last success to judge.
        if (state == "not_offered")
        {
            report.Warn("server-sync", "No configured peer offers sync: a LansaVio Server older than this sensor "
                + "(the address list then arrives only when the server can push it to this host, and the licence only at "
                + "enrollment and certificate renewal), or a peer that is not a LansaVio Server.",
                "Upgrade the LansaVio Server. A peer that is not a LansaVio Server has no list or licence to give: ignore this line.");
        }
        else if (lastOk is null)
        {
            // With no success yet, a sensor still starting or syncing without an error is given
            // time (Skip). Any other state, or any recorded error, warns.
            if (state is "starting" or "syncing" && lastError is null)
            {
                report.Skip("server-sync", "The sensor has not synced with the server yet (it does at start); run the doctor again in a minute.");
            }
            else
            {
                report.Warn("server-sync", "The sensor has never fetched the address list and the licence from the server"
                    + (lastError is null ? "." : ": " + DoctorReport.Outside(lastError) + "."), fix);
            }
        }
        else if (now - lastOk.Value > tolerance)
        {
            report.Warn("server-sync", "The sensor last fetched the address list and the licence from the server "
                + Ago(now - lastOk.Value) + (lastError is null ? "." : "; last error: " + DoctorReport.Outside(lastError) + "."), fix);
        }
        else
        {
            report.Pass("server-sync", "The sensor fetched the server's address list (it holds " + version
                + ") and licence " + Ago(now - lastOk.Value) + "; it asks every "
                + interval.ToString(CultureInfo.InvariantCulture) + " minutes.");
        }
    }
    /// <summary>
    /// Skips without a configuration, with every decoy kind switched off, or when the status has no
    /// decoys object. Otherwise it gathers working and problem items and reports one line.
    /// </summary>
    private static void Decoys(DoctorReport report, AgentConfiguration? configuration, JsonElement? status,
        DateTimeOffset now)
    {
        if (configuration is null)
        {
            report.Skip("decoys", "No configuration to read.");
            return;
        }
        DecoySettings decoys = configuration.Decoys;
        // Off means no decoy accounts, no bait files and an empty port list.
        if (!decoys.Accounts && !decoys.Files && decoys.Ports.Count == 0)
        {
            report.Skip("decoys", "Decoys are off (the decoys section).");
            return;
        }
        if (status is not { } current || !current.TryGetProperty("decoys", out JsonElement reported)
            || reported.ValueKind != JsonValueKind.Object)
        {
            report.Skip("decoys", "The sensor's status does not report decoys (it has not completed a cycle, or it is older than this program).");
            return;
        }
        List<string> working = [];
        List<string> problems = [];
        List<string> fixes = [];
        // Decoy accounts are counted from the reported names array; an accounts section without
        // that array adds nothing.
        if (reported.TryGetProperty("accounts", out JsonElement accounts)
            && accounts.ValueKind == JsonValueKind.Object
            && accounts.TryGetProperty("names", out JsonElement names) && names.ValueKind == JsonValueKind.Array)
        {
            working.Add(names.GetArrayLength().ToString(CultureInfo.InvariantCulture) + " decoy account names");
        }
        // Bait files are judged only when the configuration turns them on and the status reports a
        // files object.
        if (decoys.Files && reported.TryGetProperty("files", out JsonElement files)
            && files.ValueKind == JsonValueKind.Object)
        {
            // Only a literal JSON true for verified confirms the self-test.
            bool selfTestConfirmed = files.TryGetProperty("verified", out JsonElement verified)
                && verified.ValueKind == JsonValueKind.True;
            string? utcText = files.TryGetProperty("self_test_utc", out JsonElement testTime)
                && testTime.ValueKind == JsonValueKind.String ? testTime.GetString() : null;
            // The self-test time is parsed as UTC; it is used only for the grace period below.
            DateTimeOffset? testedAt = utcText is not null
                && DateTimeOffset.TryParse(utcText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ? parsed : null;
            // The sensor's own self-test: it reads a bait file itself and
            // reports whether that read was seen.
            string directory = (files.TryGetProperty("directory", out JsonElement folder)
                && folder.ValueKind == JsonValueKind.String ? folder.GetString() : null)
                    ?? decoys.Directory(OperatingSystem.IsWindows());
            // The self-test result picks one of three outcomes: confirmed, started under 3 minutes
            // ago and not yet confirmed, or failing. Example: started 2 minutes ago and
            // unconfirmed still counts as working; at 5 minutes it becomes a problem.
            if (selfTestConfirmed)
            {
                working.Add("bait files in " + directory + " (the sensor's own test read was reported)");
            }
            else if (testedAt is { } started && now - started < TimeSpan.FromMinutes(3))
            {
                working.Add("bait files in " + directory
                    + " (the test read is not confirmed yet; run the doctor again in a few minutes)");
            }
            else
            {
                // The watch field names how the sensor watches the bait folder; a missing or
                // non-string value prints "unknown".
                problems.Add("opening a bait file in " + directory + " is not being reported (watch: "
                    + DoctorReport.Outside(files.TryGetProperty("watch", out JsonElement watch)
                        && watch.ValueKind == JsonValueKind.String ? watch.GetString() ?? "unknown" : "unknown") + ")");
                fixes.Add(OperatingSystem.IsWindows()
                    ? "Run lansavio-agent install from an elevated prompt: it gives the bait folder its audit entry and switches file system auditing on (a domain Group Policy can switch that auditing off again)."
                    : "The service must run as root on a kernel with fanotify (any current distribution).");
            }
            // A reported error adds a problem on its own, even when the self-test was confirmed.
            if (files.TryGetProperty("error", out JsonElement filesError) && filesError.ValueKind == JsonValueKind.String)
            {
                problems.Add("bait files: " + DoctorReport.Outside(filesError.GetString()!));
            }
        }
        // Ports are judged only when the configuration lists some and the status reports a ports
        // object.
        if (decoys.Ports.Count > 0 && reported.TryGetProperty("ports", out JsonElement ports)
            && ports.ValueKind == JsonValueKind.Object)
        {
            if (ports.TryGetProperty("listening", out JsonElement listening)
                && listening.ValueKind == JsonValueKind.Array && listening.GetArrayLength() > 0)
            {
                // GetRawText prints each port exactly as the status wrote it, so numbers stay
                // unquoted.
                working.Add("decoy ports " + string.Join(", ",
                    listening.EnumerateArray().Select(port => port.GetRawText())));
            }
            if (ports.TryGetProperty("failed", out JsonElement failed) && failed.ValueKind == JsonValueKind.Object)
            {
                // Each failed port adds its own problem. A non-string reason prints as empty.
                foreach (JsonProperty pair in failed.EnumerateObject())
                {
                    problems.Add("decoy port " + pair.Name + " is not open (" + DoctorReport.Outside(pair.Value.GetString() ?? "") + ")");
                }
                // One fix sentence covers any number of failed ports.
                if (failed.EnumerateObject().Any())
                {
                    fixes.Add("Pick decoy ports nothing else on this machine uses (decoys.ports).");
                }
            }
        }
        // Any problem makes the whole line a warning, with the working items appended. Distinct
        // removes repeated fix sentences.
        if (problems.Count > 0)
        {
            report.Warn("decoys", string.Join("; ", problems) + "."
                + (working.Count > 0 ? " Working: " + string.Join(", ", working) + "." : ""),
                string.Join(" ", fixes.Distinct()));
        }
        else
        {
            report.Pass("decoys", "Decoys work: " + string.Join(", ", working) + ".");
        }
    }

    // The agent's own measurement of how far this host's clock is from
    // the server's, taken at each sync with the server. Findings sent with
    // a clock more than 30 seconds off are refused by the server.
    private static void Clock(DoctorReport report, JsonElement? status)
    {
        // The offset comes from server_sync.clock_offset_seconds and must be a JSON number.
        // Anything else means "not measured" and a Skip.
        double? offset = status is { } current
            && current.TryGetProperty("server_sync", out JsonElement sync)
            && sync.ValueKind == JsonValueKind.Object
            && sync.TryGetProperty("clock_offset_seconds", out JsonElement value)
            && JsonNumbers.TryDouble(value, out double seconds)
                ? seconds
                : null;
        if (offset is not { } measured)
        {
            report.Skip("clock", "Clock offset from the server: not measured yet (the sensor measures it at each sync with the server). Findings sent with a clock more than 30 seconds off are refused; keep both clocks synchronised (NTP).");
            return;
        }
        // A positive offset means this host is ahead. Example: -12.34 prints as "12.3 seconds
        // behind" with the "0.#" format.
        string result = "This host's clock is " + Math.Abs(measured).ToString("0.#", CultureInfo.InvariantCulture)
            + " seconds " + (measured >= 0 ? "ahead of" : "behind") + " the server's (measured at the last sync)";
        string fix = OperatingSystem.IsWindows()
            ? "Synchronise the clocks: w32tm /resync on this host, and NTP on the server."
            : "Synchronise the clocks: enable NTP (timedatectl set-ntp true) on this host and on the server.";
        // More than 30 seconds fails, and more than 10 warns. Exactly 30 only warns and exactly 10
        // passes.
        if (Math.Abs(measured) > 30)
        {
            report.Fail("clock", result + ": the server refuses findings sent with a clock more than 30 seconds off.", fix);
        }
        else if (Math.Abs(measured) > 10)
        {
            report.Warn("clock", result + ": close to the 30 seconds beyond which findings are refused.", fix);
        }
        else
        {
            report.Pass("clock", result + ".");
        }
    }

    // The licence file verified against the vendor key: what the
    // configuration uses that the file does not allow is off even when
    // the file is valid.
    private static void License(DoctorReport report, SensorLayout layout, AgentConfiguration? configuration,
        SensorSupportOptions options, DateTimeOffset now)
    {
        // Collects the licensed features this configuration turns on, so the licence verdict can
        // depend on whether anything needs it.
        var uses = new List<string>();
        // Blocking counts as the "response" feature only when the response section is enabled.
        if (configuration?.Response?.Enabled == true)
        {
            uses.Add("response");
        }
        AlertSettings? alerts = configuration?.Alerts;
        // Channels count only when alerts are enabled. Channel types other than the two mapped
        // below need no feature and add nothing.
        foreach (AlertChannelSettings channel in alerts is { Enabled: true } enabled
            ? (IReadOnlyList<AlertChannelSettings>)enabled.Channels
            : [])
        {
            string? feature = channel.Type switch
            {
                "twilio" => "alerts.sms",
                "webhook" => "alerts.webhook",
                _ => null,
            };
            // A feature is listed once, however many channels of that type exist.
            if (feature is not null && !uses.Contains(feature))
            {
                uses.Add(feature);
            }
        }
        LicenseLine(report, layout.LicenseFile, options.VendorKeyPem, now, uses);
    }

    private static void LicenseLine(DoctorReport report, string path, string vendorKeyPem,
        DateTimeOffset now, IReadOnlyList<string> uses)
    {
        // An empty vendor key marks a development build, where nothing is verified and everything
        // passes.
        if (vendorKeyPem.Length == 0)
        {
            report.Pass("licence", "Development build: licences are not checked and every feature is allowed.");
            return;
        }
        LicenseStatus status = LicenseVerifier.Verify(path, vendorKeyPem, now);
        string use = uses.Count == 0 ? "" : " (this configuration uses " + string.Join(", ", uses) + ")";
        // Features the licence does not allow are computed up front but used only in the
        // valid-licence case.
        List<string> missing = uses.Where(feature => !status.Allows(feature)).ToList();
        string fix = "Put the licence file from your order at " + path
            + "; contact your vendor for a new one if it has expired.";
        switch (status.State)
        {
            // The guarded Missing case comes first, so a missing file passes only when nothing
            // licensed is used; otherwise it falls to the Fail below.
            case LicenseState.Missing when uses.Count == 0:
                // A configuration that uses no licensed feature runs with
                // no licence.
                report.Pass("licence", "No licence file; none is needed for what this configuration uses "
                    + "(detection, findings, email alerts).");
                break;
            case LicenseState.Missing:
            case LicenseState.Invalid:
                report.Fail("licence", (status.State == LicenseState.Missing
                        ? "No licence file at " + path
                        : "The licence is not valid: " + status.Detail) + ": licensed features are off" + use + ".",
                    fix);
                break;
            // An expired licence only warns when nothing uses it, and fails when any licensed
            // feature depends on it.
            case LicenseState.Expired:
                if (uses.Count == 0)
                {
                    report.Warn("licence", "The licence " + status.Detail
                        + "; nothing this configuration uses needs it.", fix);
                }
                else
                {
                    report.Fail("licence", "The licence " + status.Detail + ": licensed features are off"
                        + use + ".", fix);
                }
                break;
            // Grace always warns, whatever features are used.
            case LicenseState.Grace:
                report.Warn("licence", "The licence " + status.Detail + ".", fix);
                break;
            // Every remaining state is treated as a valid licence, so the licence object is read
            // directly.
            default:
                License at = status.License!;
                // Only the first eight characters of the licence ID are shown.
                string detail = "Licence " + at.Id[..8] + " for " + at.Customer + " (" + at.Edition + ", "
                    + at.Hosts.ToString(CultureInfo.InvariantCulture) + " hosts) "
                    + DoctorReport.DaysLeft(at.Expires, now);
                // Features the licence lacks are reported before nearing expiry, since they are
                // off right now.
                if (missing.Count > 0)
                {
                    report.Warn("licence", detail + ", but it does not include " + string.Join(", ", missing)
                        + ", which this configuration uses: those parts are off.",
                        "Ask your vendor for a licence with " + string.Join(", ", missing)
                            + ", or remove them from the configuration.");
                }
                else if (at.Expires - now < TimeSpan.FromDays(30))
                {
                    // Under 30 days left warns; the advice repeats that features stop 14 days
                    // after expiry.
                    report.Warn("licence", detail + ".",
                        "Renew the licence before it expires (licensed features stop 14 days after expiry).");
                }
                else
                {
                    report.Pass("licence", detail + ".");
                }
                break;
        }
    }

    /// <summary>
    /// Only an explicit false in a loaded configuration skips. A missing configuration still checks
    /// Sysmon.
    /// </summary>
    private static void Sysmon(DoctorReport report, AgentConfiguration? configuration, SensorSupportOptions options)
    {
        if (configuration is { Sysmon: false })
        {
            report.Skip("sysmon", "Sysmon is switched off in the configuration (\"sysmon\": false).");
            return;
        }
        // The option's delegate replaces the platform probe when set. Otherwise Sysmon counts as
        // available only on Windows with the platform's own check.
        if ((options.SysmonAvailable ?? (() => OperatingSystem.IsWindows()
            && LansaVio.Platform.Windows.SysmonEvents.Available()))())
        {
            report.Pass("sysmon", "Sysmon is installed: the process, network, driver and memory-read rules are on.");
        }
        else
        {
            report.Warn("sysmon", "Sysmon is not installed: the rules that need it (Office starting shells, "
                + "programs reading the login process, connections to listed addresses, unsigned drivers) cannot run.",
                "Install Sysmon (the Windows optional feature \"Sysmon\", or the Sysinternals tool) with the "
                    + "LansaVio configuration: sysmon -i sysmon-lansavio.xml.");
        }
    }

    /// <summary>
    /// The option's delegate replaces the registry lookup when set. Access errors become a warning
    /// instead of an exception.
    /// </summary>
    private static void EventLog(DoctorReport report, AgentConfiguration? configuration, SensorSupportOptions options)
    {
        bool registered;
        try
        {
            registered = options.EventLogRegistered?.Invoke() ?? EventLogKeyExists();
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
            or IOException)
        {
            report.Warn("event-log", "Could not read the event log registration: " + DoctorReport.Outside(ex.Message),
                "Run the doctor as an administrator.");
            return;
        }
        if (registered)
        {
            report.Pass("event-log", "The LansaVio event log is registered (Event Viewer: Applications and "
                + "Services Logs, LansaVio).");
        }
        else
        {
            // When findings are kept locally, the warning also says where they go without the
            // registration.
            report.Warn("event-log", "The LansaVio event log is not registered"
                + (configuration?.LocalFindings == true
                    ? ": findings kept on this PC go to the file only, and to the Application log without their text."
                    : "."),
                "Run the installer again (msiexec /fa, or lansavio-agent install from an elevated prompt).");
        }
    }

    private static bool EventLogKeyExists()
    {
        // Off Windows there is no registry, so the registration counts as missing.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        // Both registry keys are opened read-only and disposed by the using declarations. A
        // missing parent key leaves logs null, and the null-conditional call then yields null.
        using var logs = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\EventLog\LansaVio");
        // Registration counts only when the LansaVio source key exists under the LansaVio log key;
        // the log key alone is not enough.
        using var key = logs?.OpenSubKey("LansaVio");
        return key is not null;
    }

    // The auditing the detectors read, required subcategories and what
    // enabling them is for. Sub-category names and GUIDs are fixed by
    // Windows, so the lines are found by their GUID cell and the setting
    // is read as the number at the end of the line, or else as the text
    // after the GUID cell.
    internal static readonly (string Guid, string Name, bool Failures)[] AuditSubcategories =
    [
        ("{0CCE9227-69AE-11D9-BED3-505054503030}", "Other Object Access Events (scheduled tasks)", false),
        ("{0CCE9235-69AE-11D9-BED3-505054503030}", "User Account Management", false),
        ("{0CCE9237-69AE-11D9-BED3-505054503030}", "Security Group Management", false),
        ("{0CCE922F-69AE-11D9-BED3-505054503030}", "Audit Policy Change", false),
        ("{0CCE9215-69AE-11D9-BED3-505054503030}", "Logon (failed sign-ins)", true),
    ];
    /// <summary>
    /// Matches a braced 36-character run of hex digits and hyphens anywhere in a line. The
    /// one-second timeout bounds matching on unexpected output.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GuidCell = new(@"\{[0-9A-Fa-f-]{36}\}",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// One auditpol call asks for every listed subcategory by GUID. The /r switch is what the
    /// parsing below relies on for comma-separated cells.
    /// </summary>
    private static async Task AuditPolicyAsync(DoctorReport report, SensorSupportOptions options,
        CancellationToken token)
    {
        CommandOutcome outcome = await SupportFacts.RunAsync(options.Runner,
            SupportFacts.WindowsProgram("auditpol.exe"),
            ["/get", "/subcategory:" + string.Join(',', AuditSubcategories.Select(item => item.Guid)), "/r"],
            token, "auditpol").ConfigureAwait(false);
        // Ran is false when the program could not be started at all, which is distinct from a
        // nonzero exit.
        if (!outcome.Ran)
        {
            report.Warn("audit-policy", "Could not read the audit policy: " + DoctorReport.Outside(outcome.Problem),
                "Run auditpol /get /category:* from an elevated prompt.");
            return;
        }
        string output = outcome.Result.StandardOutput + outcome.Result.StandardError;
        // Exit code 1314, or that code in the output, is read as needing an administrator and gets
        // its own advice.
        if (outcome.Result.ExitCode == 1314 || output.Contains("0x00000522", StringComparison.Ordinal))
        {
            report.Warn("audit-policy", "Reading the audit policy needs an administrator.",
                "Run the doctor from an elevated prompt.");
            return;
        }
        if (outcome.Result.ExitCode != 0)
        {
            report.Warn("audit-policy", "auditpol failed: " + DoctorReport.Outside(outcome.Result.Describe()),
                "Run auditpol /get /category:* to see why.");
            return;
        }
        // Keys are stored upper-cased and compared case-insensitively, so they match the GUIDs in
        // AuditSubcategories however auditpol prints them.
        var setting = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in outcome.Result.StandardOutput.Split('\n'))
        {
            System.Text.RegularExpressions.Match guid = GuidCell.Match(line);
            if (guid.Success)
            {
                string[] cells = line.Trim().Split(',');
                // The setting is the last cell when it is a number from 0 to 3. Otherwise it is
                // the text of the cell after the GUID cell, mapped by ReadAuditSetting. Example: a
                // last cell "3" gives 3; a cell "Success" after the GUID gives 1.
                setting[guid.Value.ToUpperInvariant()] =
                    int.TryParse(cells[^1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                        && number is >= 0 and <= 3
                        ? number
                        : ReadAuditSetting(cells.SkipWhile(cell => !GuidCell.IsMatch(cell)).Skip(1).FirstOrDefault() ?? "");
            }
        }
        var off = new List<string>();
        foreach ((string guid, string name, bool failures) in AuditSubcategories)
        {
            // A subcategory with no line in the output is listed as not reported, not as off.
            if (!setting.TryGetValue(guid, out int value))
            {
                off.Add(name + " (not reported)");
            }
            else if (value < 0)
            {
                // A language auditpol does not print with the expected
                // wording: unknown, not certainly off.
                off.Add(name + " (unreadable setting)");
            }
            else if ((value & (failures ? 2 : 1)) == 0)
            {
                off.Add(name + (failures ? " failure" : " success") + " auditing");
            }
        }
        // The line passes only when every listed subcategory is readable and has its required bit.
        if (off.Count == 0)
        {
            report.Pass("audit-policy", "The auditing the detectors read is on (scheduled tasks, accounts, groups, audit policy, failed sign-ins).");
        }
        else
        {
            report.Warn("audit-policy", "Auditing the detectors need is off: " + string.Join(", ", off)
                + ". Those events are not written, so they are not reported (a domain policy can switch it off again).",
                "Run lansavio-agent install from an elevated prompt (it turns them on), "
                    + "or auditpol /set /subcategory:<name> /success:enable.");
        }
    }

    /// <summary>
    /// Severity depends on blocking. With blocking on, a helper that cannot act fails; with
    /// blocking off, it only warns.
    /// </summary>
    private static async Task FirewallHelperAsync(DoctorReport report, AgentConfiguration? configuration,
        SensorSupportOptions options, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        // How careful the report is: a report-only sensor missing its
        // helper misses nothing yet.
        bool blocking = configuration?.Response is { Enabled: true };
        string fix = "Run lansavio-agent install from an elevated prompt (or install the MSI again): "
            + "it sets up the LansaVioFirewall service.";
        // Local helper that applies the blocking-dependent severity to each stopped or broken
        // state below.
        void Stopped(string text, string how)
        {
            if (blocking)
            {
                report.Fail("firewall-helper", text + " Blocking is on, so no block can be applied.", how);
            }
            else
            {
                report.Warn("firewall-helper", text + " Blocking is off, so nothing is missed yet.", how);
            }
        }
        // Queried by its own service name, through the same runner as the sensor service.
        ServiceFacts service = await SupportFacts.WindowsServiceAsync(options.Runner, "LansaVioFirewall", token).ConfigureAwait(false);
        if (service.Installed is null)
        {
            report.Warn("firewall-helper", "Could not ask the service manager: " + DoctorReport.Outside(service.Problem),
                "Run Get-Service LansaVioFirewall.");
        }
        else if (service.Installed is not true)
        {
            Stopped("The firewall helper service LansaVioFirewall is not installed.", fix);
        }
        else if (!string.Equals(service.Account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            Stopped("The firewall helper runs as " + DoctorReport.Outside(service.Account ?? "an unknown account")
                + ", not LocalSystem: it cannot change the firewall.", fix);
        }
        else if (!service.Running)
        {
            Stopped("The firewall helper is " + (service.State ?? "not running") + ".",
                "Start-Service LansaVioFirewall. If it stops again, read C:\\ProgramData\\LansaVio\\state\\firewall-helper\\agent.log.");
        }
        else if (!options.IsElevated)
        {
            report.Pass("firewall-helper", "The firewall helper runs as LocalSystem (run the doctor as an "
                + "administrator to check it answers).");
        }
        else
        {
            try
            {
                // Only a BlockExecutorException is caught and reported as a helper that does not
                // answer.
                string reply = await new FirewallHelperClient().PingAsync(token).ConfigureAwait(false);
                report.Pass("firewall-helper", "The firewall helper runs as LocalSystem and answers on its pipe: "
                    + DoctorReport.Outside(reply) + ".");
            }
            catch (BlockExecutorException ex)
            {
                Stopped("The firewall helper runs but does not answer: " + DoctorReport.Outside(ex.Message) + ".",
                    "Restart-Service LansaVioFirewall; then run the doctor again.");
            }
        }
    }

    /// <summary>
    /// Maps the English setting words to the same 0–3 mask the numeric cell uses. Any other text
    /// gives -1, which is read as unreadable rather than off.
    /// </summary>
    private static int ReadAuditSetting(string text) => text.Trim() switch
    {
        "Success and Failure" => 3,
        "Failure" => 2,
        "Success" => 1,
        "No Auditing" => 0,
        _ => -1,
    };

    /// <summary>
    /// Reads one journal entry. Ran separates a journalctl that could not start (falling back to
    /// auth.log) from one that ran but could not read the journal.
    /// </summary>
    private static async Task JournalAsync(DoctorReport report, SensorSupportOptions options,
        CancellationToken token)
    {
        CommandOutcome outcome = await SupportFacts.RunAsync(options.Runner, SupportFacts.Journalctl,
            ["-n", "1", "--no-pager", "-q"], token, "journalctl").ConfigureAwait(false);
        if (!outcome.Ran)
        {
            report.Warn("journal", "No readable journal (" + DoctorReport.Outside(outcome.Problem)
                + "): the sensor falls back to /var/log/auth.log, and SSH guessing seen only there can never "
                + "trigger a block.", "Use a system with systemd's journal, or accept report-only SSH findings.");
        }
        else if (!outcome.Succeeded)
        {
            // The message names the identity actually used, root or this user, since the service
            // itself runs as root.
            report.Warn("journal", "journalctl cannot read the journal as "
                + (options.IsElevated ? "root" : "this user") + ": "
                + DoctorReport.Outside(outcome.Result.Describe()) + ".",
                "Run the doctor with sudo; the service runs as root and reads it then.");
        }
        else
        {
            report.Pass("journal", "The system journal is readable"
                + (options.IsElevated ? " by root, the service's user." : " (run with sudo to check as root, the service's user)."));
        }
    }

    /// <summary>
    /// nftables matters only for blocking, so a sensor with blocking off skips the check.
    /// </summary>
    private static async Task NftablesAsync(DoctorReport report, AgentConfiguration? configuration,
        SensorSupportOptions options, CancellationToken token)
    {
        if (configuration?.Response?.Enabled is not true)
        {
            report.Skip("nftables", "Blocking is off, so nftables is not needed.");
            return;
        }
        // Running nft --version is enough to show the tool is installed and runs. Its output is
        // quoted in the pass line.
        CommandOutcome outcome = await SupportFacts.RunAsync(options.Runner, SupportFacts.Nft, ["--version"], token, "nft").ConfigureAwait(false);
        if (outcome.Succeeded)
        {
            report.Pass("nftables", "nft is installed (" + DoctorReport.Outside(outcome.Result.StandardOutput)
                + "): blocks can be applied.");
        }
        else
        {
            report.Fail("nftables", "Blocking is on but nft does not run: "
                + DoctorReport.Outside(outcome.Describe()) + ".",
                "Install nftables (apt install nftables), or turn blocking off in the response section.");
        }
    }

    private static void Response(DoctorReport report, SensorLayout layout, AgentConfiguration? configuration)
    {
        // A file or a folder at the STOP path counts, and it outranks every response setting.
        if (File.Exists(layout.StopFile) || Directory.Exists(layout.StopFile))
        {
            report.Warn("response", "The STOP file " + layout.StopFile + " exists: blocking is switched off by it, "
                + "and every block LansaVio made is removed.",
                "Delete " + layout.StopFile + " to allow blocking again (only if you meant to switch it back on).");
            return;
        }
        // Every remaining branch passes; the text says whether blocking is off, in a dry run, or
        // enforcing.
        ResponseSettings? response = configuration?.Response;
        if (response is not { Enabled: true })
        {
            report.Pass("response", "Blocking is off (the default); findings are reported only.");
        }
        else if (response.DryRun)
        {
            report.Pass("response", "Blocking is on in a dry run: decisions are recorded in the audit log, nothing is blocked.");
        }
        else
        {
            report.Pass("response", "Blocking is on and enforcing; the STOP file " + layout.StopFile
                + " switches it off at once.");
        }
    }

    private static void Alerts(DoctorReport report, SensorLayout layout, AgentConfiguration? configuration,
        SensorSupportOptions options)
    {
        // Skips unless the alerts section exists and is enabled.
        AlertSettings? settings = configuration?.Alerts;
        if (settings is not { Enabled: true })
        {
            report.Skip("alerts", "No alerts section: this sensor sends no email, text or webhook itself.");
            return;
        }
        // Like LicenseLine, an empty vendor key means a development build. The licence stays null,
        // and every channel's feature then counts as allowed.
        bool enforcing = options.VendorKeyPem.Length > 0;
        LicenseStatus? license = enforcing
            ? LicenseVerifier.Verify(layout.LicenseFile, options.VendorKeyPem, options.Time.GetUtcNow())
            : null;
        // The predicate answers per feature from the verified licence. The state folder's
        // alerts.json and the named status section are handed to the shared channel checks.
        DoctorChecks.AlertChannels(report, settings, Path.Combine(layout.StateDirectory, "alerts.json"),
            feature => license is null || license.Allows(feature), "the sensor's status.json (alerts.router)");
    }

    // "4 minutes ago", "3 hours ago": the status file's age in the words
    // everything else in the doctor uses.
    private static string Ago(TimeSpan age)
    {
        // A negative age gets its own wording and is never turned into a negative count.
        if (age < TimeSpan.Zero)
        {
            // A clock that moved back: the age is not measurable but is
            // not an error.
            return "in the future (the clock moved back)";
        }
        // Under two minutes is shown in seconds. Example: 119.6 s rounds to "120 seconds ago".
        if (age < TimeSpan.FromMinutes(2))
        {
            return Math.Round(age.TotalSeconds).ToString(CultureInfo.InvariantCulture) + " seconds ago";
        }
        // Under two hours is shown in minutes, otherwise in hours. Math.Round rounds halves to
        // even by default, so 2.5 hours shows as "2 hours ago".
        return age < TimeSpan.FromHours(2)
            ? Math.Round(age.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " minutes ago"
            : Math.Round(age.TotalHours).ToString(CultureInfo.InvariantCulture) + " hours ago";
    }
}
