using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;
using LansaVio.Core.Response;

namespace LansaVio.Tests;

/// <summary>
/// Block settings, the firewall executors, the helper line format, and the session lock policy and
/// engine, driven through recording runners and a fixed clock.
/// </summary>
public sealed class ResponseTests
{
    /// <summary>
    /// A fixed instant is passed to every engine call, so expiry, escalation and cooldown results
    /// do not depend on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>Records each program run and answers with the next queued result (exit 0 when none).</summary>
    private sealed class Recorder : ICommandRunner
    {
        /// <summary>
        /// Line is the arguments joined by single spaces, so assertions compare whole command
        /// lines; Input is what the program got on standard input.
        /// </summary>
        public List<(string Program, string Line, string? Input)> Runs { get; } = [];
        public Queue<CommandResult> Answers { get; } = new();

        public Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string? standardInput, CancellationToken token)
        {
            Runs.Add((program, string.Join(' ', arguments), standardInput));
            // An empty queue answers exit 0, so a test enqueues only the failures or outputs it
            // needs, in call order.
            return Task.FromResult(Answers.TryDequeue(out var answer) ? answer : new CommandResult(0, "", ""));
        }
    }

    private sealed class FakeSessions : ISessionControl
    {
        public List<UserSession> Live { get; } = [];
        public List<string> Actions { get; } = [];
        public IReadOnlyList<UserSession> Sessions() => Live;
        /// <summary>
        /// No process maps to a session here.
        /// </summary>
        public int? SessionOf(long processId) => null;
        public Task<string> SignOffAsync(int sessionId, CancellationToken token) => Act("signoff " + sessionId);
        public Task<string> LockConsoleAsync(int sessionId, CancellationToken token) => Act("lock " + sessionId);

        /// <summary>
        /// The banner always elapses without a PIN, so the engine goes on to act; the duration is
        /// recorded in seconds, as in "banner 1 30".
        /// </summary>
        public async Task<BannerResult> ShowBannerAsync(int sessionId, string message, TimeSpan duration, Func<string, bool> verifyPin, CancellationToken token)
        {
            await Act("banner " + sessionId + " " + duration.TotalSeconds);
            return new BannerResult(BannerOutcome.Elapsed);
        }

        private Task<string> Act(string what)
        {
            Actions.Add(what);
            return Task.FromResult("done");
        }
    }

    private sealed class Reporter : ISessionLockReporter
    {
        public bool Report(SessionLockEvent entry) => true;
    }

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    private static ResponseSettings Settings(string json) => ResponseSettings.FromJson(Json(json));

    /// <summary>
    /// A new directory per call keeps saved engine state from leaking between engines.
    /// </summary>
    private static string Temporary() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void EscalationClimbsItsStepsAndRefusesBadValues()
    {
        // Steps 10 and 100 under a 600-minute maximum.
        var settings = Settings("""{"max_duration_minutes": 600, "escalation": {"steps_minutes": [10, 100], "max_categories": ["x.y"], "remember_minutes": 60}}""");
        // Offence 0 gets 10 minutes, 1 gets 100, 7 stays on the last step at 100, and a category
        // in max_categories goes straight to the 600-minute maximum.
        Assert.Equal(new double[] { 10, 100, 100, 600 }, new (int, string?)[] { (0, null), (1, null), (7, null), (0, "x.y") }
            .Select(item => settings.EscalatedDuration(item.Item1, item.Item2).TotalMinutes));
        Assert.Equal(TimeSpan.FromHours(1), settings.Escalation.Remember);
        // Without the section escalation is on with the built-in ladder.
        Assert.Equal(new double[] { 60, 1440, 10080 }, Enumerable.Range(0, 3).Select(n => Settings("{}").EscalatedDuration(n, null).TotalMinutes));
        // With escalation off the first step always applies: a third offence still gets 60
        // minutes.
        Assert.Equal(60, Settings("""{"escalation": {"enabled": false}}""").EscalatedDuration(2, null).TotalMinutes);
        // Refused: a step above the maximum duration, an unknown key, a category with a space and
        // capitals, a zero remember time, and a section that is not an object.
        foreach (var bad in new[]
        {
            """{"max_duration_minutes": 600, "escalation": {"steps_minutes": [601]}}""", """{"escalation": {"step_minutes": [5]}}""",
            """{"escalation": {"max_categories": ["Bad Name"]}}""", """{"escalation": {"remember_minutes": 0}}""", """{"escalation": []}""",
        })
            Assert.Throws<ArgumentException>(() => Settings(bad));
    }

    [Fact]
    public async Task EngineRefusesProtectedAddressesAndSendsNftScripts()
    {
        var runner = new Recorder();
        var directory = Temporary();
        var settings = Settings("""{"enabled": true, "dry_run": false, "allowlist": ["198.51.100.0/24"], "management_addresses": ["203.0.113.9"]}""");
        var unreadable = false;
        var environment = new ResponseEnvironment
        {
            AdminSessions = () => unreadable ? throw new InvalidOperationException() : ["203.0.113.20"],
            LocalAddresses = () => ["203.0.113.30"],
        };
        using var engine = new ResponseEngine(settings, directory, new NftablesExecutor(runner, "nft"), environment);
        // Only the refusal code matters here; none of these calls may reach the runner.
        async Task<string> Code(string address) => (await engine.ConsiderAsync(new BlockRequest(address, "t", TimeSpan.Zero, "in"), Now, default)).Code;
        Assert.Equal(new[] { "allowlist", "allowlist", "management", "local_address", "admin_session", "too_wide" },
            new[] { await Code("198.51.100.7"), await Code("10.1.2.3"), await Code("203.0.113.9"), await Code("203.0.113.30"), await Code("203.0.113.20"), await Code("203.0.113.0/24") });
        // When admin sessions cannot be read, the engine refuses as if the address were an admin's
        // rather than block it.
        unreadable = true;
        Assert.Equal("admin_session", await Code("203.0.113.50"));
        unreadable = false;
        Assert.Empty(runner.Runs);

        // An exempt detection yields no request even when authorised, and an unauthorised one
        // yields none either.
        Assert.Null(engine.RequestFor(new Detection("host.brute_force", Severity.High, "x", "203.0.113.50", responseAuthorized: true, responseExempt: true)));
        Assert.Null(engine.RequestFor(new Detection("host.brute_force", Severity.High, "x", "203.0.113.50")));
        var request = engine.RequestFor(new Detection("host.brute_force", Severity.High, "x", "203.0.113.50", responseAuthorized: true))!;
        var blocked = await engine.ConsiderAsync(request, Now, default);
        Assert.Equal(("blocked", true, true), (blocked.Code, blocked.Allowed, blocked.Executed));
        Assert.Equal(("nft", "-f -"), (runner.Runs[0].Program, runner.Runs[0].Line));
        // The script goes to nft on standard input through "-f -"; the first offence gets the
        // first default step, 60 minutes = 3600 s.
        Assert.EndsWith("add element inet lansavio blocked4 { 203.0.113.50 timeout 3600s }\n", runner.Runs[0].Input);
        Assert.True((await engine.UnblockAsync("203.0.113.50", Now, default)).Executed);
        // Unblocking is a single argument line with no input.
        Assert.Equal("delete element inet lansavio blocked4 { 203.0.113.50 }", runner.Runs[1].Line);
        // A second offence takes the next step of the ladder.
        await engine.ConsiderAsync(request, Now.AddMinutes(5), default);
        // Unblocking keeps the offence count, so the second block takes the next step: 1440
        // minutes = 86400 s.
        Assert.EndsWith("timeout 86400s }\n", runner.Runs[2].Input);

        // The saved state is read back; an unreadable one makes the first pass clean up.
        using (var again = new ResponseEngine(settings, directory, new NftablesExecutor(new Recorder(), "nft"), environment))
            Assert.Equal("203.0.113.50", Assert.Single(again.Blocks()).Address);
        File.WriteAllText(Path.Combine(directory, "response", "blocks.json"), "{ not json");
        var cleaner = new Recorder();
        // Both table deletions fail with "No such file or directory"; the clean-up must tolerate
        // tables that are already gone.
        cleaner.Answers.Enqueue(new CommandResult(1, "", "Error: No such file or directory"));
        cleaner.Answers.Enqueue(new CommandResult(1, "", "Error: No such file or directory"));
        using (var damaged = new ResponseEngine(settings, directory, new NftablesExecutor(cleaner, "nft"), environment))
        {
            await damaged.ExpireAsync(Now, default);
            Assert.Empty(damaged.Blocks());
        }
        // The quarantine table is removed before the main table.
        Assert.Equal(new[] { "delete table inet lansavio_quarantine", "delete table inet lansavio" }, cleaner.Runs.Select(run => run.Line));

        // With only "enabled" set, dry run is on: the block is allowed but nothing is executed.
        using var dry = new ResponseEngine(Settings("""{"enabled": true}"""), Temporary(), new NftablesExecutor(runner, "nft"));
        var would = await dry.ConsiderAsync(request, Now, default);
        Assert.Equal(("dry_run", true, false), (would.Code, would.Allowed, would.Executed));
    }

    [Fact]
    public async Task WindowsFirewallExecutorSendsNetshAndPowerShellLines()
    {
        var runner = new Recorder();
        var executor = new WindowsFirewallExecutor(runner, "netsh", "powershell");
        // The address is lowercased in the rule name; "both" yields an in and an out rule, after
        // deleting any rule of that name so re-blocking never duplicates.
        await executor.BlockAsync(new BlockRequest("2001:DB8::5", "r", TimeSpan.FromHours(1), "both"), default);
        Assert.Equal(new[] { "advfirewall firewall delete rule name=LansaVio block 2001:db8::5",
                "advfirewall firewall add rule name=LansaVio block 2001:db8::5 dir=in action=block enable=yes profile=any remoteip=2001:db8::5",
                "advfirewall firewall add rule name=LansaVio block 2001:db8::5 dir=out action=block enable=yes profile=any remoteip=2001:db8::5" },
            runner.Runs.Select(run => run.Line.Split(" description=")[0]));
        Assert.All(runner.Runs, run => Assert.Equal("netsh", run.Program));

        runner.Runs.Clear();
        // Delete succeeds, then the add fails; the add's error text must reach the exception.
        runner.Answers.Enqueue(new CommandResult(0, "", ""));
        runner.Answers.Enqueue(new CommandResult(1, "", "The requested operation requires elevation."));
        var refused = await Assert.ThrowsAsync<BlockExecutorException>(() => executor.BlockAsync(new BlockRequest("192.0.2.1", "r", TimeSpan.Zero, "in"), default));
        Assert.Contains("requires elevation", refused.Message);
        // After the failed add the rule name is deleted again, so no partial rule is left.
        Assert.Equal("advfirewall firewall delete rule name=LansaVio block 192.0.2.1", runner.Runs[^1].Line);

        // "No rules match" on standard output with exit 1 is treated as nothing to remove; any
        // other failure throws.
        runner.Answers.Enqueue(new CommandResult(1, "No rules match the specified criteria.", ""));
        Assert.StartsWith("no Windows Firewall rule", await executor.UnblockAsync("192.0.2.1", default));
        runner.Answers.Enqueue(new CommandResult(1, "", "Access is denied."));
        await Assert.ThrowsAsync<BlockExecutorException>(() => executor.UnblockAsync("192.0.2.1", default));

        // Clean-up runs through PowerShell and reports the count it prints; the trailing CRLF is
        // tolerated.
        runner.Answers.Enqueue(new CommandResult(0, "3\r\n", ""));
        Assert.StartsWith("removed 3 ", await executor.CleanupAsync(default));
        Assert.Equal("powershell", runner.Runs[^1].Program);
        Assert.StartsWith("-NoProfile -NonInteractive -Command ", runner.Runs[^1].Line);
    }

    [Fact]
    public void HelperLinesRoundTripAndMalformedOnesAreRefused()
    {
        // Keys are written sorted and the line ends in a newline; absent fields are left out and
        // read back as null.
        var line = new FirewallHelperRequest("signoff", address: "203.0.113.5", sessionId: "3").ToLine();
        Assert.Equal("{\"address\":\"203.0.113.5\",\"op\":\"signoff\",\"session\":\"3\"}\n", Encoding.UTF8.GetString(line));
        var back = FirewallHelperRequest.Parse(line);
        Assert.Equal(("signoff", "203.0.113.5", null, null, "3"), (back.Op, back.Address, back.Direction, back.Pid, back.Session));
        // Refused: empty input, a non-object, no op, a duplicate key, an unknown key, a non-string
        // op, a nested object, an op holding a newline, and truncated JSON.
        foreach (var bad in new[] { "", "[]", "{\"address\":\"x\"}", "{\"op\":\"ping\",\"op\":\"ping\"}", "{\"op\":\"ping\",\"user\":\"x\"}",
                     "{\"op\":1}", "{\"op\":{\"a\":\"b\"}}", "{\"op\":\"a\\nb\"}", "{\"op\":" })
            Assert.Throws<FormatException>(() => FirewallHelperRequest.Parse(Encoding.UTF8.GetBytes(bad)));

        Assert.Equal(new FirewallHelperReply(false, "refused"), FirewallHelperReply.Parse(new FirewallHelperReply(false, "refused").ToLine()));
        // A detail that JSON escaping grows past MaxBytes is cut until the line can be read back.
        var quoted = new FirewallHelperReply(true, new string('"', 3000));
        Assert.StartsWith(FirewallHelperReply.Parse(quoted.ToLine()).Detail, quoted.Detail);
        // Refused: missing detail, a non-boolean ok, an unknown key, and a line over the size
        // limit.
        foreach (var bad in new[] { "{\"ok\":true}", "{\"ok\":\"yes\",\"detail\":\"x\"}", "{\"ok\":true,\"detail\":\"x\",\"why\":\"y\"}",
                     "{\"detail\":\"" + new string('a', 5000) + "\",\"ok\":true}" })
            Assert.Throws<FormatException>(() => FirewallHelperReply.Parse(Encoding.UTF8.GetBytes(bad)));
    }

    [Fact]
    public void SessionLockPolicyReadsTheServersPolicyAndChecksThePin()
    {
        var salt = new byte[16];
        // The stored form is "pbkdf2-sha256:iterations:salt hex:hash hex".
        var hash = Rfc2898DeriveBytes.Pbkdf2("4711"u8, salt, 10000, HashAlgorithmName.SHA256, 32);
        // Unlike helper lines, an unknown key is accepted here; "CORP\Admin" is kept as "admin",
        // and idle_after defaults to five minutes.
        var policy = SessionLockPolicy.FromJson(Json($$"""{"enabled": true, "never_lock": ["CORP\\Admin"], "future_key": 1, "cancel_pin_hash": "pbkdf2-sha256:10000:{{Convert.ToHexString(salt)}}:{{Convert.ToHexString(hash)}}"}"""), Now);
        Assert.Equal((true, false, Now, "admin", TimeSpan.FromMinutes(5)), (policy.Enabled, policy.StandDown, policy.ConfirmedUtc, policy.NeverLock.Single(), policy.IdleAfter));
        Assert.True(policy.VerifyPin("4711"));
        Assert.False(policy.VerifyPin("4712"));
        // The Off policy verifies no PIN at all.
        Assert.False(SessionLockPolicy.Off.VerifyPin("4711"));
        // Refused: a non-boolean flag, an unsupported hash scheme, a negative idle time, an empty
        // never_lock name, and a non-object.
        foreach (var bad in new[] { """{"enabled": "yes"}""", """{"cancel_pin_hash": "sha1:abc"}""", """{"idle_after_seconds": -1}""", """{"never_lock": [""]}""", "[]" })
            Assert.Throws<ArgumentException>(() => SessionLockPolicy.FromJson(Json(bad), Now));
    }

    [Fact]
    public async Task SessionLockDecidesWhomToLockOrSignOff()
    {
        var directory = Temporary();
        using var response = new ResponseEngine(Settings("""{"enabled": true, "dry_run": false}"""), directory, new NftablesExecutor(new Recorder(), "nft"));
        var control = new FakeSessions();
        control.Live.AddRange([
            new UserSession(1, @"CORP\alice", true, null, TimeSpan.FromMinutes(20), false),
            new UserSession(2, "mallory", false, "203.0.113.66", TimeSpan.Zero, false),
            new UserSession(3, "admin", true, null, TimeSpan.FromHours(1), false)]);
        SessionLockPolicy? confirmed = null;
        // The callback hands back whatever policy the server confirms now; a null result means it
        // could not confirm.
        using var engine = new SessionLockEngine(response, directory, control, new Reporter(), _ => Task.FromResult(confirmed!));
        async Task<SessionLockDecision> Decide(Detection detection, DateTimeOffset at) => await engine.ConsiderAsync(detection, at, default);
        Detection Bait(string user) => new("deception.decoy_file", Severity.High, "bait read", evidence: new Dictionary<string, object> { ["user"] = user });

        // Before any policy is applied the engine is disabled.
        Assert.Equal("disabled", (await Decide(Bait("alice"), Now)).Code);
        // A policy confirmed two hours ago that the server cannot reconfirm is not acted on.
        engine.Apply(SessionLockPolicy.FromJson(Json("""{"enabled": true}"""), Now.AddHours(-2)));
        Assert.Equal("server_unreachable", (await Decide(Bait("alice"), Now)).Code);
        confirmed = SessionLockPolicy.FromJson(Json("""{"enabled": true, "never_lock": ["admin"], "idle_after_seconds": 600}"""), Now);
        // "alice" matches the local CORP\alice session; a 30-second banner precedes the lock.
        var locked = await Decide(Bait("alice"), Now);
        Assert.Equal(("locked", true, (int?)1), (locked.Code, locked.Acted, locked.SessionId));
        // Repeat bait is not acted on twice, "admin@corp" matches never_lock "admin" in either
        // domain form, "bob" has no session, and a brute-force finding alone is too weak.
        Assert.Equal(new[] { "already_acted", "never_lock", "no_session", "weak_signal" },
            new[] { (await Decide(Bait("alice"), Now)).Code, (await Decide(Bait("admin@corp"), Now)).Code, (await Decide(Bait("bob"), Now)).Code,
             (await Decide(new Detection("host.brute_force", Severity.High, "x", "203.0.113.66"), Now)).Code });
        // A decoy account hit from the remote session's address signs that session off and also
        // blocks the address.
        var remote = await Decide(new Detection("deception.decoy_account", Severity.High, "x", "203.0.113.66"), Now);
        Assert.Equal(("signed_off", true, "blocked"), (remote.Code, remote.Acted, remote.Block!.Code));
        Assert.Equal(new[] { "banner 1 30", "lock 1", "signoff 2" }, control.Actions);

        engine.RecordUnlock(1, "alice", Now);
        // Five minutes after a recorded unlock, the same user is in cooldown.
        Assert.Equal("cooldown", (await Decide(Bait("alice"), Now.AddMinutes(5))).Code);
        using var stopped = new SessionLockEngine(response, Temporary(), control, new Reporter());
        // Stand-down wins even on a fresh engine with no history.
        stopped.Apply(confirmed with { StandDown = true });
        Assert.Equal("stand_down", (await stopped.ConsiderAsync(Bait("alice"), Now, default)).Code);
    }

    [Fact]
    public async Task ProcessRunnerFeedsInputAndKillsAtItsLimit()
    {
        if (OperatingSystem.IsWindows())
            return;
        // With "-" cat echoes its input, showing the input is written and closed.
        var echoed = await ProcessCommandRunner.Default.RunAsync(SystemPrograms.Find("cat")!, ["-"], "add table inet x\n", default);
        Assert.Equal((0, "add table inet x\n"), (echoed.ExitCode, echoed.StandardOutput));
        var failed = await ProcessCommandRunner.Default.RunAsync(SystemPrograms.Find("sh")!, ["-c", "echo nope >&2; exit 3"], null, default);
        Assert.Equal((3, "nope\n"), (failed.ExitCode, failed.StandardError));
        var clock = Stopwatch.StartNew();
        // The 200 ms limit must kill "sleep 10"; the five-second bound shows it was killed and not
        // waited out.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ProcessCommandRunner(TimeSpan.FromMilliseconds(200)).RunAsync(SystemPrograms.Find("sleep")!, ["10"], null, default));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
    }
}
