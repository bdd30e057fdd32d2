using System.Text.Json;
using LansaVio.Core.Response;
using LansaVio.Core.Support;

namespace LansaVio.Tests;

public sealed class SupportTests
{
    private sealed class Runner(Func<string, IReadOnlyList<string>, CommandResult> answer) : ICommandRunner
    {
        public List<string> Calls { get; } = [];

        public Task<CommandResult> RunAsync(string program, IReadOnlyList<string> arguments, string? standardInput, CancellationToken token)
        {
            Calls.Add(Path.GetFileName(program) + " " + string.Join(' ', arguments));
            return Task.FromResult(answer(program, arguments));
        }
    }

    [Fact]
    public void EachSecretShapeIsRedactedAndTheRestKept()
    {
        const string key = "-----BEGIN EC PRIVATE KEY-----\nMHcCAQEEIBkg4LVWM9nuwNSk3yBoX\n-----END EC PRIVATE KEY-----";
        string text = string.Join('\n',
            "loaded " + key + " ok",
            "Authorization: Bearer abc.DEF-123_xyz",
            "then Basic dXNlcjpwYXNzd29yZA== and Basic authentication stays",
            "url https://admin:hunter2@example.com/path",
            "jwt eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxMjM0In0.sig_nature-part",
            "hook https://hooks.slack.com/services/T000/B000/XXXXsecret",
            "tg https://api.telegram.org/bot123456789:AAbbCCddEEffGGhhIIjjKKllMMnnOOpp_q/sendMessage",
            "env LANSAVIO_ENROLL_CODE=K7QX-4MPD api_key='s3cr3t' \"password\": \"pw1\" password_file=/etc/lansavio/smtp.pw");
        string redacted = SecretRedactor.RedactShapes(text);
        foreach (string secret in new[]
                 {
                     "MHcCAQEE", "abc.DEF-123_xyz", "dXNlcjpwYXNzd29yZA", "hunter2", "eyJhbGciOiJIUzI1NiJ9", "XXXXsecret",
                     "AAbbCCdd", "K7QX-4MPD", "s3cr3t", "pw1",
                 })
        {
            Assert.DoesNotContain(secret, redacted);
        }

        Assert.Contains("loaded [redacted: " + key.Length + " chars] ok", redacted);
        Assert.Contains("Authorization: Bearer [redacted: 15 chars]", redacted);
        Assert.Contains("https://admin:[redacted: 7 chars]@example.com", redacted);
        Assert.Contains("api_key='[redacted: 6 chars]'", redacted);
        Assert.Contains("Basic authentication stays", redacted);
        Assert.Contains("/bot[redacted: ", redacted);
        Assert.Contains("password_file=/etc/lansavio/smtp.pw", redacted);
        // A whole setting line loses its value, spaces and all.
        Assert.Equal("Password = [redacted: 13 chars]\r\nUser=svc\n", SecretRedactor.RedactText("Password = correct horse\r\nUser=svc\n"));
    }

    [Fact]
    public void JsonKeepsItsLayoutAndLosesSecretValues()
    {
        const string line = "{\"summary\":\"login with token=abc12345\",\"smtp\":{\"password\":\"pw\",\"password_file\":\"/p\"},\"secrets\":{\"a\":[1,\"x\"]},\"port\":25}";
        string redacted = SecretRedactor.RedactJson(line, out string? note, unique: false);
        Assert.Equal("{\"summary\":\"login with token=[redacted: 8 chars]\",\"smtp\":{\"password\":\"[redacted: 2 chars]\",\"password_file\":\"/p\"},"
            + "\"secrets\":{\"a\":[\"[redacted: 1 chars]\",\"[redacted: 1 chars]\"]},\"port\":25}", redacted);
        Assert.Equal("4 secret values redacted", note);
        Assert.Equal("{ \"port\": 25 } // kept", SecretRedactor.RedactJson("{ \"port\": 25 } // kept", out note));
        Assert.Null(note);
        // A repeated name is refused when names must be unique; text that is not JSON always is.
        Assert.NotNull(SecretRedactor.RedactJson("{\"a\":1,\"a\":2}", out _, unique: false));
        Assert.ThrowsAny<JsonException>(() => SecretRedactor.RedactJson("{\"a\":1,\"a\":2}", out _));
        Assert.ThrowsAny<JsonException>(() => SecretRedactor.RedactJson("token=abc", out _));
    }

    [Fact]
    public async Task ServiceManagersAnswersAreRead()
    {
        var systemd = new Runner((_, _) => new CommandResult(0,
            "LoadState=loaded\nActiveState=active\nSubState=running\nUnitFileState=enabled\nUser=\n", ""));
        ServiceFacts unit = await SupportFacts.SystemdUnitAsync(systemd, "lansavio-sensor", CancellationToken.None);
        Assert.Equal((true, "running", "enabled", "root", true), (unit.Installed, unit.State, unit.StartType, unit.Account, unit.Running));
        Assert.DoesNotContain("Environment", systemd.Calls[0]);
        var missing = await SupportFacts.SystemdUnitAsync(new Runner((_, _) => new CommandResult(0, "LoadState=not-found\nSubState=dead\n", "")),
            "lansavio-sensor", CancellationToken.None);
        Assert.Equal((false, false), (missing.Installed, missing.Running));

        var sc = new Runner((_, args) => args[0] == "qc"
            ? new CommandResult(0, "SERVICE_NAME: LansaVio\n        START_TYPE         : 2   AUTO_START\n        SERVICE_START_NAME : LocalSystem\n", "")
            : new CommandResult(0, "SERVICE_NAME: LansaVio\n        STATE              : 4  RUNNING\n", ""));
        ServiceFacts service = await SupportFacts.WindowsServiceAsync(sc, "LansaVio", CancellationToken.None);
        Assert.Equal((true, "running", "automatic", "LocalSystem"), (service.Installed, service.State, service.StartType, service.Account));
        var absent = await SupportFacts.WindowsServiceAsync(new Runner((_, _) => new CommandResult(1060, "not exist", "")), "LansaVio", CancellationToken.None);
        Assert.False(absent.Installed);

        // A program that cannot start is a problem in the outcome, not an exception.
        CommandOutcome broken = await SupportFacts.RunAsync(new Runner((_, _) => throw new IOException("no such file")),
            "/usr/bin/journalctl", ["-n", "1"], CancellationToken.None, "journalctl");
        Assert.Equal((false, "journalctl could not be run: no such file"), (broken.Ran, broken.Describe()));
    }

    [Fact]
    public async Task FirewallRulesListBothTablesOrSayWhy()
    {
        if (!OperatingSystem.IsLinux()) return;
        var nft = new Runner((_, args) => args[3] == NftablesExecutor.Table
            ? new CommandResult(0, "table inet lansavio {\n}\n", "")
            : new CommandResult(1, "", "Error: No such file or directory"));
        var (text, problem) = await SupportFacts.FirewallRulesAsync(nft, CancellationToken.None);
        Assert.Null(problem);
        Assert.Equal("table inet lansavio {\n}\n# table inet lansavio_quarantine is not loaded (exit code 1: Error: No such file or directory)\n", text);
        var (none, why) = await SupportFacts.FirewallRulesAsync(new Runner((_, _) => throw new IOException("nft missing")), CancellationToken.None);
        Assert.Equal((null, "nft could not be run: nft missing"), (none, why));
    }

    [Fact]
    public void LogsAreReadNewestFirstAndTailedRedacted()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string current = Path.Combine(folder, "findings.jsonl"), rotated = Path.Combine(folder, "findings.1.jsonl");
        File.WriteAllText(current, "c1\nc2\n");
        File.WriteAllText(rotated, "r1\r\nr2\r\n");
        Assert.Equal(["c2", "c1", "r2", "r1"], SupportFacts.ReadLinesNewestFirst([current, rotated, Path.Combine(folder, "none")]));

        string log = Path.Combine(folder, "agent.log");
        File.WriteAllLines(log, Enumerable.Range(1, SupportFacts.LogTailLines + 5).Select(n => "line " + n + " token=t" + n));
        string[] tail = SupportFacts.LogTail(log)!.TrimEnd('\n').Split('\n');
        Assert.Equal(SupportFacts.LogTailLines, tail.Length);
        Assert.Equal("line 6 token=[redacted: 2 chars]", tail[0]);
        Assert.Null(SupportFacts.LogTail(Path.Combine(folder, "none.log")));
    }

    [Fact]
    public void DiskVerdictsFollowTheThresholds()
    {
        string folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, "not", "made");
        var report = new DoctorReport("LansaVio", "1", DateTimeOffset.UnixEpoch);
        DoctorChecks.Disk(report, folder, 0, 0);
        DoctorChecks.Disk(report, folder, 0, long.MaxValue);
        DoctorChecks.Disk(report, folder, long.MaxValue, long.MaxValue);
        Assert.Equal([DoctorStatus.Pass, DoctorStatus.Warn, DoctorStatus.Fail], report.Checks.Select(check => check.Status));
        Assert.Equal(1, report.ExitCode);
    }
}
