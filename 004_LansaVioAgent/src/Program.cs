/*
 * Command-line entry point of the host agent: Main hands the arguments to RunAsync, which picks a
 * command by the first argument. That command either runs a long-lived sensor, service or firewall
 * helper, or performs one task and prints a JSON or text result. Options turns the remaining
 * --name value pairs into a dictionary and Required pulls mandatory ones out of it, so most
 * commands first load an AgentConfiguration from --config. Enrollment either writes an offline key
 * and signing request, or fetches a certificate from the server and rewrites the configuration in
 * place. Expected failures are thrown as exceptions, which Main turns into one stderr line and
 * exit code 1.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using LansaVio.Core;
using LansaVio.Core.Alerts;
using LansaVio.Core.Correlation;
using LansaVio.Core.Deception;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Licensing;
using LansaVio.Core.Model;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Core.Upgrade;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// Static holder for the command dispatcher and its helpers; apart from the read-only Version it
/// keeps no state, so each command works only from its arguments and the files it reads.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Read once from the assembly when the class is first used; both the version command and the
    /// user agent given to the probe publisher reuse it.
    /// </summary>
    public static readonly string Version = ProductVersion.Of(typeof(Program).Assembly);
    /// <summary>
    /// Built on each read from Version; for example, a version of 1.2.3 gives
    /// lansavio-host-agent/1.2.3-dotnet.
    /// </summary>
    public static string UserAgent => $"lansavio-host-agent/{Version}-dotnet";

    /// <summary>
    /// Returns the command's exit code. Only the exception types in the filter below are turned
    /// into a message, and any other type is not caught here and leaves Main unhandled.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            return await RunAsync(args).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or System.Text.Json.JsonException
            or CorrelationException or CryptographicException or UnauthorizedAccessException
            or FormatException or EnrollmentException or BlockExecutorException
            // Refusals of the elevated jobs: a pid with no process or past int, nft or systemctl absent.
            or InvalidOperationException or OverflowException or System.ComponentModel.Win32Exception)
        {
            // Only the message is printed, without a stack trace, prefixed with the program name
            // so it reads as one line in a terminal or service log.
            await Console.Error.WriteLineAsync($"lansavio-agent: {exception.Message}")
                .ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>
    /// Commands that parse their own arguments are handled before the shared Options call: license,
    /// doctor, support-bundle, mode, isolation, quarantine and resume. Options would reject plain
    /// words such as a subcommand or a file name in their argument lists.
    /// </summary>
    private static async Task<int> RunAsync(string[] args)
    {
        if (args.Length == 0 || args[0] is "-h" or "--help" or "help")
        {
            Console.WriteLine("usage: lansavio-agent run|service|check --config <file>");
            Console.WriteLine("       lansavio-agent install [--config <agent.json>] [--private <dir>] [--no-audit-policy] [--threat-feeds on|local|off]   (elevated)");
            Console.WriteLine("                           [--enroll-server host:port --enroll-code <code> --enroll-fingerprint sha256:...]");
            Console.WriteLine("       lansavio-agent uninstall [--remove-data] [--keep-program]                           (elevated)");
            Console.WriteLine("       lansavio-agent enroll --sensor-id <id> --dir <dir>   (offline: a key and a signing request)");
            Console.WriteLine("       lansavio-agent enroll --server <host:port|url> --code <code> --fingerprint sha256:... [--sensor-id <id>] [--config <file>]");
            Console.WriteLine("       lansavio-agent enroll --from-file <enroll.env> [--sensor-id <id>] [--config <file>]   (LANSAVIO_SERVER=, LANSAVIO_ENROLL_CODE=,");
            Console.WriteLine("                           LANSAVIO_SERVER_FINGERPRINT=; the code stays off the command line)");
            Console.WriteLine("       add --defer to either: check and leave the enrollment to the service, which retries until the server answers");
            Console.WriteLine("       lansavio-agent renew --config <file>   (renew this sensor's certificate with the LansaVio server now)");
            Console.WriteLine("       lansavio-agent license show [--config <file>] | license install <file> [--config <file>]   (elevated)");
            Console.WriteLine("       lansavio-agent probe --config <file> [--count N] [--seconds S] [--with-test-observation]");
            Console.WriteLine("       lansavio-agent text-test --config <file>   (one test text through server_watch.text)");
            Console.WriteLine("       lansavio-agent alert-test --config <file>   (one test alert on every configured channel)");
            Console.WriteLine("       lansavio-agent response-cleanup   (elevated: remove every firewall block LansaVio added)");
            Console.WriteLine("       lansavio-agent prepare-decoys --config <file>   (Linux, as root before the service starts: the bait folder)");
            Console.WriteLine("       lansavio-agent firewall-helper --config <file> [--console]   (Windows: the LansaVioFirewall service, as LocalSystem)");
            Console.WriteLine("       lansavio-agent firewall-helper --ping   (elevated: ask the running firewall helper whether it answers)");
            Console.WriteLine("       lansavio-agent upgrade-from-aegis   (Linux, as root: takes over an Aegis 0.4.x sensor's folders; the package runs it)");
            Console.WriteLine("       lansavio-agent verify-log --config <file>   (check the hash chain of the local findings log)");
            Console.WriteLine("       lansavio-agent snapshots --config <file>   (list the incident snapshots kept on this machine)");
            Console.WriteLine("       lansavio-agent quarantine release --config <file>   (elevated: lift the quarantine now)");
            Console.WriteLine("       lansavio-agent resume --pid <n>   (elevated: let a process LansaVio froze run again)");
            Console.WriteLine("       lansavio-agent version");
            Array.ForEach(AgentSupportCommand.Usage, Console.WriteLine);
            Array.ForEach(SensorModeCommand.Usage, Console.WriteLine);
            if (OperatingSystem.IsWindows()) Array.ForEach(ApplicationIsolationCommand.Usage, Console.WriteLine);
            // An empty command line is a usage error and exits with 2; an explicit help request
            // exits with 0.
            return args.Length == 0 ? 2 : 0;
        }
        if (args[0] == "license")
            return AgentLicense.Run(args, Console.Out, Console.Error, DefaultConfigurationPath());
        if (args[0] is "doctor" or "support-bundle")
            return await AgentSupportCommand.RunAsync(args, Console.Out).ConfigureAwait(false);
        if (args[0] == "mode")
            return await SensorModeCommand.RunAsync(args, Console.Out).ConfigureAwait(false);
        if (args[0] == "isolation")
        {
            if (!OperatingSystem.IsWindows())
                throw new ArgumentException("application isolation is for Windows");
            return await ApplicationIsolationCommand.RunAsync(args, Console.Out).ConfigureAwait(false);
        }
        if (args[0] == "quarantine")
        {
            // Only the exact form quarantine release is accepted; any other word in the second
            // position is a usage error.
            if (args.Length < 2 || args[1] != "release")
                throw new ArgumentException("usage: lansavio-agent quarantine release --config <file>");
            // Options starts reading at index 1 of the array it is given, so slicing from args[1]
            // makes it skip the word release as well as quarantine.
            AgentConfiguration configuration = AgentConfiguration.Load(
                Required(Options(args[1..]), "--config"));
            // A Containment built only to release. Response settings fall back to
            // ResponseSettings.Off when the configuration has none, and it gets an empty peer list
            // and a callback that always answers false.
            Containment containment = new(configuration.Response ?? ResponseSettings.Off,
                configuration.StateDirectory, new AgentLog(configuration.StateDirectory, Console.Out),
                Array.Empty<PeerEndpoint>(), () => false);
            Console.WriteLine(await containment.ReleaseAsync("released by hand", CancellationToken.None)
                .ConfigureAwait(false));
            return 0;
        }
        if (args[0] == "resume")
        {
            // NumberStyles.None accepts digits only. A sign or spaces raise FormatException and a
            // value past int raises OverflowException, and Main reports both with exit code 1.
            int pid = int.Parse(Required(Options(args), "--pid"),
                NumberStyles.None, CultureInfo.InvariantCulture);
            // On Windows, a caller for whom MayChangeFirewall is false asks the running helper
            // service to resume the process. Otherwise, including on every non-Windows system, the
            // process is resumed here directly through ProcessFreezer.
            string resumeResult = OperatingSystem.IsWindows() && !FirewallHelperClient.MayChangeFirewall()
                ? await new FirewallHelperClient().ResumeAsync(pid, CancellationToken.None)
                    .ConfigureAwait(false)
                : ProcessFreezer.Resume(pid);
            Console.WriteLine(resumeResult);
            return 0;
        }
        // From here on every command takes its options from args[1] onward, so a missing value or
        // a stray word fails before any command runs.
        Dictionary<string, string> options = Options(args);
        switch (args[0])
        {
            case "version":
                Console.WriteLine($"lansavio-agent {Version}");
                return 0;
            case "check":
                return Check(AgentConfiguration.Load(Required(options, "--config")));
            case "run":
            {
                AgentConfiguration configuration = AgentConfiguration.Load(Required(options, "--config"));
                using CancellationTokenSource stopping = new();
                // Ctrl+C and SIGTERM both cancel the same token. Setting Cancel to true suppresses
                // the default termination, so SensorHost.RunAsync can return on its own and the
                // command exits with 0.
                Console.CancelKeyPress += (_, eventArgs) =>
                {
                    eventArgs.Cancel = true;
                    stopping.Cancel();
                };
                using PosixSignalRegistration signals = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
                {
                    context.Cancel = true;
                    stopping.Cancel();
                });
                await SensorHost.RunAsync(configuration, new AgentLog(configuration.StateDirectory, Console.Out),
                    stopping.Token).ConfigureAwait(false);
                return 0;
            }
            case "service":
            {
                if (!OperatingSystem.IsWindows())
                    throw new ArgumentException("the service command is for Windows; use run under systemd");
                AgentConfiguration configuration = AgentConfiguration.Load(Required(options, "--config"));
                using AgentService service = new(configuration, new AgentLog(configuration.StateDirectory));
                // ServiceBase.Run blocks until the service stops, so ExitCode is read only after
                // the service has finished.
                ServiceBase.Run(service);
                return service.ExitCode;
            }
            case "install":
            {
                if (!OperatingSystem.IsWindows())
                    throw new ArgumentException(
                        "install is for Windows; the Linux package installs the systemd unit");
                // Threat feeds default to on. The value goes through
                // InstallerDefaults.ThreatFeedsValue before WindowsInstaller.Install runs, and the
                // return value of that call is not kept.
                string threatFeeds = options.GetValueOrDefault("--threat-feeds")
                    ?? "on";
                InstallerDefaults.ThreatFeedsValue(threatFeeds);
                // The third argument is true unless --no-audit-policy is present.
                // EnrollmentRequest.FromInstallOptions receives the whole option set, so the
                // --enroll-* options reach the installer through it.
                return WindowsInstaller.Install(options.GetValueOrDefault("--config"),
                    options.GetValueOrDefault("--private"), !options.ContainsKey("--no-audit-policy"),
                    Console.Out, EnrollmentRequest.FromInstallOptions(options), threatFeeds);
            }
            case "upgrade-from-aegis":
                if (OperatingSystem.IsWindows())
                    throw new ArgumentException(
                        "on Windows the installer upgrades by itself (lansavio-agent install, or the MSI)");
                // Refused on Windows. Elsewhere it works on the folders listed in
                // AegisUpgrade.LinuxSensorFolders and prints whether the earlier installation was
                // found, together with the steps taken.
                UpgradeResult aegisUpgrade = AegisUpgrade.MoveAndRewrite(AegisUpgrade.LinuxSensorFolders);
                // SortedDictionary with ordinal comparison fixes the key order of the printed
                // JSON, here and in the other JSON outputs below.
                Console.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["upgraded_from_aegis"] = aegisUpgrade.FoundAegis,
                    ["steps"] = aegisUpgrade.Steps,
                }));
                return 0;
            case "uninstall":
                if (!OperatingSystem.IsWindows())
                    throw new ArgumentException("uninstall is for Windows");
                return WindowsInstaller.Uninstall(options.ContainsKey("--remove-data"),
                    options.ContainsKey("--keep-program"), Console.Out);
            // Case order matters: --defer is tested first, so --defer given together with --server
            // only records the request for the service and does not contact the server now.
            case "enroll" when options.ContainsKey("--defer"):
                EnrollmentRequest deferredRequest = EnrollmentRequest.FromOptions(options, Console.Error);
                // With no --config the request is tied to the platform default configuration path;
                // the current UTC time is passed along with it.
                DeferredRequest deferred = DeferredEnrollment.Defer(deferredRequest,
                    options.GetValueOrDefault("--config") ?? DefaultConfigurationPath(), DateTimeOffset.UtcNow);
                Console.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["deferred"] = true,
                    ["sensor_id"] = deferred.SensorId,
                    ["server"] = deferred.Server.ToString(),
                    ["configuration"] = deferred.Configuration,
                    ["pending"] = deferred.PendingFile,
                    ["next"] = (OperatingSystem.IsWindows() ? "Restart-Service LansaVio" : "systemctl restart lansavio-sensor") + ": the service enrolls at start and tries again until the server answers (status.json, enrollment)",
                }));
                return 0;
            // Online enrollment, either from --server with its code and fingerprint or from an
            // env-style file read by EnrollmentRequest.FromOptions.
            case "enroll" when options.ContainsKey("--server") || options.ContainsKey("--from-file"):
                EnrollmentRequest request = EnrollmentRequest.FromOptions(options, Console.Error);
                return await EnrollWithServerAsync(request.Server.ToString(), request.Code,
                    request.Fingerprint, request.SensorId,
                    options.GetValueOrDefault("--config") ?? DefaultConfigurationPath())
                    .ConfigureAwait(false);
            // Any other enroll is the offline form and needs both --sensor-id and --dir.
            case "enroll":
                return Enroll(Required(options, "--sensor-id"), Required(options, "--dir"));
            case "verify-log":
            {
                AgentConfiguration configuration = AgentConfiguration.Load(Required(options, "--config"));
                string findingsDirectory = Path.Combine(configuration.StateDirectory, "findings");
                // Both log files are passed, the .1 file before the current one. Verify returns
                // null when the chain holds and otherwise the place where it first breaks, with
                // the count of verified lines in lines.
                string? firstBroken = FindingsChain.Verify(
                    [Path.Combine(findingsDirectory, "findings.1.jsonl"),
                     Path.Combine(findingsDirectory, "findings.jsonl")], out long lines);
                Console.WriteLine(firstBroken == null
                    ? $"findings log intact: {lines} chained lines verified"
                    : $"findings log BROKEN at {firstBroken}");
                // A broken chain exits with 1, so scripts can tell it apart from an intact log.
                return firstBroken == null ? 0 : 1;
            }
            case "snapshots":
            {
                AgentConfiguration snapshotConfiguration = AgentConfiguration.Load(Required(options, "--config"));
                // Prints the snapshot folder first, then each file that List returns, indented by
                // two spaces.
                IncidentSnapshot snapshots = new(snapshotConfiguration.StateDirectory);
                Console.WriteLine(snapshots.Directory);
                foreach (string file in snapshots.List()) Console.WriteLine($"  {file}");
                return 0;
            }
            case "renew":
                return await CertificateRenewer.RunCommandAsync(
                    AgentConfiguration.Load(Required(options, "--config")), Console.Out).ConfigureAwait(false);
            // --count defaults to 3 heartbeats and --seconds to 20; both are parsed as plain
            // digits only, like --pid.
            case "probe":
                return await ProbeAsync(AgentConfiguration.Load(Required(options, "--config")),
                    int.Parse(options.GetValueOrDefault("--count", "3"), NumberStyles.None, CultureInfo.InvariantCulture),
                    int.Parse(options.GetValueOrDefault("--seconds", "20"), NumberStyles.None, CultureInfo.InvariantCulture),
                    options.ContainsKey("--with-test-observation")).ConfigureAwait(false);
            case "alert-test":
            {
                // One alert across every configured channel, delivered now, reported as
                // the per-channel status the router publishes.
                AgentConfiguration alertConfiguration = AgentConfiguration.Load(Required(options, "--config"));
                // Fails with a message when the configuration has no alerts section, before any
                // folder is created.
                AlertSettings alerts = alertConfiguration.Alerts
                    ?? throw new ArgumentException("the configuration has no alerts section");
                TimeZoneInfo zone = alerts.ResolveZone();
                // The router gets its own alert-test folder under the state directory, created
                // first, to keep its queue files in.
                string queueDirectory = Path.Combine(alertConfiguration.StateDirectory, "alert-test");
                Directory.CreateDirectory(queueDirectory);
                AlertRouter router = new(alerts, queueDirectory,
                    alerts.CreateChannels(queueDirectory, zone), zone);
                // The last argument is test: followed by a fresh 32-digit hexadecimal GUID (format
                // N), so each run's message carries a distinct value there.
                router.Enqueue(new AlertMessage("test", Severity.High,
                    $"{alertConfiguration.SensorId}: test alert",
                    "This is a test of the LansaVio alert channels.", alertConfiguration.SensorId,
                    DateTimeOffset.UtcNow, "test:" + Guid.NewGuid().ToString("N")));
                // Delivery is triggered once, with the current time. The printed status is what
                // the router reports afterwards, and the command exits with 0 whatever that status
                // shows.
                await router.DeliverAsync(DateTimeOffset.UtcNow, CancellationToken.None)
                    .ConfigureAwait(false);
                Console.WriteLine(JsonSerializer.Serialize(router.Status(),
                    new JsonSerializerOptions { WriteIndented = true }));
                return 0;
            }
            case "firewall-helper":
            {
                if (!OperatingSystem.IsWindows())
                    throw new ArgumentException(
                        "the firewall helper is for Windows; Linux blocks through nftables from the sensor itself");
                // --ping only asks the running helper for an answer and prints it; no
                // configuration is read.
                if (options.ContainsKey("--ping"))
                {
                    string pingResult = await new FirewallHelperClient().PingAsync(CancellationToken.None).ConfigureAwait(false);
                    Console.WriteLine($"firewall-helper: {pingResult}");
                    return 0;
                }
                // The configuration path is made absolute before it is handed to the server, so it
                // does not depend on the working directory the helper runs in.
                string helperConfiguration = Path.GetFullPath(Required(options, "--config"));
                AgentConfiguration loadedConfiguration = AgentConfiguration.Load(helperConfiguration);
                // The helper logs into its own firewall-helper folder under the state directory,
                // and echoes to the console only with --console.
                AgentLog log = new(Path.Combine(loadedConfiguration.StateDirectory, "firewall-helper"),
                    options.ContainsKey("--console") ? Console.Out : null);
                WindowsFirewallExecutor helperExecutor = new(ProcessCommandRunner.Default);
                ApplicationIsolationService isolation = new(
                    new ApplicationIsolationStore(),
                    new WindowsApplicationIsolation(ProcessCommandRunner.Default), log);
                FirewallHelperServer server = new(helperConfiguration, log, helperExecutor,
                    isolation: isolation, sessions: new WindowsSessionControl());
                // --console runs the helper in the foreground until Ctrl+C. Without it, the same
                // server runs inside a Windows service and the service's exit code is returned.
                if (options.ContainsKey("--console"))
                {
                    using CancellationTokenSource stopping = new();
                    Console.CancelKeyPress += (_, eventArgs) =>
                    {
                        eventArgs.Cancel = true;
                        stopping.Cancel();
                    };
                    await server.RunAsync(stopping.Token).ConfigureAwait(false);
                    return 0;
                }
                using FirewallHelperService service = new(server, log);
                ServiceBase.Run(service);
                return service.ExitCode;
            }
            case "prepare-decoys":
            {
                DecoySettings decoys = AgentConfiguration.Load(Required(options, "--config")).Decoys;
                // Windows, and configurations with bait files off, both end here with exit 0 after
                // printing why.
                if (!decoys.Files || OperatingSystem.IsWindows())
                {
                    Console.WriteLine("prepare-decoys: nothing to prepare"
                        + (OperatingSystem.IsWindows() ? " (the installer prepares Windows)" : " (bait files are off)"));
                    return 0;
                }
                string directory = decoys.Directory(false);
                Directory.CreateDirectory(directory);
                // The folder gets mode 0755: the owner has full access, while group and others may
                // read and enter it.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite
                                                    | UnixFileMode.UserExecute | UnixFileMode.GroupRead
                                                    | UnixFileMode.GroupExecute | UnixFileMode.OtherRead
                                                    | UnixFileMode.OtherExecute);
                Console.WriteLine($"prepare-decoys: bait folder {directory}");
                return 0;
            }
            case "response-cleanup":
            {
                // The platform picks the executor: Windows firewall commands on Windows, and
                // nftables elsewhere, using the program that NftablesExecutor.LocateProgram finds.
                IBlockExecutor executor = OperatingSystem.IsWindows()
                    ? new WindowsFirewallExecutor(ProcessCommandRunner.Default)
                    : new NftablesExecutor(ProcessCommandRunner.Default, NftablesExecutor.LocateProgram());
                // Cleanup goes through the IBlockExecutorFeatures view of the executor, and its
                // text result is printed as it is.
                string? cleanup = await ((IBlockExecutorFeatures)executor).CleanupAsync(CancellationToken.None).ConfigureAwait(false);
                Console.WriteLine($"response-cleanup: {cleanup}");
                return 0;
            }
            case "text-test":
            {
                ServerWatchSettings? serverWatch = AgentConfiguration.Load(Required(options, "--config")).ServerWatch;
                // Both the text credentials and the recipient are needed; if either is missing,
                // the command ends with an ArgumentException.
                if (serverWatch?.TextCredentials is null || serverWatch.TextTo is null)
                    throw new ArgumentException(
                        "text-test needs server_watch.text in the configuration");
                string textResult = await new TwilioTexts(serverWatch.TextCredentials,
                    serverWatch.TextTo).SendAsync(
                    $"LansaVio: test text from {serverWatch.WatcherName}. If the server goes down, this PC texts you directly.",
                    CancellationToken.None).ConfigureAwait(false);
                Console.WriteLine($"text-test: {textResult}");
                // Only the exact result sent counts as success; any other text exits with 1.
                return textResult == "sent" ? 0 : 1;
            }
            default:
                throw new ArgumentException($"unknown command: {args[0]}");
        }
    }

    /// <summary>
    /// Validates a configuration and, unless quiet, prints a one-line JSON summary. Problems are
    /// thrown as exceptions rather than returned, so the result is 0 whenever the method returns.
    /// </summary>
    internal static int Check(AgentConfiguration configuration, bool quiet = false)
    {
        CorrelationSettings? correlation = configuration.Correlation;
        // Without a correlation section the configuration is local only: no certificate is
        // checked, and the summary lists the local sources instead.
        if (correlation == null)
        {
            if (!quiet)
            {
                SortedDictionary<string, object?> result = new(StringComparer.Ordinal)
                {
                    ["ok"] = true,
                    ["config"] = configuration.Path,
                    ["sensor_id"] = configuration.SensorId,
                    ["mode"] = configuration.Mode,
                };
                // Event channels and Sysmon settings apply only on Windows. Elsewhere these keys
                // are written as null, and sources names the fixed set of non-Windows inputs.
                result["event_channels"] = OperatingSystem.IsWindows() ? configuration.EventChannels : null;
                result["sysmon"] = OperatingSystem.IsWindows() ? configuration.Sysmon : null;
                result["sources"] = OperatingSystem.IsWindows() ? null : "journal,files,network,reboot-required";
                result["threat_feeds"] = configuration.ThreatFeeds.ToString();
                result["cycle_seconds"] = configuration.CycleSeconds;
                Console.WriteLine(JsonSerializer.Serialize(result));
            }
            return 0;
        }
        CertificateRenewer.Recover(correlation);
        using CorrelationTls tls = CorrelationTls.Load(correlation.TlsCaFile, correlation.TlsCertFile, correlation.TlsKeyFile);
        // A certificate issued by an Aegis server is still accepted, and "upgrading" reports it.
        // Its identity must match sensor_id just like a LansaVio certificate.
        string certificateSensorId = AegisUpgrade.SensorIdOrAegis(tls.Certificate,
            out bool upgrading);
        // The identity read from the certificate must equal correlation.sensor_id exactly; a
        // mismatch throws, and Main prints it with exit code 1.
        if (certificateSensorId != correlation.SensorId)
            throw new ArgumentException($"certificate identity {certificateSensorId} does not match sensor_id {correlation.SensorId}");
        // Trusts is asked twice, once with true and once with false, and both must pass for the
        // certificate to be accepted.
        if (!tls.Trusts(tls.Certificate, true) || !tls.Trusts(tls.Certificate, false))
            throw new ArgumentException("the certificate does not chain to the configured CA for both TLS roles");
        // In quiet mode a passing check prints nothing and just returns 0.
        if (quiet) return 0;
        // certificate_not_after is the expiry converted to UTC in round-trip ISO 8601 form, and
        // tunnel is true whenever an SSH command is configured.
        SortedDictionary<string, object?> output = new(StringComparer.Ordinal)
        {
            ["ok"] = true,
            ["config"] = configuration.Path,
            ["sensor_id"] = correlation.SensorId,
            ["mode"] = configuration.Mode,
            ["certificate_not_after"] = tls.Certificate.NotAfter.ToUniversalTime()
                .ToString("o", CultureInfo.InvariantCulture),
            ["certificate_upgrade"] = upgrading
                ? "issued by an Aegis server (urn:aegis:sensor): the sensor renews it with its LansaVio server when it starts; until then the LansaVio server accepts it only for that renewal"
                : null,
            ["listen"] = correlation.ListenHost + ":" + correlation.ListenPort.ToString(CultureInfo.InvariantCulture),
            ["peers"] = correlation.Peers,
            ["peer_sensor_ids"] = correlation.PeerSensorIds,
            ["event_channels"] = OperatingSystem.IsWindows() ? configuration.EventChannels : null,
            ["sources"] = OperatingSystem.IsWindows() ? null : "journal,files,network,reboot-required",
            ["tunnel"] = configuration.SshCommand != null,
            ["cycle_seconds"] = configuration.CycleSeconds,
        };
        Console.WriteLine(JsonSerializer.Serialize(output));
        return 0;
    }

    /// <summary>
    /// Tests the link to the server end to end. It starts a listener and a publisher on the
    /// configured TLS material, publishes count heartbeats plus an optional high-severity test
    /// observation, waits the full number of seconds, and then compares deliveries with what was
    /// queued.
    /// </summary>
    private static async Task<int> ProbeAsync(AgentConfiguration configuration, int count, int seconds, bool withObservation)
    {
        CorrelationSettings settings = configuration.Correlation
            ?? throw new ArgumentException("probe tests the link to the LansaVio server; this configuration has none (local only)");
        using CorrelationTls tls = CorrelationTls.Load(settings.TlsCaFile, settings.TlsCertFile, settings.TlsKeyFile);
        // The receiver collects the metrics and the last-seen times of remote sensors that the
        // summary prints at the end.
        CorrelationReceiver probeReceiver = new(settings);
        await using CorrelationListener listener = new(settings, tls, probeReceiver);
        await using CorrelationPublisher publisher = new(settings, tls, UserAgent);
        // Both are started before anything is published, and the await using declarations dispose
        // them when the method returns.
        listener.Start();
        publisher.Start();
        // expected counts only the envelopes the publisher accepted for queueing. Each accepted
        // envelope should then be delivered once, to one peer.
        int expected = 0;
        // Publish returning false means the envelope was not queued, so it is left out of
        // expected.
        for (int index = 0; index < count; index++)
            if (publisher.Publish(CorrelationEnvelope.FromDetection(settings.SensorId,
                new Detection("sensor.heartbeat", Severity.Info,
                    "Authenticated monitoring peer is alive; not a security incident."),
                "127.0.0.1")))
                expected++;
        // The test observation carries the configured host IP, whereas the heartbeats carry
        // 127.0.0.1.
        if (withObservation && publisher.Publish(CorrelationEnvelope.FromDetection(settings.SensorId,
            new Detection("host.service_change", Severity.High,
                "Interoperability probe; not a security event."), configuration.HostIp)))
            expected++;
        Stopwatch limit = Stopwatch.StartNew();
        // The wait always lasts the full time, checked every 250 ms, even when everything was
        // delivered earlier; for example, --seconds 20 keeps the command running for about 20
        // seconds.
        while (limit.Elapsed < TimeSpan.FromSeconds(seconds))
            await Task.Delay(250).ConfigureAwait(false);
        IReadOnlyDictionary<string, long> sent = publisher.Metrics.AsDictionary();
        // Both kinds of delivery count toward the total, read from the publisher metrics keys
        // delivered and response_exempt_delivered.
        long delivered = sent["delivered"] + sent["response_exempt_delivered"];
        Console.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["expected_deliveries"] = expected,
            ["delivered"] = delivered,
            ["publisher"] = publisher.Status(),
            ["listener"] = listener.Status(),
            ["receiver"] = probeReceiver.Metrics.AsDictionary(),
            ["remote_sensors_last_seen"] = probeReceiver.RemoteSensorsLastSeen,
        }));
        // With 3 heartbeats and the test observation, 4 deliveries are needed, whatever the
        // number of peers. Any other total exits with 2.
        return delivered == expected ? 0 : 2;
    }

    /// <summary>
    /// Used when a command gets no --config: agent.json in its folder under the common application
    /// data folder on Windows, and a fixed /etc path elsewhere.
    /// </summary>
    private static string DefaultConfigurationPath()
    {
        return OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LansaVio", "agent.json")
            : "/etc/lansavio-sensor/agent.json";
    }

    /// <summary>
    /// Online enrollment. It creates a P-256 key here, sends the enrollment request with the code
    /// to the server and hands EnrollmentClient the expected fingerprint. It then stores the key,
    /// certificate and CA beside the configuration and writes the returned correlation section into
    /// it.
    /// </summary>
    private static async Task<int> EnrollWithServerAsync(string server, string code, string fingerprint,
        string? sensorId, string configurationPath)
    {
        // Every file path hangs off the configuration's folder; for example,
        // /etc/lansavio-sensor/agent.json gives /etc/lansavio-sensor/private/s1-key.pem for sensor
        // s1.
        string directory = Path.GetDirectoryName(Path.GetFullPath(configurationPath))!;
        // An existing configuration is edited as a JSON tree, so keys this method does not set are
        // kept. Otherwise a default one is built from the machine name and a state directory
        // derived from the path.
        System.Text.Json.Nodes.JsonObject configuration = File.Exists(configurationPath)
            ? System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(configurationPath))!.AsObject()
            : System.Text.Json.Nodes.JsonNode.Parse(InstallerDefaults.Configuration(
                Environment.MachineName, DeferredEnrollment.DefaultStateDirectory(configurationPath),
                "127.0.0.1", "on"))!.AsObject();
        // The sensor id comes from --sensor-id first, then the top-level sensor_id, then
        // correlation.sensor_id; with none of them the command fails.
        sensorId ??= configuration["sensor_id"]?.GetValue<string>()
            ?? configuration["correlation"]?["sensor_id"]?.GetValue<string>()
            ?? throw new ArgumentException("--sensor-id is required: the configuration names no sensor");
        // The id goes through SafeSensorIdPublic before it is used in any file name below.
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        string privateDirectory = Path.Combine(directory, "private");
        string keyPath = Path.Combine(privateDirectory, sensorId + "-key.pem");
        string certificatePath = Path.Combine(privateDirectory, sensorId + "-cert.pem");
        string caPath = Path.Combine(privateDirectory, "server-ca.pem");
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        EnrollmentClient client = new(new Uri(server), fingerprint);
        // The server is contacted before anything is written, so a refused code or an unreachable
        // server leaves the disk as it was.
        EnrollmentResult result = await client.EnrollAsync(sensorId, code, key, CancellationToken.None).ConfigureAwait(false);
        Directory.CreateDirectory(privateDirectory);
        // The private key exists only in memory until enrollment succeeds. On non-Windows systems
        // it is then limited to owner read and write (0600).
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(certificatePath, result.CertificatePem);
        File.WriteAllText(caPath, result.CaPem);
        // The correlation section is serialized and parsed back into a node, so it can replace the
        // correlation key in the JSON tree.
        System.Text.Json.Nodes.JsonNode correlationSection = System.Text.Json.Nodes.JsonNode.Parse(
            JsonSerializer.Serialize(result.CorrelationSection(caPath, certificatePath, keyPath))) !;
        configuration["correlation"] = correlationSection;
        configuration["sensor_id"] = sensorId;
        // The old file is copied to .before-enroll, overwriting any earlier copy, so only the
        // state just before the latest enrollment is kept.
        if (File.Exists(configurationPath))
            File.Copy(configurationPath, configurationPath + ".before-enroll", overwrite: true);
        File.WriteAllText(configurationPath,
            configuration.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The rewritten file is loaded again through AgentConfiguration to get its license file
        // and state directory, so AgentLicense.Adopt receives the paths as the configuration
        // resolves them.
        AgentConfiguration stateDirectory = AgentConfiguration.Load(configurationPath);
        // The license returned by the server is handed over with the embedded PEM public key and
        // the current UTC time, and the outcome appears as text under license in the printed JSON.
        LicenseAdoptionResult licenseResult = AgentLicense.Adopt(stateDirectory.LicenseFile, stateDirectory.StateDirectory,
            result.License,
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmVIJ2Fl8tQhGmc7eyLmIP5ASsZW+\nJpTRNIykH+qVGne5c99xD65LIlEyPwdoIKfrrZMapqZVO9n0UMz02mEdLw==\n-----END PUBLIC KEY-----\n",
            DateTimeOffset.UtcNow);
        Console.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sensor_id"] = sensorId,
            ["server"] = result.ListenerUrl,
            ["configuration"] = configurationPath,
            ["key"] = keyPath,
            ["certificate"] = certificatePath,
            ["ca"] = caPath,
            ["license"] = licenseResult.ToString(),
            ["next"] = OperatingSystem.IsWindows() ? "Restart-Service LansaVio" : "systemctl restart lansavio-sensor",
        }));
        return 0;
    }

    /// <summary>
    /// Offline enrollment: creates a P-256 key and a certificate signing request for CN=&lt;sensor
    /// id&gt;, and leaves the signing to an outside CA.
    /// </summary>
    private static int Enroll(string sensorId, string directory)
    {
        CorrelationConstants.SafeSensorIdPublic(sensorId);
        Directory.CreateDirectory(directory);
        string keyPath = Path.Combine(directory, sensorId + "-key.pem");
        string requestPath = Path.Combine(directory, sensorId + ".csr");
        // An existing key stops the command. The key file is also opened with CreateNew, so it is
        // never overwritten, even if it appears after this check.
        if (File.Exists(keyPath))
            throw new ArgumentException($"a key already exists at {keyPath}; remove it deliberately to re-enroll");
        using ECDsa privateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new("CN=" + sensorId, privateKey, HashAlgorithmName.SHA256);
        // The request carries two subject alternative names, marked non-critical: the loopback
        // address and urn:lansavio:sensor: followed by the sensor id.
        SubjectAlternativeNameBuilder names = new();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddUri(new Uri("urn:lansavio:sensor:" + sensorId));
        request.CertificateExtensions.Add(names.Build(critical: false));
        // The key is written before the request, so if writing the request fails, the key stays on
        // disk and a rerun refuses until it is removed.
        using (FileStream stream = new(keyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new(stream))
            writer.Write(privateKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(requestPath, request.CreateSigningRequestPem());
        Console.WriteLine(JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sensor_id"] = sensorId,
            ["key"] = keyPath,
            ["request"] = requestPath,
            ["next"] = "sign the request with the monitoring CA, then place the certificate beside the key",
        }));
        return 0;
    }

    /// <summary>
    /// Turns the arguments after args[0] into a name-to-value map. A repeated option overwrites the
    /// earlier one; for example, run --config a.json --config b.json leaves --config set to b.json.
    /// </summary>
    private static Dictionary<string, string> Options(string[] args)
    {
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        for (int index = 1; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"unexpected argument: {args[index]}");
            // These switches take no value and are stored with an empty string, so callers test
            // them with ContainsKey.
            if (args[index] is "--with-test-observation" or "--no-audit-policy" or "--remove-data" or "--keep-program" or "--defer"
                    or "--ping" or "--console")
            {
                values[args[index]] = "";
                continue;
            }
            // Every other option takes the next argument as its value, whatever it looks like; for
            // example, --config --defer sets --config to --defer.
            if (index + 1 >= args.Length)
                throw new ArgumentException($"{args[index]} needs a value");
            values[args[index]] = args[++index];
        }
        return values;
    }

    private static string Required(Dictionary<string, string> options, string name)
    {
        // A missing option becomes an ArgumentException naming it, which Main prints as a one-line
        // error with exit code 1.
        if (!options.TryGetValue(name, out string? value))
            throw new ArgumentException($"{name} is required");
        return value;
    }
}
