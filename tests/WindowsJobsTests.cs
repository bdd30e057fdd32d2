/*
 * Exercises the agent's Windows-only jobs through a recording command runner and scripted
 * sessions, so their logic runs on any operating system. Runner keeps each call's arguments as one
 * line and returns whatever its callback chooses; assertions compare slices of those lines. The
 * helper-server test builds a server over a temporary config and isolation store, sends every
 * request through its text form and checks the success flag and the start of each reply. The other
 * tests check the netsh lines for quarantine and isolation, how firewall observations are parsed
 * and judged, installer service and group steps, and refusal messages off Windows.
 */
using System.IO.Pipes;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LansaVio.Agent;
using LansaVio.Core.Response;

namespace LansaVio.Tests;

/// <summary>The Windows-only jobs where their logic runs anywhere, and their refusal off Windows.</summary>
[Collection("Console")]
public sealed class WindowsJobsTests
{
    /// <summary>
    /// Only the arguments are recorded, not the program, so tests tell netsh from powershell only
    /// inside the callback; with no callback every call exits 0 with empty output.
    /// </summary>
    private sealed class Runner(Func<string, IReadOnlyList<string>, CommandResult>? answer = null) : ICommandRunner
    {
        public List<string> Lines { get; } = [];

        public Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string? standardInput, CancellationToken token)
        {
            Lines.Add(string.Join(' ', arguments));
            return Task.FromResult(answer?.Invoke(program, arguments) ?? new CommandResult(0, "", ""));
        }
    }

    private sealed class FakeSessions : ISessionControl
    {
        public IReadOnlyList<UserSession> Sessions() =>
            [new(1, "ann", true, null, TimeSpan.Zero, false), new(2, "bob", false, "198.51.100.2", TimeSpan.Zero, true)];
        public int? SessionOf(long processId) => 2;
        public Task<string> SignOffAsync(int sessionId, CancellationToken token) => Task.FromResult("WTSLogoffSession " + sessionId);
        public Task<string> LockConsoleAsync(int sessionId, CancellationToken token) => throw new InvalidOperationException();
        public Task<BannerResult> ShowBannerAsync(int sessionId, string message, TimeSpan duration, Func<string, bool> verifyPin,
            CancellationToken token) => throw new InvalidOperationException();
    }

    /// <summary>
    /// The isolation service below hashes every program to this Sha256, so the stored policy's hash
    /// matches what it reads.
    /// </summary>
    private static readonly IsolatedApplication Tool = new("tool", @"C:\Tools\tool.exe", new string('a', 64));

    /// <summary>What the observe script prints for rules of the given names (owned unless named "other"), all profiles on.</summary>
    private static string Observed(params string[] names) => JsonSerializer.Serialize(new
    {
        rules = names.Select(name => new
        {
            name, enabled = "True", direction = name.EndsWith(" in") ? "Inbound" : "Outbound", action = "Block", profile = "Any",
            description = name.Contains("other") ? "mine" : WindowsApplicationIsolation.Description, program = Tool.Program,
        }),
        profiles = new[] { "Domain", "Private", "Public" }.Select(name => new { name, enabled = "True" }),
    });

    [Fact]
    public async Task HelperServerAnswersEveryOperationTheClientSends()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var config = Path.Combine(folder, "agent.json");
        // The config enables responses for real but turns on neither quarantine nor process
        // freezing, which is why those requests are refused below.
        File.WriteAllText(config, """{"sensor_id":"s1","response":{"enabled":true,"dry_run":false}}""");
        // Powershell runs of the observe script print both tool rules as owned and enabled; other
        // powershell runs print "0"; netsh runs print nothing.
        var runner = new Runner((program, arguments) => new CommandResult(0, program != "powershell" ? ""
            : arguments[^1] == WindowsApplicationIsolation.ObserveScript ? Observed("LansaVio isolate tool out", "LansaVio isolate tool in") : "0", ""));
        var store = new ApplicationIsolationStore(folder, _ => null, protect: false);
        // The store must already hold a policy naming Tool, or the isolate and isolation-status
        // requests would have nothing to enforce.
        store.Save(ApplicationIsolationPolicy.Empty.With(Tool));
        var log = new AgentLog(null);
        // The pipe is never opened here, and its access list cannot be built off Windows.
        var server = new FirewallHelperServer(config, log, new WindowsFirewallExecutor(runner, "netsh", "powershell"),
            security: (PipeSecurity)RuntimeHelpers.GetUninitializedObject(typeof(PipeSecurity)), localAddresses: () => ["192.0.2.10"],
            isolation: new ApplicationIsolationService(store, new WindowsApplicationIsolation(runner, "netsh", "powershell"), log, _ => Tool.Sha256),
            sessions: new FakeSessions());
        // Each request goes through ToLine and Parse first, so the line format is tested as well
        // as the handler.
        async Task<FirewallHelperReply> Ask(FirewallHelperRequest request) => await server.AnswerAsync(FirewallHelperRequest.Parse(request.ToLine()), default);

        const string Refused = "the firewall helper refused: ";
        // Each request as FirewallHelperClient words it, whether it goes through, and how its answer begins.
        foreach (var (request, ok, says) in new (FirewallHelperRequest, bool, string)[]
        {
            (new("ping"), true, "LansaVio firewall helper "), (new("block", "203.0.113.7", "in"), true, "Windows Firewall rule LansaVio block 203.0.113.7"),
            (new("block", "192.0.2.10", "in"), false, Refused + "192.0.2.10 is an address of this machine"),
            (new("unblock", "203.0.113.7"), true, "removed Windows Firewall rule"), (new("cleanup"), true, "no Windows Firewall rule"),
            (new("signoff", address: "198.51.100.2", sessionId: "2"), true, "WTSLogoffSession 2"),
            (new("signoff", address: "198.51.100.2", sessionId: "1"), false, Refused + "the console session"),
            (new("quarantine", ""), false, Refused + "response.quarantine is not enabled"),
            (new("suspend", pid: "4242"), false, Refused + "response.freeze_processes is not enabled"),
            (new("resume", pid: "1073741823"), false, "process 1073741823 could not be signalled"),
            (new("kernel"), false, "kernel telemetry through the helper is for Windows"),
            (new("isolate"), true, "tool enforced"), (new("erase"), false, "unknown request"),
        })
        {
            var reply = await Ask(request);
            // The message names the operation and its detail, so a failing case shows which
            // request went wrong.
            Assert.True(reply.Ok == ok && reply.Detail.StartsWith(says, StringComparison.Ordinal), request.Op + ": " + reply.Detail);
        }
        // SessionOf returns 2 for pid 77, so the caller is session 2; the second live session
        // carries bob's address.
        var (live, caller) = FirewallHelperSessions.Parse((await Ask(new("sessions", pid: "77"))).Detail);
        Assert.Equal((2, 2, "198.51.100.2"), (live.Count, caller, live[1].ClientAddress));
        // The observation reports both tool rules owned and enabled with all three profiles on, so
        // the state reads Enforced.
        Assert.Equal(IsolationReport.Enforced, IsolationReport.FromHelperReply(await Ask(new("isolation-status"))).State);
    }

    [Fact]
    public async Task QuarantineAndIsolationSendTheirNetshLinesAndReadTheFirewallBack()
    {
        var netsh = new Runner();
        var quarantine = new WindowsQuarantineExecutor(netsh, "netsh");
        Assert.StartsWith("quarantined", await quarantine.QuarantineAsync([IPAddress.Parse("203.0.113.9")], default));
        // Both quarantine rules are deleted before any rule is added; the first 21 characters of
        // each line are cut off before comparing.
        Assert.Equal(["delete rule name=LansaVio block quarantine-in", "delete rule name=LansaVio block quarantine-out"], netsh.Lines[..2].Select(line => line[21..]));
        Assert.StartsWith("add rule name=LansaVio block quarantine-out dir=out action=block enable=yes profile=any "
            + "remoteip=0.0.0.0-126.255.255.255,128.0.0.0-203.0.113.8,203.0.113.10-255.255.255.255,::-::,::2-ffff:", netsh.Lines[3][21..]);
        Assert.StartsWith("quarantine lifted", await quarantine.ReleaseAsync(default));
        // A direction that will not take: both rules are swept again, never a one-way quarantine.
        var failing = new Runner((_, arguments) => new CommandResult(arguments[2] == "add" ? 1 : 0, "", "denied"));
        await Assert.ThrowsAsync<BlockExecutorException>(() => new WindowsQuarantineExecutor(failing, "netsh").QuarantineAsync([], default));
        // Five calls: two deletes, the failing add, then both deletes again.
        Assert.Equal(5, failing.Lines.Count);

        // Apply recreates the policy's rules and removes only owned rules of programs the policy no longer names.
        var firewall = new Runner((program, _) => new CommandResult(0, program == "powershell"
            ? Observed("LansaVio isolate tool out", "LansaVio isolate old out", "LansaVio isolate other in") : "", ""));
        // The "other" rule stays because its description marks it as not owned; "old" is owned but
        // no longer in the policy, so it goes.
        Assert.Equal("isolated tool; removed LansaVio isolate old out",
            await new WindowsApplicationIsolation(firewall, "netsh", "powershell").ApplyAsync(ApplicationIsolationPolicy.Empty.With(Tool), default));
        // Each policy rule is deleted and then added, out before in, then the powershell
        // observation runs, and only after it is the stale rule deleted. The projection drops each
        // line's first two words and stops at "enable=yes" or a "$" word.
        Assert.Equal(["delete rule name=LansaVio isolate tool out", "add rule name=LansaVio isolate tool out dir=out action=block program=C:\\Tools\\tool.exe",
            "delete rule name=LansaVio isolate tool in", "add rule name=LansaVio isolate tool in dir=in action=block program=C:\\Tools\\tool.exe",
            "-Command", "delete rule name=LansaVio isolate old out"],
            firewall.Lines.Select(line => string.Join(' ', line.Split(' ').Skip(2).TakeWhile(word => word != "enable=yes" && !word.StartsWith('$')))));
        // An observation that exits nonzero throws instead of being read as an empty firewall.
        await Assert.ThrowsAsync<BlockExecutorException>(() =>
            new WindowsApplicationIsolation(new Runner((_, _) => new CommandResult(1, "", "")), "netsh", "powershell").ObserveAsync(default));
        // ConvertTo-Json writes one rule as a bare object and none as null.
        var bare = WindowsApplicationIsolation.ParseObservation("""
            {"rules": {"name": "LansaVio isolate tool out", "enabled": "False", "direction": "Inbound", "action": "Block", "profile": "Private",
             "description": "x", "program": "C:\\Other.exe"}, "profiles": [{"name": "Domain", "enabled": "False"},
             {"name": "Private", "enabled": "True", "allowLocalRules": "False"}]}
            """);
        // The hash lookup returns null, so the program cannot be read; every other problem comes
        // from the bare rule and the profile list.
        var status = Assert.Single(WindowsApplicationIsolation.Evaluate(ApplicationIsolationPolicy.Empty.With(Tool), bare, _ => null));
        // Profile problems come first, then each fault of the outbound rule, then the missing
        // inbound rule, and the unreadable program last.
        Assert.Equal(["the Domain firewall profile is off, so no rule is enforced on it", "policy on the Private profile ignores local rules",
            "the Public firewall profile was not reported", "LansaVio isolate tool out is not owned by LansaVio", "LansaVio isolate tool out is disabled",
            "LansaVio isolate tool out is not an outbound block", "LansaVio isolate tool out does not cover every profile (Private)",
            "LansaVio isolate tool out names another program", "no rule LansaVio isolate tool in", @"the program cannot be read at C:\Tools\tool.exe"],
            status.Problems);
        // Null rules and profiles parse as empty lists rather than failing.
        Assert.Empty(WindowsApplicationIsolation.ParseObservation("""{"rules": null, "profiles": null}""").Rules);
    }

    [Fact]
    public async Task InstallerStopsAndRemovesTheServicesAndSetsTheReadersGroup()
    {
        var steps = new List<string>();
        // The sensor service is not there; the helper is, and stops.
        var sc = new Runner((_, arguments) => new CommandResult(arguments is ["query", "LansaVio"] ? 1060 : 0, "", ""));
        await WindowsInstaller.RemoveServicesAsync(sc, steps, default);
        // The missing service gets no stop or delete; the present one is queried, stopped and
        // deleted in that order.
        Assert.Equal(["query LansaVio", "query LansaVioFirewall", "stop LansaVioFirewall", "delete LansaVioFirewall"], sc.Lines);
        Assert.Equal(["no service LansaVio", "removed the service LansaVioFirewall"], steps);
        // A stop that exits with 5 throws IOException.
        await Assert.ThrowsAsync<IOException>(() =>
            WindowsInstaller.StopServiceAsync(new Runner((_, a) => new CommandResult(a[0] == "stop" ? 5 : 0, "", "")), "LansaVio", default));

        // A member already is no failure on the way in, nor a membership gone on the way out.
        var net = new Runner((_, _) => new CommandResult(2, "", "System error 1378 has occurred."));
        steps.Clear();
        await WindowsInstaller.EventLogReaderAsync(net, "Event Log Readers", add: true, steps, default);
        await WindowsInstaller.EventLogReaderAsync(new Runner((_, _) => new CommandResult(2, "", "1377")), "Event Log Readers", add: false, steps, default);
        // Only the add went through this runner; the removal used its own.
        Assert.Equal(@"localgroup Event Log Readers NT SERVICE\LansaVio /add", net.Lines.Single());
        Assert.Equal(@"added NT SERVICE\LansaVio to Event Log Readers", steps[0]);
        Assert.StartsWith(@"NT SERVICE\LansaVio not taken out of Event Log Readers", steps[1]);
        // Other failures, here exit 5 with access denied, throw IOException.
        await Assert.ThrowsAsync<IOException>(() => WindowsInstaller.EventLogReaderAsync(
            new Runner((_, _) => new CommandResult(5, "", "Access is denied.")), "Event Log Readers", add: true, steps, default));
    }

    [Fact]
    public void WindowsOnlyCommandsAreRefusedElsewhere()
    {
        // On Windows these commands would really run, so the test only checks refusals elsewhere.
        if (OperatingSystem.IsWindows())
            return;
        foreach (var (args, message) in new (string[], string)[]
        {
            (["install", "--threat-feeds", "local"], "install is for Windows; the Linux package installs the systemd unit"),
            (["uninstall", "--remove-data"], "uninstall is for Windows"), (["isolation", "status"], "application isolation is for Windows"),
            (["service", "--config", "agent.json"], "the service command is for Windows; use run under systemd"),
            (["firewall-helper", "--ping"], "the firewall helper is for Windows; Linux blocks through nftables from the sensor itself"),
        })
        {
            var (code, _, error) = ProgramEntry.Run(args);
            // Each refusal exits with code 1 and writes the message after the program-name prefix.
            Assert.Equal((1, "lansavio-agent: " + message), (code, error));
        }
    }
}
