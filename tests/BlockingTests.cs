/*
 * Exercises the agent's blocking, quarantine, mode switching and process freezing on a real nft,
 * confined to a throwaway network namespace. NamespaceFactAttribute probes once whether such a
 * namespace with nft in it can be made, and otherwise marks these tests skipped with the reason.
 * Namespace keeps a sleeping process in a fresh namespace, writes an nft wrapper script that
 * enters it, and runs programs there through nsenter. The remaining tests call ProgramEntry,
 * SensorModeCommand and ProcessFreezer in process, with a recording ISensorServices in place of
 * systemctl.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LansaVio.Agent;
using LansaVio.Core.Response;

namespace LansaVio.Tests;

/// <summary>A test that changes nftables: skipped, with the reason shown, where no network namespace with nft in it can be made.</summary>
public sealed class NamespaceFactAttribute : FactAttribute
{
    /// <summary>
    /// Lazy runs the probe at most once per test process. Null means the namespace and nft work;
    /// any other value becomes part of the skip reason. Starting a program that cannot be found
    /// raises Win32Exception, which covers a missing unshare.
    /// </summary>
    private static readonly Lazy<string?> Lacking = new(() =>
    {
        try
        {
            using var probe = Process.Start(new ProcessStartInfo("unshare", ["-n", "nft", "list", "ruleset"]) { RedirectStandardError = true })!;
            probe.WaitForExit();
            return probe.ExitCode == 0 ? null : "unshare -n nft failed: " + probe.StandardError.ReadToEnd().Trim();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            return "unshare is missing: " + error.Message;
        }
    });

    public NamespaceFactAttribute()
    {
        // Linux is checked first, so the probe never runs on other systems; setting Skip makes
        // xUnit report the test as skipped with that text.
        if (!OperatingSystem.IsLinux()) Skip = "nftables is Linux only";
        else if (Lacking.Value is { } reason) Skip = "needs root and nftables (apt-get install nftables): " + reason;
    }
}

/// <summary>Blocking, quarantine, freezing and the mode, through the program's entry; every nft change inside a namespace made here.</summary>
[Collection("Console")]
public sealed class BlockingTests
{
    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time. Two GetDirectoryName steps
    /// then climb from the tests folder to the repository root, e.g.
    /// /src/repo/tests/BlockingTests.cs gives /src/repo.
    /// </summary>
    private static string Repository([CallerFilePath] string here = "") => Path.GetDirectoryName(Path.GetDirectoryName(here)!)!;

    private static readonly string Agent = Path.Combine(AppContext.BaseDirectory, "lansavio-agent");

    /// <summary>A network namespace held open by a sleeping process; programs run in it through nsenter.</summary>
    private sealed class Namespace : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the holder is already starting
        /// when the constructor waits on it; sleep 600 bounds how long the namespace lives if
        /// Dispose never runs.
        /// </summary>
        private readonly Process holder = Process.Start("unshare", ["-n", "sleep", "600"]);
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly string Nft;
        private readonly string space;

        public Namespace()
        {
            // Just after it starts, the holder's pid may still be in this process's namespace
            // until unshare has moved it. The loop waits for its namespace link to differ from
            // ours, or for the holder to exit; a null link afterwards means it ended.
            var own = new FileInfo("/proc/self/ns/net").LinkTarget;
            while (new FileInfo($"/proc/{holder.Id}/ns/net").LinkTarget == own && !holder.HasExited) Thread.Sleep(10);
            // Every entry checks that the holder's pid still names this namespace, never the machine's own.
            space = new FileInfo($"/proc/{holder.Id}/ns/net").LinkTarget ?? throw new InvalidOperationException("unshare -n ended");
            Nft = Path.Combine(Folder, "nft");
            // The script first compares the holder's namespace link with the recorded one; if the
            // pid now names another namespace, for example after the holder died and its pid was
            // reused, the script exits 99 instead of running nft. Otherwise exec replaces the
            // shell with nsenter, so nft's exit code and output pass straight through.
            File.WriteAllText(Nft, $"#!/bin/sh\n[ \"$(readlink /proc/{holder.Id}/ns/net)\" = '{space}' ] || exit 99\nexec nsenter --net=/proc/{holder.Id}/ns/net -- nft \"$@\"\n");
            // Owner read, write and execute, group and others read and execute, so the script can
            // be run directly as a program.
            File.SetUnixFileMode(Nft, (UnixFileMode)0b111_101_101);
        }

        /// <summary>Runs a program in the namespace, with the systemctl stand-in first on PATH; exit code and both streams.</summary>
        public (int Code, string Output) Run(string program, params string[] args)
        {
            // The same namespace check the script makes, done before anything is launched.
            if (new FileInfo($"/proc/{holder.Id}/ns/net").LinkTarget != space) throw new InvalidOperationException("the namespace is gone");
            var start = new ProcessStartInfo("nsenter", [$"--net=/proc/{holder.Id}/ns/net", "--", program, .. args])
                { RedirectStandardOutput = true, RedirectStandardError = true };
            // The repository's stubs/systemctl folder goes ahead of the inherited PATH, so a
            // systemctl run in the namespace is found there first.
            start.Environment["PATH"] = Path.Combine(Repository(), "stubs", "systemctl") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.Environment["SYSTEMCTL_UNIT_DIR"] = start.Environment["SYSTEMCTL_RUN_DIR"] = Folder;
            start.Environment["LANSAVIO_NO_REVOCATION_CHECK"] = "1";
            using var process = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to the end, so a
            // child filling either pipe cannot stall while the other is drained; the returned text
            // is standard output followed by standard error.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        public string Tables() => Run("nft", "list", "tables").Output;

        public void Dispose()
        {
            // Any sensor a test started through systemctl is stopped before the holder is killed
            // and waited for.
            Run("systemctl", "stop", "lansavio-sensor");
            holder.Kill();
            holder.WaitForExit();
        }
    }

    private static string Configuration(string folder, string response)
    {
        var path = Path.Combine(folder, "agent.json");
        // The response object is spliced in as raw JSON; in a $$ string only doubled braces
        // interpolate, so single braces stay literal.
        File.WriteAllText(path, $$"""{"sensor_id": "block-test", "host_ip": "127.0.0.1", "threat_feeds": false, "response": {{response}}}""");
        return path;
    }

    [NamespaceFact]
    public async Task EngineBlocksExpiresAndUnblocksThroughNft()
    {
        using var space = new Namespace();
        // With dry_run false the blocks reach nft, as the set listings below show; the executor is
        // pointed at the wrapper, so nft runs inside the namespace.
        var settings = ResponseSettings.FromJson(JsonDocument.Parse("""{"enabled": true, "dry_run": false}""").RootElement);
        using var engine = new ResponseEngine(settings, space.Folder, new NftablesExecutor(ProcessCommandRunner.Default, space.Nft));
        var now = DateTimeOffset.UtcNow;
        Assert.Equal("blocked", (await engine.ConsiderAsync(new BlockRequest("198.51.100.7", "t", TimeSpan.FromMinutes(1), "in"), now, default)).Code);
        Assert.Equal("blocked", (await engine.ConsiderAsync(new BlockRequest("2001:db8::7", "t", TimeSpan.FromHours(1), "both"), now, default)).Code);
        Assert.Contains("198.51.100.7 timeout 1m", space.Run("nft", "list", "set", "inet", "lansavio", "blocked4").Output);
        Assert.Contains("2001:db8::7 timeout 1h", space.Run("nft", "list", "set", "inet", "lansavio", "blocked6").Output);
        // The ruleset is applied with each block; its flush keeps one rule pair a chain.
        Assert.Equal(2, space.Run("nft", "list", "chain", "inet", "lansavio", "input").Output.Split(" drop").Length - 1);

        Assert.True((await engine.UnblockAsync("2001:db8::7", now, default)).Executed);
        Assert.DoesNotContain("2001:db8::7", space.Run("nft", "list", "set", "inet", "lansavio", "blocked6").Output);
        // An element nft already let go of (as its timeout does) is no failure when the engine's expiry lifts the block.
        space.Run("nft", "delete", "element", "inet", "lansavio", "blocked4", "{", "198.51.100.7", "}");
        // Two minutes on is past the one-minute IPv4 block, and the IPv6 block was already lifted,
        // so no block remains.
        await engine.ExpireAsync(now.AddMinutes(2), default);
        Assert.Empty(engine.Blocks());
        Assert.Contains("expired; no element for 198.51.100.7", File.ReadAllText(engine.AuditPath));
    }

    [NamespaceFact]
    public async Task QuarantineReleaseAndCleanupRemoveTheTablesOnce()
    {
        using var space = new Namespace();
        var config = Configuration(space.Folder, """{"enabled": false}""");
        var quarantine = new NftablesQuarantineExecutor(ProcessCommandRunner.Default, space.Nft);
        // Both address families are quarantined in one call; the table drops by default and
        // accepts the listed addresses.
        await quarantine.QuarantineAsync([IPAddress.Parse("192.0.2.10"), IPAddress.Parse("2001:db8::10")], default);
        var table = space.Run("nft", "list", "table", "inet", "lansavio_quarantine").Output;
        Assert.Contains("policy drop", table);
        Assert.Contains("ip6 daddr 2001:db8::10 accept", table);
        // Saved quarantine state lets the release below show that it clears the state file as well
        // as the table.
        new QuarantineState(DateTimeOffset.UtcNow.AddHours(1), "test", "hand").Save(Path.Combine(space.Folder, "state"));
        // An nft that refuses for another reason than a missing table leaves the quarantine in force and says so.
        var refusing = Path.Combine(space.Folder, "refusing-nft");
        File.WriteAllText(refusing, "#!/bin/sh\necho 'Error: Could not process rule: Operation not permitted' >&2\nexit 1\n");
        File.SetUnixFileMode(refusing, (UnixFileMode)0b111_101_101);
        // The refusing script prints a permission error and exits 1, which ReleaseAsync raises as
        // BlockExecutorException instead of treating it as a missing table.
        await Assert.ThrowsAsync<BlockExecutorException>(() => new NftablesQuarantineExecutor(ProcessCommandRunner.Default, refusing).ReleaseAsync(default));

        // The agent's output ends in a newline, so the last piece of the split is empty and [^2]
        // is the final line, e.g. "a\nb\n" gives "b".
        Assert.Equal((0, "quarantine lifted (table inet lansavio_quarantine deleted)"),
            (space.Run(Agent, "quarantine", "release", "--config", config) is var (code, output) ? (code, output.Split('\n')[^2]) : default));
        Assert.Null(QuarantineState.Load(Path.Combine(space.Folder, "state")));
        Assert.EndsWith("no quarantine table\n", space.Run(Agent, "quarantine", "release", "--config", config).Output);

        space.Run("nft", "add", "table", "inet", "lansavio");
        space.Run("nft", "add", "table", "inet", "lansavio_quarantine");
        // Both tables exist beforehand, yet after one response-cleanup nft lists none, although
        // only inet lansavio is named; a second run reports that table absent and still exits 0.
        Assert.Equal((0, "response-cleanup: deleted table inet lansavio\n"), space.Run(Agent, "response-cleanup"));
        Assert.Equal("", space.Tables());
        Assert.Equal((0, "response-cleanup: table inet lansavio was not there\n"), space.Run(Agent, "response-cleanup"));
    }

    [NamespaceFact]
    public void ModeRewritesRestartsThroughSystemctlAndOffRemovesEveryBlock()
    {
        using var space = new Namespace();
        var config = Configuration(space.Folder, """{"enabled": false}""");
        // The unit file goes into Folder, where SYSTEMCTL_UNIT_DIR points, with an ExecStart that
        // runs the agent on this configuration.
        File.WriteAllText(Path.Combine(space.Folder, "lansavio-sensor.service"), $"[Service]\nExecStart={Agent} run --config {config}\n");
        var stop = Path.Combine(space.Folder, "state", "response", "STOP");
        Directory.CreateDirectory(Path.GetDirectoryName(stop)!);
        File.WriteAllText(stop, "");

        // Mode active keeps the previous configuration as .before-mode, turns dry_run off and
        // deletes STOP.
        Assert.Equal(0, space.Run(Agent, "mode", "active", "--config", config).Code);
        Assert.Contains("\"enabled\": false", File.ReadAllText(config + ".before-mode"));
        Assert.Contains("\"dry_run\": false", File.ReadAllText(config));
        Assert.False(File.Exists(stop));
        var status = Path.Combine(space.Folder, "public", "status.json");
        // Up to 300 polls of 100 ms, or 30 seconds, for the restarted sensor to write its status
        // file.
        for (var wait = 0; wait < 300 && !File.Exists(status); wait++) Thread.Sleep(100);
        // Running, but no licence: the engine's settings are off, so the sensor reports no blocking.
        Assert.Contains("\"blocking\":\"off\"", File.ReadAllText(status));
        // mode status reads monitor even though active was asked for, and reports the sensor as
        // running.
        Assert.Equal((0, "{\"mode\":\"monitor\",\"sensor_running\":true}\n"), space.Run(Agent, "mode", "status", "--config", config));
        // The doctor reads the unit through the stand-in's show: running, then dead once stopped.
        Assert.Contains("The lansavio-sensor unit is running", space.Run(Agent, "doctor", "--config", config).Output);

        space.Run("nft", "add", "table", "inet", "lansavio");
        var (code, output) = space.Run(Agent, "mode", "off", "--config", config);
        Assert.Equal(0, code);
        Assert.Contains("deleted table inet lansavio", output);
        Assert.Equal("", space.Tables());
        // is-active --quiet exits 3 with no output, which means the unit is not active, so off
        // stopped the sensor.
        Assert.Equal((3, ""), space.Run("systemctl", "is-active", "--quiet", "lansavio-sensor"));
        var doctor = space.Run(Agent, "doctor", "--config", config);
        Assert.Equal(1, doctor.Code);
        Assert.Contains("The lansavio-sensor unit is dead", doctor.Output);
        Assert.Equal((0, "{\"mode\":\"off\",\"sensor_running\":false}\n"), space.Run(Agent, "mode", "status", "--config", config));
    }

    /// <summary>
    /// Records each service call in order and always reports the sensor as not running.
    /// </summary>
    private sealed class Services : ISensorServices
    {
        public List<string> Calls { get; } = [];
        public bool SensorRunning() => false;
        public void RestartSensor(TimeSpan wait) => Calls.Add("restart");
        public void StopSensor(TimeSpan wait) => Calls.Add("stop");
        public void StartHelper(TimeSpan wait) => Calls.Add("start helper");
        public void StopHelper(TimeSpan wait) => Calls.Add("stop helper");
    }

    [Fact]
    public async Task ModeRefusesTyposUnelevatedCallsAndDocumentsTheSensorWouldReject()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A misspelled mode fails with code 1 and the usage text on the error stream; the is var
        // pattern always matches the three-part result.
        Assert.Equal((1, "lansavio-agent: mode takes status, active, monitor or off"),
            ProgramEntry.Run("mode", "actve") is var (code, _, error) ? (code, error) : default);
        var services = new Services();
        var config = Configuration(folder, """{"enabled": false, "block_private": true}""");
        // Without elevation the command throws before touching any service.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            SensorModeCommand.RunAsync(["mode", "active", "--config", config], TextWriter.Null, services, elevated: false));
        Assert.Empty(services.Calls);

        // Active with private addresses blockable and no management address is refused as the sensor would; nothing is written.
        var before = File.ReadAllText(config);
        Assert.Contains("management_addresses", Assert.Throws<ArgumentException>(() => SensorModeCommand.WriteBlocking(config, true)).Message);
        Assert.Equal(before, File.ReadAllText(config));
        // agent.json is the only file left, so a refused write makes no backup or other file.
        Assert.Equal(["agent.json"], Directory.GetFiles(folder).Select(Path.GetFileName));
        // WithBlocking refuses a document that is not an object, and a response value that is not
        // an object.
        Assert.Throws<ArgumentException>(() => SensorModeCommand.WithBlocking("[]", true));
        Assert.Throws<ArgumentException>(() => SensorModeCommand.WithBlocking("""{"response": 5}""", true));
        // Already as asked: nothing is written and no copy is made.
        Assert.False(SensorModeCommand.WriteBlocking(config, false));
        Assert.False(File.Exists(config + ".before-mode"));
        // An elevated monitor call succeeds and starts the helper before restarting the sensor.
        Assert.Equal(0, await SensorModeCommand.RunAsync(["mode", "monitor", "--config", config], TextWriter.Null, services, elevated: true));
        Assert.Equal(["start helper", "restart"], services.Calls);
    }

    [Fact]
    public void ResumeRunsAFrozenProcessAgainAndRefusesBadPids()
    {
        using var sleeper = Process.Start("sleep", "60");
        try
        {
            // The state letter follows the parenthesized command name in /proc/pid/stat, and T is
            // the stopped state.
            string State() => File.ReadAllText($"/proc/{sleeper.Id}/stat").Split(") ")[1][..1];
            Assert.Null(ProcessFreezer.Refusal(sleeper.Id, "/usr/bin/sleep"));
            ProcessFreezer.Suspend(sleeper.Id);
            Assert.True(SpinWait.SpinUntil(() => State() == "T", 5000));
            Assert.Equal((0, $"process {sleeper.Id} running again\n"), ProgramEntry.Run("resume", "--pid", sleeper.Id.ToString()) is var (code, output, _) ? (code, output) : default);
            // Leaving state T shows that the resume reached the process; the finally block kills
            // the sleeper however the asserts turn out.
            Assert.True(SpinWait.SpinUntil(() => State() != "T", 5000));
        }
        finally
        {
            sleeper.Kill();
        }
        // A negative pid, non-numeric text, the largest int and a number beyond the int range all
        // end with exit code 1.
        foreach (var bad in new[] { "-1", "x", "2147483647", "99999999999" })
            Assert.Equal(1, ProgramEntry.Run("resume", "--pid", bad).Code);

        // Pid 4 and the test's own process are refused alike, an empty program path cannot be
        // identified, and sshd is refused by its file name whatever folder it is in.
        Assert.Equal("a system process or the sensor itself", ProcessFreezer.Refusal(4, "/usr/bin/x"));
        Assert.Equal("a system process or the sensor itself", ProcessFreezer.Refusal(Environment.ProcessId, "/usr/bin/x"));
        Assert.Equal("the program could not be identified", ProcessFreezer.Refusal(4242, ""));
        Assert.Equal("sshd is never frozen", ProcessFreezer.Refusal(4242, "/opt/elsewhere/sshd"));
    }
}
