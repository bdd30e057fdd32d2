/*
 * Runs the sensor's long-lived cycle. RunAsync builds the collectors, the server link, the local
 * findings log, the alert router and the containment engines once. It then repeats a loop that
 * reads each event source from a saved position, sends every detection through the local Record
 * function, acts on queued containment and session-lock work, and writes two status files before
 * waiting CycleSeconds. Record is the one funnel where the licence gate, enrichment, publishing,
 * local logging, alert queuing and the bounded hand-off lists for blocking, quarantine and session
 * lock meet. The loop ends on cancellation or when enrollment or a licence change asks for a
 * reload; bounded waits, a goodbye notice and nested finally blocks then release what was created.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using LansaVio.Core;
using LansaVio.Core.Alerts;
using LansaVio.Core.Correlation;
using LansaVio.Core.Deception;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Feeds;
using LansaVio.Core.Kernel;
using LansaVio.Core.Licensing;
using LansaVio.Core.Model;
using LansaVio.Core.Persistence;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// The sensor's main loop: collect from every configured source, report what it finds to the server and
/// the local findings log, and write one <c>status.json</c> per cycle so the tray icon has something
/// current to show.
/// </summary>
public sealed partial class SensorLoop
{
    /// <summary>
    /// Track name attached to the shutdown notice, so the goodbye loop can pick that one
    /// confirmation out of the publisher's confirmed tracks.
    /// </summary>
    private const string GoodbyeTrack = "lansavio-goodbye";

    /// <summary>The one thing a heartbeat says: a statement that the peer is alive,
    /// never content that invites an incident.</summary>
    public const string HeartbeatSummary = "Authenticated monitoring peer is alive; not a security incident.";

    /// <summary>
    /// Keys shared by the cursor dictionary and eventSourceErrors. The non-channel sources use
    /// them, so they can never collide with a configured event channel name used as a key.
    /// </summary>
    public const string SysmonKey = "Sysmon";
    /// <summary>
    /// Cursor and error key for the failed-logon reader. It is read only when the Security channel
    /// is configured.
    /// </summary>
    public const string LogonFailuresKey = "LogonFailures";
    /// <summary>
    /// Cursor and error key for successful sign-ins. They are read only when intrusion correlation
    /// exists.
    /// </summary>
    public const string LogonSuccessesKey = "LogonSuccesses";
    /// <summary>
    /// Cursor and error key for decoy-file audit records on Windows. The cursor is set to the
    /// latest record at startup, so older accesses are not replayed.
    /// </summary>
    public const string DecoyFilesKey = "DecoyFiles";
    /// <summary>
    /// Cursor and error key for decoy-share audit records. The share is read only while this key
    /// has a cursor.
    /// </summary>
    public const string DecoyShareKey = "DecoyShare";

    /// <summary>
    /// Settings read once per RunAsync. Values that change on disk reach the sensor only through a
    /// new SensorLoop built after ReloadRequested.
    /// </summary>
    private readonly AgentConfiguration configuration;
    /// <summary>
    /// Operational log for the sensor itself. Findings go to LocalFindingsLog instead.
    /// </summary>
    private readonly AgentLog log;
    /// <summary>
    /// Decides when licence changes force a reload. Started is called with the current gate before
    /// the loop, and Due is polled every cycle.
    /// </summary>
    private readonly LicenseReloads licenseReloads;

    /// <summary>The public status file's schema name.</summary>
    public const string PublicStatusSchema = "lansavio.public-status.v1";

    /// <summary>Paths that count as the operating system itself: inside the Windows folder, or signed
    /// by Microsoft.</summary>
    private static bool KernelTrusted(string path)
    {
        // Outside Windows no path counts as trusted, so KernelRules receives no trust predicate
        // there anyway.
        if (!OperatingSystem.IsWindows()) return false;
        var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing backslash keeps sibling folders from matching. With a Windows folder of
        // C:\Windows, C:\Windows\System32\x.exe is trusted by prefix, but C:\Windows2\x.exe passes
        // only if its signature is Microsoft's. An empty folder path disables the prefix test
        // entirely.
        return (windowsFolder.Length > 0 && path.StartsWith(windowsFolder + "\\", StringComparison.OrdinalIgnoreCase))
            || AuthenticodeSignature.IsMicrosoft(path);
    }

    public SensorLoop(AgentConfiguration configuration, AgentLog log, LicenseReloads? licenseReloads = null)
    {
        // Both collaborators are required. Only the licence reload tracker is optional.
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(log);
        this.configuration = configuration;
        this.log = log;
        // Without a tracker from the host, a fresh one is made, so reload detection starts from
        // this run's licence.
        this.licenseReloads = licenseReloads ?? new LicenseReloads();
    }

    /// <summary>
    /// True when the configuration turned out to be outdated and the host should load the
    /// current one and start a new sensor.
    /// </summary>
    public bool ReloadRequested { get; private set; }

    /// <summary>
    /// Loop until <paramref name="token"/> fires or the configuration turns out to be outdated.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        // A null Correlation means local-only mode. Every server-side piece below (renewer, sync,
        // listener, publisher, tunnel, session lock) then stays null.
        var correlation = configuration.Correlation;
        // The state directory must exist before any component writes cursors, status, feeds or
        // findings into it.
        Directory.CreateDirectory(configuration.StateDirectory);
        // Off means no threat lists at all. Full also downloads public lists, and viaServer tells
        // the feeds that lists can arrive through the correlation link.
        ThreatFeeds? feeds = configuration.ThreatFeeds == ThreatFeedMode.Off
            ? null
            : new ThreatFeeds(
                configuration.StateDirectory, log,
                downloads: configuration.ThreatFeeds == ThreatFeedMode.Full,
                viaServer: correlation is not null);
        // The server's addresses are stored beside the threat lists and re-stored on every feed refresh.
        var serverAddresses = feeds is null
            ? null
            : new ServerAddresses(configuration.StateDirectory, log, new System.Action(feeds.Load));

        // The Windows event log writer is optional. When it is null, LocalFindingsLog writes
        // findings to its file only.
        Action<int, Severity, string>? eventLogWriter = null;
        IDisposable? localEvents = null;
        // The event log is used only when local findings are on and the host is Windows.
        if (configuration.LocalFindings && OperatingSystem.IsWindows())
        {
            try
            {
                var events = new WindowsEventLog();
                // The source is kept as IDisposable so the outer finally can close it whatever
                // happens later.
                localEvents = events;
                eventLogWriter = events.Write;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // Failing to open the event log is not fatal. The sensor keeps running with
                // file-only findings.
                log.Write("the LansaVio event log could not be opened; findings go to the file only: " + exception.Message);
            }
        }
        // Built after the event-log attempt, so it receives either the writer or null.
        // DefaultMaxBytes bounds the file.
        LocalFindingsLog? local = configuration.LocalFindings
            ? new LocalFindingsLog(configuration.StateDirectory, configuration.SensorId, log, eventLogWriter, LocalFindingsLog.DefaultMaxBytes)
            : null;

        // All server-link objects start as null and are created inside the try, so the outer
        // finally disposes only those that were actually made.
        CorrelationTls? tls = null;
        CorrelationReceiver? receiver = null;
        CorrelationListener? listener = null;
        string? listenerError = null;
        CorrelationPublisher? publisher = null;
        SshTunnel? tunnel = null;
        CertificateRenewer? renewer = null;
        ServerSync? sync = null;
        DecoyPorts? ports = null;
        // Kept at method scope because it is disposed in the outer finally on Linux.
        LansaVio.Platform.Linux.LinuxDecoyFileWatch? baitWatchLinux = null;

        try
        {
            // Everything inside this block exists only with a server link.
            if (correlation is not null)
            {
                // Recover runs before the renewer is built, so the renewer starts from whatever
                // certificate state Recover leaves.
                CertificateRenewer.Recover(correlation, log);
                // LicenseOffered lets the renewal exchange hand a licence from the server to the
                // agent's licence receiver.
                renewer = new CertificateRenewer(correlation, configuration.StateDirectory, configuration.RenewCertificateDays, log)
                {
                    LicenseOffered = AgentLicense.Receiver(configuration, log),
                };
                // Poll the server's threat lists.
                sync = new ServerSync(
                    correlation, configuration.StateDirectory, configuration.ServerSyncMinutes, log, serverAddresses,
                    licenseFile: configuration.LicenseFile)
                {
                    PublicLists = feeds,
                };
                // The CA, certificate and key are loaded once. The same TLS object is shared by
                // the listener, publisher, renewer, sync and session-lock confirmation.
                tls = CorrelationTls.Load(correlation.TlsCaFile, correlation.TlsCertFile, correlation.TlsKeyFile);
                receiver = new CorrelationReceiver(correlation);
                // Pushed lists are routed by name: server-address lists go to ServerAddresses, all
                // others to the feeds. With feeds off no handler is registered, so pushed lists
                // have nowhere to go.
                listener = new CorrelationListener(
                    correlation, tls, receiver,
                    threatLists: feeds is null ? null : new ThreatListHandler((name, body, _) =>
                        // The server's own addresses go to their store, every other list to the feeds.
                        ServerAddresses.Handles(name) ? serverAddresses!.Store(body, "push") : feeds!.StoreServerList(name, body)));
                // The publisher sends detections and heartbeats to peers, identifying itself with
                // Program.UserAgent.
                publisher = new CorrelationPublisher(correlation, tls, Program.UserAgent);
                // A tunnel exists only when an SSH command is configured. Ensure in each cycle
                // keeps it running.
                tunnel = configuration.SshCommand is null
                    ? null
                    : new SshTunnel(configuration.SshCommand, configuration.TunnelLocalPort);
                // Started before the listener, so a listener failure below leaves publishing
                // already running.
                publisher.Start();
                try
                {
                    // Only a socket error is caught here. Any other exception from Start leaves
                    // through the outer finally.
                    listener.Start();
                }
                catch (System.Net.Sockets.SocketException exception)
                {
                    // Another program holds the listen port. The sensor carries on: publishing does not
                    // need a listener.
                    listenerError = $"{correlation.ListenHost}:{correlation.ListenPort} cannot be opened ({exception.SocketErrorCode}): another program uses it";
                    // listenerError is kept for status.json, where it shows why the listener is
                    // missing.
                    log.Write($"correlation listener not started: {listenerError}; the sensor carries on without it");
                    // The failed listener is disposed and set to null, so status reports null and
                    // the outer finally does not dispose it twice.
                    await listener.DisposeAsync().ConfigureAwait(false);
                    listener = null;
                }
            }
            // One startup line summarising mode, link, sources, feeds and findings file. On Linux
            // it lists logs unless Linux log mode is Off; Auto is shown when no Linux settings
            // exist.
            log.Write(
                $"started sensor={configuration.SensorId} mode={configuration.Mode}"
                + (correlation is null ? "" : $" listen={correlation.ListenHost}:{correlation.ListenPort} peers={correlation.Peers.Count}")
                + (OperatingSystem.IsWindows()
                    ? $" channels={string.Join("|", configuration.EventChannels)} sysmon={configuration.Sysmon}"
                    : " sources="
                        + (configuration.Linux is { Logs: LansaVio.Platform.Linux.LinuxLogMode.Off }
                            ? ""
                            : "logs(" + (configuration.Linux?.Logs ?? LansaVio.Platform.Linux.LinuxLogMode.Auto).ToString().ToLowerInvariant() + "),")
                        + "network,reboot-required")
                + $" threat_feeds={configuration.ThreatFeeds}"
                + (local is null ? "" : " local_findings=" + local.FilePath));
            // The startup note tells whoever reads the local log whether findings also leave the
            // machine. The null-forgiving local! is safe because this whole call is skipped when
            // local is null.
            local?.Note(LocalFindingsLog.StartedEventId,
                $"LansaVio sensor {configuration.SensorId} {Program.Version} started. "
                + (correlation is null
                    ? $"Local only: findings are kept on this PC, in this log and in {local!.FilePath}, and nothing is sent anywhere."
                    : $"Findings go to the LansaVio server and are also kept in this log and in {local!.FilePath}."));

            try
            {
                // The initial feed load tolerates IO and access errors, so a damaged list file
                // does not stop the sensor from starting.
                feeds?.Load();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log.Write("threat lists not loaded: " + exception.GetType().Name);
            }
            // The running feed refresh, if any. Only one runs at a time, and it is awaited at
            // shutdown.
            Task? deployment = null;

            // Watches enrollment. When its Tick returns true, the loop ends with ReloadRequested
            // set.
            var deferred = new DeferredEnrollment(configuration, log);
            // The signature check is passed only on Windows. Elsewhere the monitor gets null.
            var sysmonMonitor = new SysmonMonitor { IsMicrosoftSigned = OperatingSystem.IsWindows() ? AuthenticodeSignature.IsMicrosoft : null };
            // Text reported as the Sysmon state. It moves to on, not installed or unreadable once
            // the loop has read Sysmon.
            var sysmonState = configuration.Sysmon ? "starting" : "off";
            // Turns single failed logons into burst findings, and counts failures seen and bursts
            // reported for status.
            var bursts = new LansaVio.Platform.Windows.LogonBursts();
            // The using declaration disposes the Linux sources when this try block ends. Off Linux
            // it is null.
            using var linux = OperatingSystem.IsLinux()
                ? new LansaVio.Platform.Linux.LinuxSources(
                    configuration.Linux ?? LansaVio.Platform.Linux.LinuxSourceSettings.Default, configuration.StateDirectory, ThreatIndicators.Empty)
                : null;
            // Readiness starts as true, so the first heartbeat and status claim ready. From then
            // on it reflects the previous cycle's publisher, listener and local log.
            var ready = true;
            // Restart notices exist only when restart warnings are configured, and only the
            // Windows branch of the loop evaluates them.
            var restartNotices = configuration.RestartWarnings
                ? new RestartNotices(configuration.StateDirectory, configuration.RestartWarningMinutes)
                : null;
            RestartState? restartState = null;
            string? restartError = null;
            // The heartbeat sender runs only when a heartbeat command is configured, which makes
            // server-down alerts and the server watch's freshness check possible.
            var heartbeat = configuration.HeartbeatCommand is null
                ? null
                : new HeartbeatSender(configuration.HeartbeatCommand, configuration.HeartbeatEverySeconds, configuration.StateDirectory);
            // "Quiet" is the absence of heartbeat answers, with a proportional staleness grace
            // (max(150s, 2.5x interval)).
            var heartbeatFresh = TimeSpan.FromSeconds(Math.Max(150, configuration.HeartbeatEverySeconds * 2.5));
            var serverWatchSettings = configuration.ServerWatch;
            // A text channel is attached only when both text credentials and a recipient are set.
            // The last argument lets the watch know whether the sensor's own heartbeat is getting
            // answers.
            var serverWatch = serverWatchSettings is null ? null : new ServerWatch(
                serverWatchSettings, configuration.StateDirectory, new ServerWatch.HttpProbe(),
                serverWatchSettings.TextCredentials is { } textCredentials && serverWatchSettings.TextTo is { } textTo
                    ? new TwilioTexts(textCredentials, textTo) : null,
                // The sensor's own idea of whether the server answers; null without a heartbeat.
                () => heartbeat is null ? null : (DateTimeOffset.UtcNow - heartbeat.LastOk) < heartbeatFresh);
            // Licence revocations are kept current off the loop.
            _ = Task.Run(() => LicenseRevocations.RunAsync(
                Path.Combine(configuration.StateDirectory, "license-revocations.json"),
                "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n",
                token,
                "https://licensing.example/api/store/revoked.json"), CancellationToken.None);
            // The gate reads the configured licence file and a server-delivered copy from the
            // state directory.
            var license = new LicenseGate(configuration.LicenseFile, AgentLicense.ServerCopy(configuration.StateDirectory));
            // The licence is evaluated once before any finding is recorded, so Monitors and Allows
            // are valid for the alert and response setup below.
            license.Refresh(DateTimeOffset.UtcNow);
            long unlicensedDiscarded = 0;
            // The licence state is logged only when it is enforced. Without Monitors, Record
            // discards every finding and counts it.
            if (license.Enforced)
            {
                log.Write("licence: " + license.Current);
                if (!license.Monitors) log.Write("licence required: findings are not recorded, sent or alerted on until a licence is installed");
            }
            // The reload tracker takes what this licence allows as its baseline. A later
            // difference ends the loop through Due.
            licenseReloads.Started(license);
            // Notifications: a channel the licence does not allow is skipped and listed as such.
            AlertRouter? alerts = null;
            List<string> skippedChannels = [];
            if (configuration.Alerts is { Enabled: true } alertSettings)
            {
                // twilio channels need alerts.sms and webhook channels need alerts.webhook. Any
                // other type is kept without a licence check.
                var licensedChannels = alertSettings.Channels.Where(channel => channel.Type switch
                {
                    "twilio" => license.Allows("alerts.sms"),
                    "webhook" => license.Allows("alerts.webhook"),
                    _ => true,
                }).ToList();
                // Every channel filtered out is listed by name with a not-licensed note, so
                // status.json explains the missing notifications.
                skippedChannels.AddRange(alertSettings.Channels.Except(licensedChannels)
                    .Select(channel => channel.Name + " (not licensed)"));
                // With no licensed channel left, alerts stays null, and Record and the server-down
                // logic queue nothing.
                if (licensedChannels.Count > 0)
                {
                    // A copy of the settings with only the licensed channels, so the router and
                    // its channels never see the refused ones.
                    var deliverableSettings = alertSettings with { Channels = licensedChannels };
                    var alertZone = deliverableSettings.ResolveZone();
                    alerts = new AlertRouter(deliverableSettings, configuration.StateDirectory,
                        deliverableSettings.CreateChannels(configuration.StateDirectory, alertZone), alertZone);
                }
            }
            Task? delivery = null;
            DateTimeOffset? serverDownSince = null;
            // Containment: on Linux through nftables; on Windows directly when this process may change
            // the firewall, otherwise through the firewall helper.
            IBlockExecutor containmentExecutor;
            // On Linux nftables does the blocking. On Windows the process uses the firewall
            // directly if MayChangeFirewall is true, otherwise it goes through the helper client.
            if (!OperatingSystem.IsWindows())
                containmentExecutor = new NftablesExecutor(ProcessCommandRunner.Default, NftablesExecutor.LocateProgram());
            else if (!FirewallHelperClient.MayChangeFirewall())
                containmentExecutor = new FirewallHelperClient();
            else
                containmentExecutor = new WindowsFirewallExecutor(ProcessCommandRunner.Default);
            // Without the response licence the engine gets ResponseSettings.Off even when response
            // is configured. Quarantine, freezing and blocking below read from this same value.
            var responseSettings = license.Allows("response") ? configuration.Response ?? ResponseSettings.Off : ResponseSettings.Off;
            // FleetAddresses is a delegate, so each call reads the sync's current list. Before a
            // sync exists, or without one, the list is empty.
            var response = new ResponseEngine(
                responseSettings, configuration.StateDirectory, containmentExecutor,
                environment: new ResponseEnvironment { FleetAddresses = () => sync?.FleetAddresses ?? Array.Empty<string>() });
            try
            {
                // Containment requests waiting for the next loop turn.
                var blockRequests = new List<BlockRequest>();
                // Record attaches snapshots to every finding before it is published or logged.
                var snapshots = new IncidentSnapshot(configuration.StateDirectory);
                // The peer endpoints are passed so containment knows the link addresses.
                // StopPresent is read at call time through the delegate.
                var containment = new Containment(
                    responseSettings, configuration.StateDirectory, log,
                    correlation?.Endpoints ?? Array.Empty<PeerEndpoint>(), () => response.StopPresent);
                // Findings whose category is in the quarantine auto list, collected by Record and
                // handed to containment after collection in each cycle.
                var containmentFindings = new List<Detection>();
                // Decoy-file accesses whose processes may be frozen. This is filled only when
                // FreezeProcesses is set.
                var pendingDecoyAccesses = new List<DecoyFileAccess>();
                // Scores outbound connections from kernel telemetry. Poll, once per cycle, returns
                // the findings it has built up.
                var beacons = new BeaconWatch();
                EtwKernelMonitor? kernelMonitor = null;
                LansaVio.Platform.Linux.LinuxKernelTracer? linuxKernelTracer = null;
                // Kernel telemetry is started in-process on Windows via ETW, and on Linux via the
                // tracer. Other systems get neither.
                if (configuration.KernelTelemetry && OperatingSystem.IsWindows())
                {
                    kernelMonitor = new EtwKernelMonitor();
                    log.Write("kernel telemetry: " + (kernelMonitor.Start() ? "ETW session LansaVio Kernel" : kernelMonitor.State));
                }
                else if (configuration.KernelTelemetry && OperatingSystem.IsLinux())
                {
                    linuxKernelTracer = new LansaVio.Platform.Linux.LinuxKernelTracer();
                    log.Write("kernel telemetry: " + (linuxKernelTracer.Start() ? linuxKernelTracer.State : linuxKernelTracer.State));
                }
                // On Windows the rules receive KernelTrusted to tell operating-system images
                // apart. On Linux no trust predicate is given.
                var kernelRules = new KernelRules(
                    OperatingSystem.IsWindows() ? KernelTrusted : null);
                // When this process could not open the kernel session itself, the firewall helper hosts it.
                var kernelExternal = configuration.KernelTelemetry && OperatingSystem.IsWindows() && !LicenseGate.Lite
                    && kernelMonitor is not null && kernelMonitor.State != "etw";
                // Until the helper answers, status shows this text. Each successful helper query
                // then replaces it with the helper's own state.
                var kernelState = kernelExternal ? "starting in the firewall helper" : null;
                // Attached means a session this process owns is running: ETW on Windows, or a
                // perf_event-based tracer on Linux. Only an attached session can later be reported
                // as stopped.
                var kernelAttached = (OperatingSystem.IsWindows() && kernelMonitor?.State == "etw")
                                     || (OperatingSystem.IsLinux() && linuxKernelTracer is { } tracer && tracer.State.StartsWith("perf_event", StringComparison.Ordinal));
                // Makes sure the kernel-stopped finding is recorded at most once per run, whether
                // it is raised by the helper or in-process.
                var kernelStopReported = false;
                long kernelEvents = 0;
                // Session lock: armed only on Windows with the server link and its TLS identity.
                SessionLockEngine? sessionLock = null;
                ISessionControl? sessionControl = null;
                Task? sessionLockDelivery = null;
                var sessionLockTriggers = new List<Detection>();
                // A thread-safe queue, because the session-lock reporter may add to it from the
                // background delivery task while the loop drains it.
                var sessionEvents = new System.Collections.Concurrent.ConcurrentQueue<Detection>();
                IntrusionCorrelator? intrusions = null;
                // Session lock needs Windows, a server sync and TLS, because the engine confirms
                // with the server before it locks.
                if (OperatingSystem.IsWindows()
                    && sync is not null && tls is not null)
                {
                    SensorSessionControl? control = null;
                    // The broker's credential check reads control when it is called. Control is
                    // declared first and assigned just below, and a call before then answers
                    // false.
                    var trayBroker = new SessionLockTrayBroker(
                        (user, password, session) => OperatingSystem.IsWindows() && control is not null && control.VerifyCredentials(user, password, session));
                    // The firewall helper is handed to the control only when this process cannot
                    // change the firewall itself.
                    control = new SensorSessionControl(
                        trayBroker,
                        FirewallHelperClient.MayChangeFirewall() ? null : new FirewallHelperClient());
                    sessionControl = control;
                    // The sensor offers the policy it already has; the engine's own maximum age is the floor.
                    var syncForLock = sync;
                    // The staleness limit is the larger of the sync's StaleAfter and
                    // SessionLockPolicy.MaxAge. For example, 10 minutes against a 30-minute MaxAge
                    // gives 30.
                    sessionLock = new SessionLockEngine(
                        response, configuration.StateDirectory, control, new QueuedSessionLockReporter(sessionEvents),
                        lockToken => syncForLock.ConfirmSessionLockAsync(tls, TimeSpan.FromSeconds(15), lockToken),
                        syncForLock.StaleAfter > SessionLockPolicy.MaxAge ? syncForLock.StaleAfter : SessionLockPolicy.MaxAge);
                    // Intrusion correlation is created only alongside session lock. The Windows
                    // logon readers feed it failures and sign-ins.
                    intrusions = new IntrusionCorrelator(
                        configuration.StateDirectory, DateTimeOffset.UtcNow);
                    var pipe = new SessionLockPipe(trayBroker, log);
                    // The tray pipe runs outside the loop until the token fires. The inner Windows
                    // check keeps the platform analyzer satisfied.
                    _ = Task.Run(() => OperatingSystem.IsWindows() ? pipe.RunAsync(token) : Task.CompletedTask, CancellationToken.None);
                }
                ApplicationIsolationWatch? isolationWatch = null;
                if (OperatingSystem.IsWindows())
                {
                    // Isolation reports come from the firewall helper. The watch is polled once
                    // per cycle and adds fields to the heartbeat.
                    var helper = new FirewallHelperClient();
                    isolationWatch = new ApplicationIsolationWatch(helper.IsolationReportAsync);
                }
                // Set by every Record call. It tells the restart-notice code whether the finding
                // just recorded is kept somewhere durable.
                var lastReportDurable = false;

                // Every finding goes through here: licence gate, enrichment, server, local log, alerts,
                // containment and session lock.
                bool Record(Detection detection, string? track = null)
                {
                    // With no monitoring licence, findings are counted and dropped. Because they
                    // are marked durable, restart notices are still confirmed and not retried
                    // forever.
                    if (!license.Monitors)
                    {
                        unlicensedDiscarded++;
                        lastReportDurable = true;
                        return false;
                    }
                    // Enrichment runs in a fixed order, and each step returns a new detection:
                    // inbound flag context from the flag-only list, then MITRE ATT&CK tags, then
                    // the incident snapshot.
                    detection = FlagTier.WithInboundContext(detection, feeds?.Flagged ?? ThreatIndicators.Empty);
                    detection = MitreAttack.Tag(detection);
                    detection = snapshots.Attach(detection, DateTimeOffset.UtcNow);
                    // Published is true only if a publisher exists and accepted the envelope. The
                    // track, when given, comes back later through TryTakeConfirmed.
                    var published = publisher is not null && publisher.Publish(
                        CorrelationEnvelope.FromDetection(configuration.SensorId, ForPeers(detection), configuration.HostIp), track);
                    var logged = local is not null && local.Record(detection);
                    // Only host.restart_ categories ride on the heartbeat, which sends them with
                    // the next node heartbeat as notices.
                    var queued = heartbeat is not null && detection.Category.StartsWith("host.restart_", StringComparison.Ordinal);
                    if (queued) heartbeat!.Enqueue(detection);
                    // Durable means written to the local log or queued for the heartbeat. A
                    // publish alone does not count, because its delivery is confirmed later.
                    lastReportDurable = logged | queued;
                    // Info findings and the server watch's own findings are not alerted here. The
                    // server watch queues its own alerts in the loop.
                    if (alerts is not null && detection.Severity > Severity.Info && detection.Category != "server.watch")
                        alerts.Enqueue(AlertMessage.FromDetection(detection, configuration.SensorId, AlertKindFor(detection.Category)));
                    // Up to 16 quarantine candidates are held per cycle. Any more in the same
                    // cycle are not added.
                    if (responseSettings.Quarantine.Enabled && responseSettings.Quarantine.AutoCategories.Contains(detection.Category)
                        && containmentFindings.Count < 16)
                        containmentFindings.Add(detection);
                    // The response engine decides whether a finding becomes a block request. At
                    // most 256 are queued per cycle.
                    if (response.RequestFor(detection) is { } request && blockRequests.Count < 256)
                        blockRequests.Add(request);
                    // Triggers are kept only while the server-supplied policy is enabled, and at
                    // most 16 per cycle.
                    if (sessionLock?.Policy is { Enabled: true } && SessionLockTrigger.From(detection) is not null
                        && sessionLockTriggers.Count < 16)
                        sessionLockTriggers.Add(detection);
                    // A finding that completes an intrusion produces a new detection, which goes
                    // through Record again with the same gates and enrichment.
                    if (intrusions?.Observe(detection, DateTimeOffset.UtcNow) is { } intrusion)
                        Record(intrusion);
                    // True when the finding went anywhere. Callers use this to count
                    // eventsReported.
                    return published | logged | queued;
                }

                // Saved positions apply only on Windows. Other systems start with an empty
                // dictionary that is never saved.
                var cursors = OperatingSystem.IsWindows() ? LoadCursors() : new Dictionary<string, long>(StringComparer.Ordinal);
                // Each source name maps to null after a good read, or to the exception type name
                // after a failed one. Sorted, so the status output has a stable order.
                var eventSourceErrors = new SortedDictionary<string, string?>(StringComparer.Ordinal);
                long eventsReported = 0;
                // Decoy accounts are made before a single event is read, so nothing the sensor does about
                // them is ever evidence of an attacker.
                var decoys = configuration.Decoys;
                // Decoy account names that match a real account are skipped, using AccountExists.
                // The Linux sources share the same instance for their logon evidence.
                var decoyAccounts = !decoys.Accounts ? null
                    : new DecoyAccounts(decoys.AccountNames, AccountExists, DateTimeOffset.UtcNow);
                if (linux is not null) linux.Decoys = decoyAccounts;
                if (decoys.Ports.Count > 0)
                {
                    // Ports that fail to open are logged one by one. The rest keep listening, and
                    // their hits are collected by Drain each cycle.
                    ports = new DecoyPorts(decoys.Ports, decoys.Banners, decoys.CredentialPort, null, HostAddresses.Local);
                    ports.Start();
                    foreach (var (port, error) in ports.Failed) log.Write($"decoy port {port} not opened: {error}");
                }
                // A fake saved login that points at the credential decoy port.
                var credentialTarget = decoys.CredentialPort is null ? null : HoneyCredentials.PrimaryAddress();
                if (OperatingSystem.IsLinux())
                {
                    try
                    {
                        // Writes or removes the fake SSH login in root's SSH config. The result is
                        // logged unless no credential port is configured and nothing was written.
                        var written = HoneyCredentials.ApplyLinux(decoys.CredentialPort, credentialTarget, "/root/.ssh/config");
                        if (decoys.CredentialPort is not null || written != "no fake saved login") log.Write(written);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { log.Write("fake saved SSH login not written: " + exception.Message); }
                }
                PersistenceBaseline? persistenceBaseline = null;
                WindowsPersistence? persistence = null;
                var persistenceUnreadable = Array.Empty<string>();
                // MinValue makes the first cycle scan the startup places straight away. Later
                // scans come every PersistenceEvery.
                var persistenceDue = DateTimeOffset.MinValue;
                if (OperatingSystem.IsWindows())
                {
                    persistenceBaseline = new PersistenceBaseline(configuration.StateDirectory);
                    persistence = new WindowsPersistence();
                }
                DecoyShare? share = null;
                if (OperatingSystem.IsWindows() && decoys.Share is { } shareName)
                {
                    share = new DecoyShare(shareName);
                    // The share cursor starts at the newest audit record, so only accesses after
                    // startup count. If it cannot be read, the error is recorded and the share is
                    // not read at all.
                    try { cursors[DecoyShareKey] = WindowsDecoys.LatestRecordId(); }
                    catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                    { eventSourceErrors[DecoyShareKey] = exception.GetType().Name; }
                }
                DecoyFiles? files = null;
                var decoyBackend = "off";
                DateTimeOffset? decoyLastCheckUtc = null;
                if (decoys.Files)
                {
                    var watchPath = decoys.Directory(OperatingSystem.IsWindows());
                    files = new DecoyFiles(
                        watchPath, configuration.StateDirectory, decoys.IgnorePrograms);
                    // Decoy files are checked once before the loop. Findings from this first check
                    // are recorded like any other.
                    foreach (var detection in files.Check(DateTimeOffset.UtcNow, out _))
                        if (Record(detection)) eventsReported++;
                    if (OperatingSystem.IsWindows())
                    {
                        // On Windows, evidence of access comes from the audit log, starting at the
                        // newest record.
                        decoyBackend = "windows-audit";
                        try { cursors[DecoyFilesKey] = WindowsDecoys.LatestRecordId(); }
                        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                        { eventSourceErrors[DecoyFilesKey] = exception.GetType().Name; }
                    }
                    else if (OperatingSystem.IsLinux())
                    {
                        baitWatchLinux = new LansaVio.Platform.Linux.LinuxDecoyFileWatch();
                        // On Linux the fanotify watch is tried. If it cannot start, the backend
                        // text carries its error and no accesses are drained.
                        decoyBackend = baitWatchLinux.Start()
                            ? "fanotify"
                            : $"unavailable: {baitWatchLinux.Error}";
                    }
                    // The startup registration includes the self-test. Its time becomes the base
                    // for the six-hour recheck.
                    decoyLastCheckUtc = WatchBaitFiles(files, files.Paths, baitWatchLinux, selfTest: true);
                }
                long cycles = 0;
                long lastDelivered = 0;
                DateTimeOffset? lastDeliveryAt = null;

                // A cancellation in the middle of a cycle ends the loop as one during the wait does, so the
                // shutdown steps below still run.
                try
                {
                // Each cycle checks the token first. Cancellation during a step or during the wait
                // also ends the loop.
                while (!token.IsCancellationRequested)
                {
                    // The link upkeep runs first in each cycle: tunnel, certificate renewal and
                    // server sync all use the current time and token.
                    tunnel?.Ensure();
                    renewer?.Tick(tls, DateTimeOffset.UtcNow, token);
                    sync?.Tick(tls, publisher?.SyncSignal, DateTimeOffset.UtcNow, token);
                    // Deferred enrollment that finishes asks the host to reload, so the sensor
                    // restarts with the enrolled configuration.
                    if (deferred.Tick(DateTimeOffset.UtcNow, token)) { ReloadRequested = true; break; }
                    // A licence whose allowances have changed ends this sensor, because alert
                    // channels and response settings were fixed from the old licence.
                    if (licenseReloads.Due(license, DateTimeOffset.UtcNow, out var licenseChange))
                    {
                        log.Write($"licence: what it allows changed ({licenseChange}); alert channels and blocking are set up again");
                        ReloadRequested = true; break;
                    }
                    // An enrollment failure is handed over once and recorded as a finding.
                    if (deferred.TakeFailureFinding() is { } enrollmentFailure && Record(enrollmentFailure)) eventsReported++;
                    if (feeds is not null && feeds.Due)
                    {
                        // A new refresh starts only if none is running, so slow downloads do not
                        // pile up across cycles.
                        if (deployment is null || deployment.IsCompleted)
                            deployment = feeds.RefreshAsync(token);
                    }
                    try
                    {
                        // A locally edited list is picked up in this cycle. Read errors are
                        // logged, and the previous lists stay.
                        feeds?.ReloadIfLocalListChanged();
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        log.Write("local threat list not read: " + exception.GetType().Name);
                    }
                    if (OperatingSystem.IsWindows())
                    {
                        foreach (var channel in configuration.EventChannels)
                        {
                            try
                            {
                                // The first time a channel is seen, it jumps to its latest record
                                // instead of replaying history, and nothing is read in that cycle.
                                if (!cursors.TryGetValue(channel, out var cursor))
                                {
                                    cursors[channel] = WindowsEventSource.LatestRecordId(channel);
                                    eventSourceErrors[channel] = null;
                                    continue;
                                }
                                foreach (var record in WindowsEventSource.ReadAfter(channel, cursor))
                                {
                                    // Math.Max keeps the cursor from moving backwards whatever
                                    // order the records arrive in.
                                    cursors[channel] = Math.Max(cursors[channel], record.RecordId);
                                    var rule = WindowsEventCatalog.Find(record.Channel, record.EventId);
                                    // Records whose channel and event ID are not in the catalog
                                    // are skipped, but the cursor still moves past them.
                                    if (rule is not null && Record(WindowsEventCatalog.ToDetection(rule, record.RecordId, record.CreatedUtc))) eventsReported++;
                                }
                                eventSourceErrors[channel] = null;
                            }
                            catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException or ArgumentException)
                            {
                                // A failed channel keeps its old cursor, so the same records are
                                // tried again next cycle.
                                eventSourceErrors[channel] = exception.GetType().Name;
                            }
                        }
                        // Failed and successful logons come from the Security log, so they are
                        // read only when that channel is configured.
                        if (configuration.EventChannels.Contains("Security", StringComparer.Ordinal))
                        {
                            try
                            {
                                if (!cursors.TryGetValue(LogonFailuresKey, out var cursor))
                                {
                                    // The logon-failure cursor starts at the latest record too.
                                    // LoadCursors does not restore this key, so after a restart it
                                    // begins again at the end.
                                    cursors[LogonFailuresKey] = LansaVio.Platform.Windows.LogonFailureEvents.LatestRecordId();
                                }
                                else
                                {
                                    foreach (var (recordId, logonFailure) in LansaVio.Platform.Windows.LogonFailureEvents.ReadAfter(cursor))
                                    {
                                        cursors[LogonFailuresKey] = Math.Max(cursors[LogonFailuresKey], recordId);
                                        // Every failed source counts for the intrusion correlation, also
                                        // below the burst threshold.
                                        intrusions?.ObserveFailure(
                                            LansaVio.Platform.Windows.LogonBursts.RemoteAddress(logonFailure.Source),
                                            logonFailure.At);
                                        // Burst detection returns a finding only when the failures
                                        // add up to a burst. Single failures just update its
                                        // counters.
                                        if (bursts.Observe(logonFailure) is { } burst && Record(burst)) eventsReported++;
                                        // A failed logon against a decoy account name yields an
                                        // announcement finding with the remote address, platform
                                        // and logon type.
                                        if (decoyAccounts?.Observe(
                                                logonFailure.Account,
                                                LansaVio.Platform.Windows.LogonBursts.RemoteAddress(logonFailure.Source),
                                                "Windows",
                                                LansaVio.Platform.Windows.LogonBursts.Describe(logonFailure.LogonType),
                                                logonFailure.At,
                                                true) is { } announcement && Record(announcement)) eventsReported++;
                                    }
                                }
                                eventSourceErrors[LogonFailuresKey] = null;
                            }
                            catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                            {
                                eventSourceErrors[LogonFailuresKey] = exception.GetType().Name;
                            }
                            if (intrusions is not null)
                            {
                                // Successful sign-ins establish which sources belong to the real operator.
                                try
                                {
                                    // Successful logons are read only for intrusion correlation.
                                    // They produce no findings here and only teach which sources
                                    // are known.
                                    if (!cursors.TryGetValue(LogonSuccessesKey, out var cursor))
                                    {
                                        cursors[LogonSuccessesKey] = LansaVio.Platform.Windows.LogonSuccessEvents.LatestRecordId();
                                    }
                                    else
                                    {
                                        foreach (var (recordId, success) in LansaVio.Platform.Windows.LogonSuccessEvents.ReadAfter(cursor))
                                        {
                                            cursors[LogonSuccessesKey] = Math.Max(cursors[LogonSuccessesKey], recordId);
                                            intrusions.ObserveSignIn(success.Source, success.Account, success.At);
                                        }
                                    }
                                    eventSourceErrors[LogonSuccessesKey] = null;
                                }
                                catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                                {
                                    eventSourceErrors[LogonSuccessesKey] = exception.GetType().Name;
                                }
                            }
                        }
                        if (configuration.Sysmon)
                        {
                            try
                            {
                                // If Sysmon is absent, its error entry is removed instead of set
                                // to null, so it does not appear among the sources.
                                if (!LansaVio.Platform.Windows.SysmonEvents.Available())
                                {
                                    sysmonState = "not installed";
                                    eventSourceErrors.Remove(SysmonKey);
                                }
                                else if (!cursors.TryGetValue(SysmonKey, out var cursor))
                                {
                                    // Skip to the end; Sysmon's own history is not a backlog of alerts.
                                    cursors[SysmonKey] = LansaVio.Platform.Windows.SysmonEvents.LatestRecordId();
                                    sysmonState = "on";
                                    eventSourceErrors[SysmonKey] = null;
                                }
                                else
                                {
                                    // A non-empty batch moves the cursor to its last record ID.
                                    // Evaluation uses both the blocking and the flag-only
                                    // indicator sets.
                                    var fresh = SysmonEvents.ReadAfter(cursor);
                                    if (fresh.Count > 0) cursors[SysmonKey] = Math.Max(cursor, fresh[^1].RecordId);
                                    foreach (var (record, finding) in sysmonMonitor.Evaluate(fresh, feeds?.Current ?? ThreatIndicators.Empty, feeds?.Flagged))
                                        if (Record(SysmonMonitor.ToDetection(record, finding))) eventsReported++;
                                    sysmonState = "on";
                                    eventSourceErrors[SysmonKey] = null;
                                }
                            }
                            catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                            {
                                // An unreadable Sysmon log keeps the old cursor and shows as
                                // unreadable in status until a read works again.
                                sysmonState = "unreadable";
                                eventSourceErrors[SysmonKey] = exception.GetType().Name;
                            }
                        }
                        if (restartNotices is not null)
                        {
                            try
                            {
                                // The restart state is read fresh in each cycle before notices are
                                // evaluated, so the window and pending flags are current.
                                restartState = WindowsRestartState.Read();
                                // Notices the publisher has confirmed delivering are marked
                                // confirmed before evaluation, so they are not raised again.
                                while (publisher?.TryTakeConfirmed(out var confirmed) == true)
                                    restartNotices.Confirm(confirmed);
                                foreach (var (detection, tracked) in restartNotices.EvaluateTracked(restartState, DateTimeOffset.UtcNow, DateTime.Now))
                                {
                                    if (Record(detection, tracked)) eventsReported++;
                                    // A notice recorded durably is confirmed at once. One that was
                                    // only published waits for the publisher's confirmation.
                                    if (lastReportDurable) restartNotices.Confirm(tracked);
                                }
                                restartError = null;
                            }
                            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                            {
                                restartError = exception.GetType().Name;
                            }
                        }
                        // Cursors are written every Windows cycle, after all Windows sources,
                        // including when some failed.
                        SaveCursors(cursors);
                    }
                    if (linux is not null)
                    {
                        // The Linux sources get the current indicator sets in each cycle, so
                        // refreshed feeds take effect on the next poll.
                        linux.Indicators = feeds?.Current ?? ThreatIndicators.Empty;
                        linux.Flagged = feeds?.Flagged ?? ThreatIndicators.Empty;
                        foreach (var detection in linux.Poll(DateTimeOffset.UtcNow))
                            if (Record(detection)) eventsReported++;
                    }
                    if (files is not null)
                    {
                        var checkedAt = DateTimeOffset.UtcNow;
                        // Check reports changes to the decoy files and which registrations were
                        // lost since the last call.
                        var checkedDetections = files.Check(checkedAt, out var lostRegistrations);
                        foreach (var detection in checkedDetections)
                            if (Record(detection)) eventsReported++;
                        // A watch that dies silently stops sending events: lost files are registered
                        // again, and every file is re-checked when the recheck interval has passed or
                        // the clock went back.
                        var recheck = decoyLastCheckUtc is not { } last
                                      || checkedAt - last >= DecoyRecheck
                                      || checkedAt < last;
                        if (lostRegistrations.Count > 0 || recheck)
                        {
                            // A recheck re-registers every path and runs the self-test. Otherwise
                            // only the lost registrations are re-registered, with no self-test.
                            var watchedAt = WatchBaitFiles(files, recheck ? files.Paths : lostRegistrations, baitWatchLinux, recheck);
                            // The recheck time moves only on a full recheck, so re-registering
                            // lost files alone does not delay the six-hour cycle.
                            if (recheck) decoyLastCheckUtc = watchedAt;
                        }
                        // Access evidence: Windows reads the audit channel, Linux drains the fanotify watch.
                        var accesses = new List<DecoyFileAccess>();
                        // Windows reads audit records only when the startup cursor for decoy files
                        // was set. If that first read failed, no Windows accesses are collected.
                        if (OperatingSystem.IsWindows() && cursors.TryGetValue(DecoyFilesKey, out var decoyCursor))
                        {
                            try
                            {
                                foreach (var (recordId, bait) in WindowsDecoys.ReadAfter(decoyCursor))
                                {
                                    // The cursor moves past every record read, whether or not
                                    // Observe turns it into a finding.
                                    cursors[DecoyFilesKey] = Math.Max(cursors[DecoyFilesKey], recordId);
                                    accesses.Add(bait);
                                }
                                eventSourceErrors[DecoyFilesKey] = null;
                            }
                            catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                            {
                                eventSourceErrors[DecoyFilesKey] = exception.GetType().Name;
                            }
                        }
                        else if (OperatingSystem.IsLinux() && baitWatchLinux is not null)
                            accesses.AddRange(baitWatchLinux.Drain());
                        foreach (var bait in accesses)
                            if (files.Observe(bait) is { } detection)
                            {
                                // A finding is recorded for each access that Observe accepts. Up
                                // to 16 of them per cycle are then kept for freezing.
                                if (Record(detection)) eventsReported++;
                                // The process that touched the decoy may be frozen later in this cycle.
                                if (responseSettings.FreezeProcesses && pendingDecoyAccesses.Count < 16)
                                    pendingDecoyAccesses.Add(bait);
                            }
                    }
                    // Startup places (Windows only), rescanned on their own interval.
                    if (OperatingSystem.IsWindows() && persistenceBaseline is not null && persistence is not null && DateTimeOffset.UtcNow >= persistenceDue)
                    {
                        // The next due time is set before scanning, so a failing scan waits the
                        // full interval before it is tried again.
                        persistenceDue = DateTimeOffset.UtcNow + PersistenceEvery;
                        try
                        {
                            // Update compares the scan against the saved baseline and returns
                            // findings for startup places that changed.
                            foreach (var detection in persistenceBaseline.Update(persistence.Scan(), DateTimeOffset.UtcNow))
                                if (Record(detection)) eventsReported++;
                            eventSourceErrors["Persistence"] = null;
                            // Locations the scan could not read are reported as
                            // startup_places_unreadable in the public status.
                            persistenceUnreadable = persistence.Unreadable.ToArray();
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            eventSourceErrors["Persistence"] = exception.GetType().Name;
                        }
                    }
                    // The platform's own kernel source is drained with 5000 as the limit argument.
                    // Without telemetry the batch is null and nothing is evaluated.
                    IReadOnlyList<KernelEvent>? kernelBatch = OperatingSystem.IsWindows() ? kernelMonitor?.Drain(5000)
                        : OperatingSystem.IsLinux() ? linuxKernelTracer?.Drain(5000) : null;
                    foreach (var telemetry in kernelBatch ?? Array.Empty<KernelEvent>())
                    {
                        // Outbound connections feed the beacon scoring, everything else the kernel rules.
                        var detection = telemetry.Kind == KernelEventKind.Connect && telemetry.RemoteAddress is { } remoteAddress
                            ? beacons.Observe(telemetry.Image, remoteAddress, telemetry.RemotePort, telemetry.At)
                            : kernelRules.Evaluate(telemetry);
                        // Beacon observation and the rules may both return null, meaning the event
                        // produced no finding.
                        if (detection is not null && Record(detection)) eventsReported++;
                    }
                    if (kernelExternal && OperatingSystem.IsWindows())
                    {
                        // The firewall helper hosts the kernel session and hands over its state and findings.
                        try
                        {
                            // Each cycle asks the helper for its session state, event total and
                            // findings, and awaits the reply within the loop.
                            var (helperState, helperEventTotal, helperFindings) = KernelHost.Parse(await new FirewallHelperClient().KernelAsync(token).ConfigureAwait(false));
                            // The stop is reported only on the move from etw to a state starting
                            // with stopped. For example, etw followed by stopped: service ended
                            // records it once. A helper that was never etw never triggers it.
                            if (kernelState == "etw" && helperState.StartsWith("stopped", StringComparison.Ordinal) && !kernelStopReported)
                            {
                                kernelStopReported = true;
                                Record(new Detection(
                                    "sensor.kernel_telemetry_stopped", Severity.High,
                                    $"LansaVio's kernel event session stopped while the sensor was running ({helperState}). Someone with administrator rights may have stopped it to hide what they do; restart the LansaVioFirewall service to start it again."));
                            }
                            kernelState = helperState;
                            kernelEvents = helperEventTotal;
                            foreach (var detection in helperFindings) if (Record(detection)) eventsReported++;
                        }
                        catch (Exception exception) when (exception is BlockExecutorException or System.Text.Json.JsonException
                            or KeyNotFoundException or InvalidOperationException or FormatException)
                        {
                            // A failed helper query shows the error as the kernel state. The next
                            // successful query overwrites it.
                            kernelState = "firewall helper: " + exception.Message;
                        }
                    }
                    // A kernel session this process opened that stopped while the sensor runs is reported once.
                    if (kernelAttached && !kernelStopReported && OperatingSystem.IsWindows()
                        && kernelMonitor is not null && kernelMonitor.State.StartsWith("stopped", StringComparison.Ordinal))
                    {
                        // Set before recording, so the stop finding cannot be raised again even if
                        // recording fails.
                        kernelStopReported = true;
                        if (Record(new Detection(
                            "sensor.kernel_telemetry_stopped", Severity.High,
                            $"LansaVio's kernel event session stopped while the sensor was running ({kernelMonitor.State}). Someone with administrator rights may have stopped it to hide what they do; restart the sensor to start it again."))) eventsReported++;
                    }

                    // Beacon findings are polled after this cycle's connections have been
                    // observed.
                    foreach (var beacon in beacons.Poll(DateTimeOffset.UtcNow))
                        if (Record(beacon)) eventsReported++;
                    if (OperatingSystem.IsWindows() && share is not null && cursors.TryGetValue(DecoyShareKey, out var shareCursor))
                    {
                        try
                        {
                            foreach (var (recordId, observedAt, account, source) in WindowsDecoys.ReadShareAfter(shareCursor, share.Name))
                            {
                                cursors[DecoyShareKey] = Math.Max(cursors[DecoyShareKey], recordId);
                                // A source equal to a NUL-character string is skipped. All other
                                // accesses go to the share's Observe, which decides on a finding.
                                if (source != "\0" && share.Observe(observedAt, account, source) is { } shareDetection && Record(shareDetection)) eventsReported++;
                            }
                            eventSourceErrors[DecoyShareKey] = null;
                        }
                        catch (Exception exception) when (exception is EventLogException or UnauthorizedAccessException or IOException)
                        {
                            eventSourceErrors[DecoyShareKey] = exception.GetType().Name;
                        }
                    }
                    if (ports is not null)
                    {
                        // Drain returns the findings from connections to decoy ports since the
                        // last cycle.
                        foreach (var portDetection in ports.Drain(DateTimeOffset.UtcNow))
                            if (Record(portDetection)) eventsReported++;
                    }
                    // The poll asks the helper for the isolation state. A change comes back once
                    // through TakeFinding.
                    isolationWatch?.Poll(DateTimeOffset.UtcNow, token);
                    if (isolationWatch?.TakeFinding() is { } isolationDetection && Record(isolationDetection)) eventsReported++;
                    // The heartbeat always goes out, carrying the last cycle's readiness.
                    publisher?.Publish(CorrelationEnvelope.FromDetection(configuration.SensorId, new Detection(
                            "sensor.heartbeat", Severity.Info,
                            SensorHeartbeat.Summary(
                                Program.Version, configuration.Mode, ready,
                                restartState?.Pending ?? linux?.RestartPending,
                                restartState?.WindowStartHour, restartState?.WindowEndHour,
                                ServerAddresses.HeartbeatFields(correlation, response, serverAddresses)
                                    .Concat(isolationWatch?.Current?.HeartbeatFields() ?? Array.Empty<KeyValuePair<string, string>>())
                                    .Concat(local is null
                                        ? Array.Empty<KeyValuePair<string, string>>()
                                        : new[] { new KeyValuePair<string, string>("log_chain", FindingsChain.HeartbeatValue(local.Chain.Item1, local.Chain.Item2)) }))),
                        "127.0.0.1"), null);
                    // Cycles counts completed collection passes and appears in both status files
                    // and the stop message.
                    cycles++;
                    // Ready needs every part that exists to report ready; a part that is absent
                    // counts as ready. The new value is used by the public status and the next
                    // cycle's heartbeat.
                    ready = (publisher?.Ready ?? true) && (listener?.Ready ?? true) && (local?.Ready ?? true);

                    // The full status in the state directory. Optional parts appear as null when
                    // not configured, so the key set stays the same.
                    WriteStatus(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["utc"] = DateTimeOffset.UtcNow.ToString("o"),
                        ["pid"] = Environment.ProcessId,
                        ["implementation"] = "lansavio-agent-dotnet",
                        ["version"] = Program.Version,
                        ["mode"] = configuration.Mode,
                        ["ready"] = ready,
                        ["sensor_id"] = configuration.SensorId,
                        ["event_query_errors"] = eventSourceErrors,
                        ["events_emitted"] = eventsReported,
                        ["cycles"] = cycles,
                        ["blocking_supported"] = false,
                        ["tunnel_owned"] = tunnel?.Owned,
                        ["tunnel_starts"] = tunnel?.Starts,
                        ["publisher"] = publisher?.Status(),
                        ["listener"] = listener?.Status(),
                        ["listener_error"] = listenerError,
                        ["certificate_not_after"] = renewer?.Status()["certificate_not_after"],
                        ["last_renewal_utc"] = renewer?.Status()["last_renewal_utc"],
                        ["last_renewal_error"] = renewer?.Status()["last_renewal_error"],
                        ["certificate_renewal"] = renewer?.Status(),
                        ["server_sync"] = sync?.Status(),
                        ["enrollment"] = deferred.Status(),
                        ["receiver"] = receiver is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["metrics"] = receiver.Metrics.AsDictionary(), ["remote_sensors_last_seen"] = receiver.RemoteSensorsLastSeen },
                        ["local_findings"] = local is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["file"] = local.FilePath,
                            ["event_log"] = local.WritesEventLog ? "LansaVio" : null,
                            ["logged"] = local.Logged,
                            ["failures"] = local.Failures,
                            ["last_error"] = local.LastError,
                        },
                        ["heartbeat"] = heartbeat?.Status(),
                        ["server_watch"] = serverWatch?.Status(),
                        ["linux"] = linux?.Status(),
                        ["alerts"] = alerts is null && skippedChannels.Count == 0 ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["router"] = alerts?.Status(),
                            ["skipped_channels"] = skippedChannels,
                        },
                        // The licence's state, and the count of findings a missing licence made the sensor discard.
                        ["license"] = license.Status(),
                        ["unlicensed_findings_discarded"] = unlicensedDiscarded,
                        ["kernel_telemetry"] = kernelExternal ? new SortedDictionary<string, object?>(StringComparer.Ordinal) { ["state"] = kernelState, ["events"] = kernelEvents, ["host"] = "LansaVioFirewall" }
                            : OperatingSystem.IsWindows() ? kernelMonitor?.Status() : OperatingSystem.IsLinux() ? linuxKernelTracer?.Status() : null,
                        ["kernel_rules_events"] = kernelRules.Events,
                        ["beacons"] = beacons.Status(),
                        ["decoys"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["accounts"] = decoyAccounts is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                            {
                                ["names"] = decoyAccounts.Active,
                                ["skipped_real_accounts"] = decoyAccounts.SkippedReal,
                                ["attempts"] = decoyAccounts.Attempts,
                                ["reported"] = decoyAccounts.Reported,
                            },
                            ["files"] = files?.Status(BaitWatchText(decoyBackend, baitWatchLinux)),
                            ["ports"] = ports?.Status(),
                        },
                        ["response"] = response.Status(),
                        ["session_lock"] = sessionLock?.Status(),
                        ["snapshots"] = snapshots.Status(),
                        ["intrusion_correlation"] = intrusions is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["known_sources"] = intrusions.Known,
                            ["learning"] = intrusions.Learning(DateTimeOffset.UtcNow),
                        },
                        ["server_addresses"] = serverAddresses?.Status(),
                        ["restart"] = restartNotices is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["pending"] = restartState?.Pending,
                            ["flags"] = restartState?.Flags,
                            ["window"] = restartState?.Window,
                            ["pending_since"] = restartNotices.PendingSince?.ToString("o"),
                            ["error"] = restartError,
                        },
                        ["logon_failures"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["failures_seen"] = bursts.FailuresSeen,
                            ["bursts_reported"] = bursts.BurstsReported,
                        },
                        ["sysmon"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["state"] = sysmonState,
                            ["events_evaluated"] = sysmonMonitor.EventsEvaluated,
                            ["findings_reported"] = sysmonMonitor.FindingsReported,
                            ["repeats_suppressed"] = sysmonMonitor.RepeatsSuppressed,
                            ["by_rule"] = sysmonMonitor.ByRule,
                        },
                        // What the block filter had loaded, where the lists came from, and whether
                        // replacing them failed.
                        ["threat_lists"] = feeds is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["downloads"] = feeds.Downloads,
                            ["networks"] = feeds.Current.NetworkCount,
                            ["domains"] = feeds.Current.DomainCount,
                            ["flag_only_addresses"] = feeds.Flagged.NetworkCount,
                            ["origin"] = feeds.Origin,
                            ["last_relay_utc"] = feeds.LastRelayUtc?.ToString("o"),
                            ["last_refresh_utc"] = feeds.LastRefresh?.ToString("o"),
                            ["last_error"] = feeds.LastError,
                            ["lists"] = feeds.Lists(),
                            ["server_lists"] = feeds.ServerLists(),
                        },
                    });
                    // The public status: the same numbers one tier lower, readable by the tray and tools.
                    long delivered = 0, failed = 0;
                    // The public counts add normal and response-exempt deliveries. Without a
                    // publisher both stay zero.
                    if (publisher is not null)
                    {
                        var metrics = publisher.Metrics.AsDictionary();
                        delivered = metrics["delivered"] + metrics["response_exempt_delivered"];
                        failed = metrics["failed"] + metrics["response_exempt_failed"];
                    }
                    // The last delivery is observed here from the publisher's counter.
                    if (delivered > lastDelivered) { lastDeliveryAt = DateTimeOffset.UtcNow; lastDelivered = delivered; }
                    // The public status is the reduced view for the tray. Unlike status.json,
                    // write failures here are logged and ignored.
                    WritePublicStatus(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["schema"] = PublicStatusSchema,
                        ["utc"] = DateTimeOffset.UtcNow.ToString("o"),
                        ["version"] = Program.Version,
                        ["sensor_id"] = configuration.SensorId,
                        ["mode"] = configuration.Mode,
                        ["blocking"] = response.Blocking,
                        ["ready"] = ready,
                        ["cycle_seconds"] = configuration.CycleSeconds,
                        ["peers"] = correlation?.Peers.Count ?? 0,
                        ["authenticated_peers"] = publisher?.Status()["authenticated_peers"],
                        ["delivered"] = delivered,
                        ["failed"] = failed,
                        ["last_delivery_utc"] = lastDeliveryAt?.ToString("o"),
                        ["events_reported"] = eventsReported,
                        ["logs_unreadable"] = eventSourceErrors.Where(pair => pair.Value is not null).Select(pair => pair.Key).ToArray(),
                        ["startup_places_unreadable"] = persistenceUnreadable,
                        ["tunnel_up"] = tunnel?.Owned,
                        ["sysmon"] = sysmonState,
                        ["sysmon_findings"] = sysmonMonitor.FindingsReported,
                        ["threat_list_entries"] = feeds is null ? null : feeds.Current.NetworkCount + feeds.Current.DomainCount,
                        ["restart_pending"] = restartState?.Pending ?? linux?.RestartPending,
                        ["restart_window"] = restartState?.Window,
                        ["honey_credential"] = OperatingSystem.IsWindows() && credentialTarget is not null
                            ? new SortedDictionary<string, object?>(StringComparer.Ordinal)
                            {
                                ["target"] = HoneyCredentials.WindowsTarget(credentialTarget),
                                ["user"] = "svc_backup",
                            }
                            : null,
                        ["isolation"] = isolationWatch?.Current is { } isolationState
                            ? new SortedDictionary<string, object?>(StringComparer.Ordinal)
                            {
                                ["state"] = isolationState.State,
                                ["programs"] = isolationState.Programs,
                                ["detail"] = isolationState.Detail.Length <= 300
                                    ? isolationState.Detail : isolationState.Detail[..300],
                            }
                            : null,
                        ["findings_logged"] = local?.Logged,
                        ["last_finding_utc"] = local?.LastFindingUtc?.ToString("o"),
                        ["recent_findings"] = local?.Recent.Select(finding => finding.ToPublic()).ToArray(),
                    });

                    // The node heartbeat, sent when it is due, with this cycle's readiness and restart state.
                    if (heartbeat is not null && heartbeat.Due(DateTimeOffset.UtcNow))
                    {
                        // Copies for the serializer lambda, which may run after later cycles have
                        // changed restartState and ready.
                        var restartStateNow = restartState;
                        // Captured per call, so a heartbeat serialized later still reports the
                        // cycle that started it.
                        var readyNow = ready;
                        // The serializer receives the queued notices and builds the node
                        // heartbeat. Windows restart state is preferred, then Linux, otherwise
                        // null.
                        heartbeat.Start(notices => JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                        {
                            ["schema"] = "lansavio.node-heartbeat.v1",
                            ["sensor_id"] = configuration.SensorId,
                            ["sent_at"] = DateTimeOffset.UtcNow.ToString("o"),
                            ["version"] = Program.Version,
                            ["mode"] = configuration.Mode,
                            ["ready"] = readyNow,
                            ["restart"] = restartStateNow is null
                                ? linux is null ? null : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                                {
                                    ["pending"] = linux.RestartPending,
                                    ["flags"] = linux.RestartFlags,
                                    ["window"] = null,
                                    ["pending_since"] = linux.RestartPendingSince?.ToString("o"),
                                }
                                : new SortedDictionary<string, object?>(StringComparer.Ordinal)
                                {
                                    ["pending"] = restartStateNow.Pending,
                                    ["flags"] = restartStateNow.Flags,
                                    ["window"] = restartStateNow.Window,
                                    ["pending_since"] = restartNotices?.PendingSince?.ToString("o"),
                                },
                            ["findings_logged"] = local?.Logged,
                            ["last_finding_utc"] = local?.LastFindingUtc?.ToString("o"),
                            ["notices"] = notices.Select(notice => new SortedDictionary<string, string>(StringComparer.Ordinal)
                                {
                                    ["event_id"] = notice.EventId,
                                    ["category"] = notice.Category,
                                    ["severity"] = notice.Severity,
                                    ["observed_at"] = notice.ObservedAt,
                                    ["summary"] = notice.Summary,
                                }).ToArray(),
                        }), DateTimeOffset.UtcNow, token);
                    }
                    // Refresh reports a change, which is logged. Changes in what the licence
                    // allows are handled by licenseReloads at the start of the next cycle.
                    if (license.Refresh(DateTimeOffset.UtcNow)) log.Write("licence: " + license.Current);
                    // Server down once, after three failed heartbeats; "restored" once when it answers again.
                    if (alerts is not null && heartbeat is not null)
                    {
                        // Fresh means the last successful heartbeat answer lies within the
                        // staleness grace computed before the loop.
                        var fresh = heartbeat.LastOk is { } ackAt && (DateTimeOffset.UtcNow - ackAt) < heartbeatFresh;
                        // Down is raised once: the heartbeat must be stale, have failed at least
                        // three times, and no outage may already be open. The key contains the
                        // outage start in ticks.
                        if (!fresh && heartbeat.Failures >= 3 && serverDownSince is null)
                        {
                            serverDownSince = DateTimeOffset.UtcNow;
                            alerts.Enqueue(new AlertMessage(
                                "server_down", Severity.High,
                                $"{configuration.SensorId} cannot reach the LansaVio server ({heartbeat.LastError})", "", configuration.SensorId,
                                serverDownSince.Value, $"heartbeat-lost:{serverDownSince.Value.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
                        }
                        else if (fresh && serverDownSince is { } since)
                        {
                            // Recovery is raised once per outage. Its key reuses the outage start
                            // ticks, so the up alert can be paired with the matching down alert.
                            alerts.Enqueue(new AlertMessage(
                                "server_up", Severity.High,
                                $"{configuration.SensorId} reaches the LansaVio server again", "", configuration.SensorId,
                                DateTimeOffset.UtcNow, $"heartbeat-back:{since.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}"));
                            serverDownSince = null;
                        }
                    }
                    // The server watch's notices become findings and alerts; the check runs on its own timer.
                    if (serverWatch is not null)
                    {
                        // Each watch notice becomes a medium finding and a high alert. A notice
                        // text starting with resolved is treated as server up, anything else as
                        // server down.
                        foreach (var notice in serverWatch.TakeNotices())
                        {
                            if (Record(new Detection("server.watch", Severity.Medium, notice))) eventsReported++;
                            alerts?.Enqueue(new AlertMessage(
                                notice.StartsWith("LansaVio: resolved: ", StringComparison.Ordinal) ? "server_up" : "server_down", Severity.High,
                                notice.Replace("LansaVio ALERT: ", "", StringComparison.Ordinal).Replace("LansaVio: resolved: ", "Resolved: ", StringComparison.Ordinal),
                                "", configuration.SensorId, DateTimeOffset.UtcNow,
                                "server-watch:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(notice))).Substring(0, 32)));
                        }
                        // The check itself starts on the watch's own timer and runs outside the
                        // loop. Its notices are collected in a later cycle.
                        if (serverWatch.Due(DateTimeOffset.UtcNow)) serverWatch.Start(DateTimeOffset.UtcNow, DateTime.Now, token);
                    }
                    // Containment requests waiting for this turn.
                    foreach (var blockRequest in blockRequests.ToList())
                    {
                        // The loop walks a copy, since Record can add block requests while it
                        // runs. Each decision that yields a notification is recorded as a finding.
                        if (NotificationSemantics.FromResponse(
                                await response.ConsiderAsync(blockRequest, DateTimeOffset.UtcNow, token).ConfigureAwait(false), DateTimeOffset.UtcNow) is { } proposed)
                            Record(proposed);
                    }
                    blockRequests.Clear();
                    // Freezes of the processes that touched decoy files.
                    containment.Refresh(DateTimeOffset.UtcNow);
                    // Freezes run only on accesses kept this cycle. A freeze that returns a
                    // finding records it.
                    foreach (var access in pendingDecoyAccesses.ToList())
                    {
                        var frozen = await containment.FreezeAsync(access, token).ConfigureAwait(false);
                        if (frozen is not null && Record(frozen)) eventsReported++;
                    }
                    pendingDecoyAccesses.Clear();
                    // Each quarantine candidate gets a chance to start automatic containment. Any
                    // resulting finding is recorded.
                    foreach (var candidate in containmentFindings.ToList())
                    {
                        if (await containment.OnFindingAsync(candidate, DateTimeOffset.UtcNow, token).ConfigureAwait(false) is { } finding
                            && Record(finding)) eventsReported++;
                    }
                    containmentFindings.Clear();
                    // A quarantine the server asks for, and its release.
                    if (sync?.QuarantineUntil is { } quarantineUntil && quarantineUntil > DateTimeOffset.UtcNow
                        && (containment.Current is not { } quarantine || quarantine.UntilUtc < quarantineUntil))
                    {
                        // The server's quarantine starts or is extended only when its end time
                        // lies in the future and is later than any current quarantine's end.
                        if (await containment.StartAsync(quarantineUntil, "the LansaVio Server asked for this machine to be quarantined", "LansaVio Server", token).ConfigureAwait(false) is { } started
                            && Record(started)) eventsReported++;
                    }
                    else if (sync is not null && sync.QuarantineReleased && containment.Current is { By: "LansaVio Server" })
                    {
                        // A release from the server ends only a quarantine the server itself
                        // started. Local quarantines stay.
                        await containment.ReleaseAsync("the LansaVio Server released it", token).ConfigureAwait(false);
                    }
                    // Tick runs every cycle, so quarantines whose time has passed can end even
                    // without new requests.
                    await containment.TickAsync(DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                    // Session lock: the policy offered by the server is applied when there is one.
                    if (sessionLock is not null)
                    {
                        // The latest policy from the server is applied before triggers are
                        // weighed, so new triggers follow the current policy.
                        var serverSettings = sync?.SessionLock;
                        if (serverSettings is not null) sessionLock.Apply(serverSettings);
                        // Only one delivery task runs at a time. Triggers that arrive while it
                        // runs wait in the list for a later cycle.
                        if (sessionLockTriggers.Count > 0 && (sessionLockDelivery is null || sessionLockDelivery.IsCompleted))
                        {
                            // The batch and engine are copied for the task, because the list is
                            // cleared right after the task starts.
                            var batch = sessionLockTriggers.ToList();
                            var engine = sessionLock;
                            sessionLockDelivery = Task.Run(async () =>
                            {
                                foreach (var trigger in batch)
                                {
                                    var decision = await engine.ConsiderAsync(trigger, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                                    log.Write($"session lock: {decision.Code}: {decision.Reason}");
                                }
                            }, CancellationToken.None);
                            sessionLockTriggers.Clear();
                        }
                        // Current sessions are passed to the engine. Win32 and invalid-operation
                        // errors from reading them are swallowed, so the loop continues.
                        try { sessionLock.Observe(sessionControl!.Sessions, DateTimeOffset.UtcNow); }
                        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { }
                        // Findings the lock engine reported, possibly from the delivery task, are
                        // recorded here on the loop.
                        while (sessionEvents.TryDequeue(out var lockDetection))
                            if (Record(lockDetection)) eventsReported++;
                    }
                    // The stored server addresses are applied to the response engine in each
                    // cycle. Then expired blocks are removed.
                    if (serverAddresses is not null) await serverAddresses.ApplyAsync(response, DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                    await response.ExpireAsync(DateTimeOffset.UtcNow, token).ConfigureAwait(false);
                    // Notifications go off the loop so delivery does not delay the next cycle.
                    if (alerts is not null
                        && (delivery is null || delivery.IsCompleted))
                        delivery = Task.Run(() => alerts.DeliverAsync(DateTimeOffset.UtcNow, token), CancellationToken.None);
                    // A cancellation during the wait ends the loop. The shutdown steps after the
                    // loop still run.
                    try { await Task.Delay(TimeSpan.FromSeconds(configuration.CycleSeconds), token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }
                }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }

                // A running feed refresh is awaited so its files are complete. Cancellation of it
                // is expected at shutdown.
                if (deployment is not null) try { await deployment.ConfigureAwait(false); } catch (OperationCanceledException) { }
                // The kernel sources stop before the waits, so no further events are collected.
                if (OperatingSystem.IsWindows()) kernelMonitor?.Dispose();
                if (OperatingSystem.IsLinux()) linuxKernelTracer?.Dispose();
                // Background work gets bounded time to finish: 10 seconds each for heartbeat,
                // watch and alerts, and 20 for renewal, sync and enrollment.
                heartbeat?.Wait(TimeSpan.FromSeconds(10));
                serverWatch?.Wait(TimeSpan.FromSeconds(10));
                delivery?.Wait(TimeSpan.FromSeconds(10));
                renewer?.Wait(TimeSpan.FromSeconds(20));
                sync?.Wait(TimeSpan.FromSeconds(20));
                deferred.Wait(TimeSpan.FromSeconds(20));
                // The server is told the sensor is stopping, on its own track, best-effort and bounded.
                if (publisher is not null)
                {
                    // The stopping notice is sent on GoodbyeTrack with no restart data and a
                    // single state field.
                    publisher.Publish(CorrelationEnvelope.FromDetection(configuration.SensorId, new Detection(
                            "sensor.heartbeat", Severity.Info,
                            SensorHeartbeat.Summary(
                                Program.Version, configuration.Mode, ready, null, null, null,
                                new[] { new KeyValuePair<string, string>("state", "stopping") })),
                        "127.0.0.1"), GoodbyeTrack);
                    // Wait at most five seconds for the confirmation of this very notice.
                    var goodbyeUntil = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(5);
                    // Every confirmation taken is checked. The loop ends as soon as the goodbye
                    // track appears, polling every 100 ms for up to five seconds.
                    var said = false;
                    while (true)
                    {
                        while (publisher.TryTakeConfirmed(out var sent)) said |= sent == GoodbyeTrack;
                        if (said) break;
                        await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
                        if (DateTimeOffset.UtcNow >= goodbyeUntil) break;
                    }
                    log.Write(said ? "told the LansaVio server this sensor is stopping"
                        : "could not tell the LansaVio server this sensor is stopping (it will report the sensor silent)");
                }
                // The final count in the sensor log, followed by the local stop note when local
                // findings are on.
                log.Write($"stopping after {cycles} cycles, {eventsReported} events reported");
                local?.Note(LocalFindingsLog.StoppedEventId, $"LansaVio sensor {configuration.SensorId} stopped after {cycles} cycles.");
            }
            finally
            {
                // The response engine is disposed whenever setup got past its creation, including
                // when the loop throws.
                response.Dispose();
            }
        }
        finally
        {
            // The outer finally releases the link and listeners in reverse of setup, skipping
            // anything never created.
            tunnel?.Dispose();
            if (publisher is not null) await publisher.DisposeAsync().ConfigureAwait(false);
            if (listener is not null) await listener.DisposeAsync().ConfigureAwait(false);
            tls?.Dispose();
            localEvents?.Dispose();
            ports?.Dispose();
            // The decoy file watch exists only on Linux, and the platform check satisfies the
            // analyzer.
            if (OperatingSystem.IsLinux()) baitWatchLinux?.Dispose();
        }
    }

    /// <summary>
    /// Windows and Linux look the name up. Any other system answers true, so every decoy account
    /// name there counts as real.
    /// </summary>
    private static bool AccountExists(string name) => OperatingSystem.IsWindows()
        ? WindowsDecoys.AccountExists(name)
        : !OperatingSystem.IsLinux() || LansaVio.Platform.Linux.LinuxDecoyFileWatch.AccountExists(name);

    private static string BaitWatchText(string watch, LansaVio.Platform.Linux.LinuxDecoyFileWatch? linuxWatch)
    {
        // Only a running Linux fanotify watch gets the longer text, which says whether permission
        // or open events are used and any error.
        if (!OperatingSystem.IsLinux() || watch != "fanotify" || linuxWatch is null) return watch;
        return (linuxWatch.PermissionEvents ? "fanotify (permission events)" : "fanotify (open events)")
            + (linuxWatch.Error is null ? "" : $" ({linuxWatch.Error})");
    }

    /// <summary>
    /// Registers the given decoy files with the Linux watcher, optionally runs the self-test, and returns
    /// the instant of this check.
    /// </summary>
    private static DateTimeOffset WatchBaitFiles(
        DecoyFiles baitFiles, IReadOnlyList<string> paths,
        LansaVio.Platform.Linux.LinuxDecoyFileWatch? baitWatchLinux, bool selfTest)
    {
        // Registration happens only when the Linux watch is active. On Windows and with an
        // inactive watch, only the self-test and the timestamp apply.
        if (OperatingSystem.IsLinux() && baitWatchLinux is not null && baitWatchLinux.Active)
            foreach (var file in paths) baitWatchLinux.Watch(file);
        // The time is taken after registration, so the next recheck is measured from when the
        // watch was set up.
        var lastCheck = DateTimeOffset.UtcNow;
        if (selfTest) baitFiles.SelfTest(lastCheck);
        return lastCheck;
    }

    /// <summary>
    /// Cursor file in the state directory, holding one numeric record ID per key.
    /// </summary>
    private string CursorPath => Path.Combine(configuration.StateDirectory, "cursors.json");

    private Dictionary<string, long> LoadCursors()
    {
        var cursors = new Dictionary<string, long>(StringComparer.Ordinal);
        // A present cursor file is authoritative. Only configured channels and Sysmon are
        // restored, and entries that are not numeric are dropped.
        if (File.Exists(CursorPath))
        {
            // A malformed file makes Parse throw, and that throw is not caught here.
            using var document = JsonDocument.Parse(File.ReadAllBytes(CursorPath));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if ((configuration.EventChannels.Contains(property.Name, StringComparer.Ordinal) || property.Name == SysmonKey)
                    && JsonNumbers.TryInt64(property.Value, out var recordId))
                    cursors[property.Name] = recordId;
            }
            return cursors;
        }
        // The earlier Python sensor kept one System cursor; it is taken over once.
        var legacyPath = Path.Combine(configuration.StateDirectory, "cursor.json");
        // The legacy single cursor is used only when no cursors.json exists and System is a
        // configured channel. The first save then writes cursors.json, so it is not read again.
        if (File.Exists(legacyPath) && configuration.EventChannels.Contains("System", StringComparer.Ordinal))
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(legacyPath));
            if (document.RootElement.TryGetProperty("record_id", out var value) && JsonNumbers.TryInt64(value, out var recordId))
            {
                cursors["System"] = recordId;
                log.Write($"took over the Python peer's System cursor at record {recordId}");
            }
        }
        return cursors;
    }

    /// <summary>
    /// Sorted keys give a stable file. AtomicWrite replaces the whole file in one step.
    /// </summary>
    private void SaveCursors(Dictionary<string, long> cursors) =>
        AtomicWrite(CursorPath, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, long>(cursors, StringComparer.Ordinal)));

    /// <summary>The public status file, beside the state directory in <c>public/status.json</c>.</summary>
    public static string PublicStatusPath(string stateDirectory) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(stateDirectory).TrimEnd(Path.DirectorySeparatorChar))!,
            "public", "status.json");

    private void WritePublicStatus(SortedDictionary<string, object?> status)
    {
        // The status goes to a sibling of the state directory. For /var/lib/app/state/, trimming
        // gives /var/lib/app/state, whose parent yields /var/lib/app/public/status.json.
        var path = PublicStatusPath(configuration.StateDirectory);
        try
        {
            // The public folder is created when needed, because it lies outside the state
            // directory created at startup.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(status, StatusJson));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Write("public status not written: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the detection unchanged, so peers receive the fully enriched finding that Record
    /// built.
    /// </summary>
    private static Detection ForPeers(Detection detection) => detection;

    /// <summary>
    /// Maps the three restart categories to their alert kinds. Every other category is sent as a
    /// plain finding.
    /// </summary>
    private static string AlertKindFor(string category) => category switch
    {
        "host.restart_pending" => "restart_pending",
        "host.restart_window_soon" => "restart_soon",
        "host.restart_window_open" => "restart_window",
        _ => "finding",
    };

    /// <summary>
    /// The full status uses the same compact serializer options as the public one.
    /// </summary>
    private void WriteStatus(SortedDictionary<string, object?> status) =>
        AtomicWrite(Path.Combine(configuration.StateDirectory, "status.json"), JsonSerializer.SerializeToUtf8Bytes(status, StatusJson));

    /// <summary>How often the startup places are scanned again.</summary>
    private static readonly TimeSpan PersistenceEvery = TimeSpan.FromMinutes(10);

    /// <summary>How long the decoy files go before every one of them is registered and checked again.</summary>
    public static readonly TimeSpan DecoyRecheck = TimeSpan.FromHours(6);

    /// <summary>
    /// Compact output, shared by both status files.
    /// </summary>
    private static readonly JsonSerializerOptions StatusJson = new() { WriteIndented = false };
}
