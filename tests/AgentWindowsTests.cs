/*
 * Exercises the Windows-facing jobs through a recording command runner rather than real processes,
 * so their logic can be checked on any system: the isolation store and status, the installer's sc,
 * auditpol and icacls calls, and the doctor's failing checks. It also covers the certificate swap
 * markers and the deferred enrollment that gives up for good. Each test works in its own temporary
 * folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LansaVio.Agent;
using LansaVio.Core.Deception;
using LansaVio.Core.Enrollment;
using LansaVio.Core.Response;
using LansaVio.Core.Support;
using LansaVio.Platform.Windows;

namespace LansaVio.Tests;

/// <summary>The agent's Windows jobs where their logic runs anywhere, and the renewal and enrollment files.</summary>
public sealed class AgentWindowsTests
{
    /// <summary>
    /// Records every program and argument list it is given and answers through the supplied
    /// function, or with exit 0 and empty output when there is none; standard input is ignored.
    /// </summary>
    private sealed class RecordingRunner(Func<string, IReadOnlyList<string>, CommandResult>? answer = null) : ICommandRunner
    {
        public List<(string Program, IReadOnlyList<string> Arguments)> Calls { get; } = [];

        public Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string standardInput, CancellationToken token)
        {
            Calls.Add((program, arguments));
            return Task.FromResult(answer?.Invoke(program, arguments) ?? new CommandResult(0, "", ""));
        }

        /// <summary>
        /// Picks out the calls whose program path ends with the given name and joins each argument
        /// list with single spaces, which gives the exact command lines the assertions compare
        /// against.
        /// </summary>
        public List<string> Lines(string exe) =>
            Calls.Where(call => call.Program.EndsWith(exe, StringComparison.Ordinal)).Select(call => string.Join(' ', call.Arguments)).ToList();
    }

    private static string Temp() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Gives a self-signed certificate whose URI name is the sensor id taken from the subject after
    /// its "CN=" prefix, so "CN=s1" yields urn:lansavio:sensor:s1.
    /// </summary>
    private static X509Certificate2 Certificate(ECDsa key, string subject)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddUri(new Uri("urn:lansavio:sensor:" + subject[3..]));
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
    }

    [Fact]
    public async Task IsolationPolicyStoreAndItsVerdict()
    {
        string? distrust = null;
        // A distrust function that returns null lets Load accept the policy file; the first Load
        // on an empty folder gives the shared Empty policy instance.
        var store = new ApplicationIsolationStore(Temp(), _ => distrust, protect: false);
        Assert.Same(ApplicationIsolationPolicy.Empty, store.Load());
        var pinned = new string('a', 64);
        var tool = new IsolatedApplication("tool", @"C:\Tools\tool.exe", pinned);
        store.Save(store.Load().With(tool));
        Assert.Equal(tool, Assert.Single(store.Load().Applications));
        // Once the distrust function returns a reason, Load throws instead of handing back the
        // policy that was just saved.
        distrust = "the isolation policy can be changed by S-1-1-0";
        Assert.EndsWith("so it is not trusted", Assert.Throws<BlockExecutorException>(store.Load).Message);
        distrust = null;

        // Builds one rule as the firewall query reports it; together with all three profiles
        // enabled and a matching hash (pinned), StatusAsync returns 0.
        object Rule(string direction, string shown) => new Dictionary<string, string>
        {
            ["name"] = "LansaVio isolate tool " + direction, ["enabled"] = "True", ["direction"] = shown, ["action"] = "Block",
            ["profile"] = "Any", ["description"] = WindowsApplicationIsolation.Description, ["program"] = tool.Program,
        };
        var observed = JsonSerializer.Serialize(new
        {
            rules = new[] { Rule("out", "Outbound"), Rule("in", "Inbound") },
            profiles = new[] { "Domain", "Private", "Public" }.Select(name => new { name, enabled = "True" }),
        });
        var firewall = new WindowsApplicationIsolation(new RecordingRunner((_, _) => new CommandResult(0, observed, "")));
        Assert.Equal(0, await ApplicationIsolationCommand.StatusAsync(new Dictionary<string, string>(), new StringWriter(),
            store, firewall, _ => pinned));
        // The program was replaced and the operator names another one: not enforced, with both reasons.
        var output = new StringWriter();
        // A different hash and a different --program together yield NotEnforced, and the output
        // gives both reasons.
        Assert.Equal(ApplicationIsolationCommand.NotEnforced, await ApplicationIsolationCommand.StatusAsync(
            new Dictionary<string, string> { ["--id"] = "tool", ["--program"] = @"C:\Other\other.exe" }, output, store,
            firewall, _ => new string('b', 64)));
        // The expected text holds doubled backslashes, just as they appear in the output.
        Assert.Contains(@"tool isolates C:\\Tools\\tool.exe, not C:\\Other\\other.exe", output.ToString());
        Assert.Contains("the program was replaced", output.ToString());
    }

    [Fact]
    public async Task InstallWritesItsConfigurationAndSendsTheServiceAndAuditCommands()
    {
        var folder = Temp();
        var config = Path.Combine(folder, "agent.json");
        var steps = new List<string>();
        // Configure in local mode writes a fresh configuration with the state folder beside it,
        // local findings, Sysmon, file decoys, local-only feeds and no correlation.
        var written = WindowsInstaller.Configure(config, "local", steps);
        Assert.Equal(Path.Combine(folder, "state"), written.StateDirectory);
        Assert.True(written.LocalFindings && written.Sysmon && written.Decoys.Files && written.Correlation is null);
        Assert.Equal(ThreatFeedMode.LocalOnly, written.ThreatFeeds);
        // An existing configuration is left as it is: Configure only reads it back, and the file's
        // text is unchanged.
        File.WriteAllText(config, "{\"sensor_id\":\"kept\"}");
        Assert.Equal("kept", WindowsInstaller.Configure(config, "on", steps).SensorId);
        Assert.Equal("{\"sensor_id\":\"kept\"}", File.ReadAllText(config));

        // "query" exits with 1060, the Win32 code for a service that does not exist, so the
        // installer goes on to create both services.
        var sc = new RecordingRunner((_, arguments) => new CommandResult(arguments[0] == "query" ? 1060 : 0, "", ""));
        await WindowsInstaller.RegisterServicesAsync(sc, @"C:\Program Files\LansaVio\lansavio-agent.exe",
            @"C:\ProgramData\LansaVio\agent.json", steps, CancellationToken.None);
        var lines = sc.Lines("sc.exe");
        Assert.Contains("create LansaVioFirewall binPath= \"C:\\Program Files\\LansaVio\\lansavio-agent.exe\" firewall-helper "
            + "--config \"C:\\ProgramData\\LansaVio\\agent.json\" start= auto obj= LocalSystem DisplayName= LansaVio Firewall Helper", lines);
        Assert.Contains("create LansaVio binPath= \"C:\\Program Files\\LansaVio\\lansavio-agent.exe\" service "
            + "--config \"C:\\ProgramData\\LansaVio\\agent.json\" start= auto obj= NT SERVICE\\LansaVio DisplayName= LansaVio Sensor", lines);
        // sidtype is sent once, and only for the LansaVio service.
        Assert.Equal(["sidtype LansaVio unrestricted"], lines.Where(line => line.StartsWith("sidtype", StringComparison.Ordinal)));
        Assert.Contains("failureflag LansaVio 1", lines);
        // A service that runs already is started; one that will not start fails the install.
        await WindowsInstaller.StartServicesAsync(new RecordingRunner((_, _) => new CommandResult(1056, "", "")), steps, default);
        await Assert.ThrowsAsync<IOException>(() => WindowsInstaller.StartServicesAsync(
            new RecordingRunner((_, _) => new CommandResult(1053, "", "")), steps, default));

        var auditpol = new RecordingRunner();
        await WindowsInstaller.EnableAuditPolicyAsync(auditpol, DecoySettings.Default with { Files = true }, steps, default);
        var audit = auditpol.Lines("auditpol.exe");
        // File decoys bring the audit policy to six auditpol calls; one of the subcategories is
        // checked with success only.
        Assert.Equal(6, audit.Count);
        Assert.Contains("/set /subcategory:{0CCE9215-69AE-11D9-BED3-505054503030} /success:enable /failure:enable", audit);
        Assert.Contains("/set /subcategory:{0CCE9235-69AE-11D9-BED3-505054503030} /success:enable", audit);
        Assert.Contains(string.Join(' ', WindowsDecoys.EnableAuditArguments), audit);
        // A failing auditpol, here exit 5 with "Access is denied.", ends the step with
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => WindowsInstaller.EnableAuditPolicyAsync(
            new RecordingRunner((_, _) => new CommandResult(5, "", "Access is denied.")), DecoySettings.Default, steps, default));

        var icacls = new RecordingRunner();
        await WindowsInstaller.ProtectFoldersAsync(icacls, folder, [Path.Combine(folder, "private")], Path.Combine(folder, "public"),
            steps, default);
        // The well-known SIDs of LocalSystem and Administrators get full control and the service
        // SID gets modify, with inheritance removed; the public folder gains read and execute for
        // Users (S-1-5-32-545).
        var grant = " /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F *" + WindowsServiceSid.For("LansaVio") + ":(OI)(CI)M /q";
        // The order is asserted as well: the root folder first, then the private folder reset
        // recursively before its grant, then the public folder.
        Assert.Equal([folder + grant, Path.Combine(folder, "private") + " /reset /t /c /q", Path.Combine(folder, "private") + grant,
            Path.Combine(folder, "public") + " /grant *S-1-5-32-545:(OI)(CI)RX /q"], icacls.Lines("icacls.exe"));
    }

    [Fact]
    public async Task DoctorFailsWhatStopsTheSensor()
    {
        var folder = Temp();
        var config = Path.Combine(folder, "agent.json");
        File.WriteAllText(config, "{\"sensor_id\":\"s1\",\"response\":{\"enabled\":true}}");
        // systemd knows no unit and nft does not run.
        var runner = new RecordingRunner((program, _) => program == "systemctl"
            ? new CommandResult(0, "LoadState=not-found\n", "")
            : new CommandResult(program.EndsWith("nft", StringComparison.Ordinal) ? 127 : 0, "", "not found"));
        var options = new SensorSupportOptions { Elevated = true, Runner = runner };
        var report = await SensorDoctor.RunAsync(SensorLayout.Resolve(config), options, default);
        foreach (var check in new[] { "service", "licence", "nftables" })
        {
            Assert.Equal(DoctorStatus.Fail, report.Find(check)!.Status);
        }
        // The failing checks make the report's exit code 1.
        Assert.Equal(1, report.ExitCode);
    }

    [Fact]
    public void CertificateSwapIsFinishedOrDroppedAsItsMarkerSays()
    {
        var folder = Temp();
        var (certificate, key) = (Path.Combine(folder, "s1-cert.pem"), Path.Combine(folder, "s1-key.pem"));
        using var first = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var second = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Commit writes a matching pair, and with no leftover files Recover reports None.
        CertificateFiles.Commit(certificate, key, Certificate(first, "CN=s1").ExportCertificatePem(), first.ExportPkcs8PrivateKeyPem());
        Assert.True(CertificateFiles.Matches(certificate, key));
        Assert.Equal(CertificateSwapRecovery.None, CertificateFiles.Recover(certificate, key));

        // Cut short before the new pair was whole: dropped, the old pair stays.
        File.WriteAllText(key + CertificateFiles.NewSuffix, second.ExportPkcs8PrivateKeyPem());
        Assert.Equal(CertificateSwapRecovery.Abandoned, CertificateFiles.Recover(certificate, key));
        Assert.True(CertificateFiles.Matches(certificate, key));
        Assert.False(File.Exists(key + CertificateFiles.NewSuffix));

        // Cut short after the marker, with the key moved and the certificate not: finished.
        File.WriteAllText(key, second.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(certificate + CertificateFiles.NewSuffix, Certificate(second, "CN=s1").ExportCertificatePem());
        File.WriteAllText(certificate + CertificateFiles.SwapSuffix, "");
        Assert.False(CertificateFiles.Matches(certificate, key));
        Assert.Equal(CertificateSwapRecovery.Completed, CertificateFiles.Recover(certificate, key));
        Assert.True(CertificateFiles.Matches(certificate, key));
        Assert.False(File.Exists(certificate + CertificateFiles.SwapSuffix));
    }

    [Fact]
    public void DeferredEnrollmentFailsOnceForGood()
    {
        var folder = Temp();
        var config = Path.Combine(folder, "agent.json");
        File.WriteAllText(config, JsonSerializer.Serialize(new { sensor_id = "s1", state_dir = Path.Combine(folder, "state") }));
        var request = EnrollmentRequest.Create("127.0.0.1:8443", "ABCDEFGHJKLMNPQRSTUVWXYZ23",
            "sha256:" + new string('0', 64));
        DeferredEnrollment.Defer(request, config, DateTimeOffset.UtcNow);

        // A used code is refused by the server for good: the request is put aside and reported once.
        var refused = new DeferredEnrollment(AgentConfiguration.Load(config), null,
            enroll: (_, _, _, _) => Task.FromException<EnrollmentResult>(new EnrollmentException("the code was used", 410)));
        Assert.False(refused.Tick(DateTimeOffset.UtcNow, default));
        refused.Wait(TimeSpan.FromSeconds(10));
        // The pending file is renamed with FailedSuffix, and the failure finding can be taken
        // exactly once.
        Assert.False(File.Exists(refused.PendingFile));
        Assert.True(File.Exists(refused.PendingFile + DeferredEnrollment.FailedSuffix));
        Assert.Equal(DeferredEnrollment.FindingCategory, refused.TakeFailureFinding()!.Category);
        Assert.Null(refused.TakeFailureFinding());
    }
}
