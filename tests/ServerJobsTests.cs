using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using LansaVio.Agent;
using LansaVio.Stubs.Server;

namespace LansaVio.Tests;

/// <summary>The jobs that talk to the server, from the program's entry, against the stand-in server of stubs/.</summary>
[Collection("Console")]
public sealed class ServerJobsTests : IAsyncLifetime
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private StandInServer server = null!;

    public Task InitializeAsync()
    {
        server = new StandInServer(Path.Combine(root, "server"));
        server.Start(0);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    private static (int Code, string Output, string Error) Run(params string[] args)
    {
        var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            return (((Task<int>)main.Invoke(null, [args])!).GetAwaiter().GetResult(), capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>Enrolls a sensor in a folder of its own and returns its configuration's path.</summary>
    private string Enroll(string sensorId)
    {
        var config = Path.Combine(root, sensorId, "agent.json");
        var (code, _, error) = Run("enroll", "--server", "127.0.0.1:" + server.Port, "--code", server.NewCode(),
            "--fingerprint", server.Fingerprint, "--sensor-id", sensorId, "--config", config);
        Assert.True(code == 0, error);
        return config;
    }

    /// <summary>Runs the program's <c>run</c> as a process until its status.json meets the condition, or a minute passes.</summary>
    private static JsonNode RunUntil(string config, string stateDirectory, Func<JsonNode, bool> done, Action? meanwhile = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { typeof(Program).Assembly.Location, "run", "--config", config }) start.ArgumentList.Add(argument);
        start.Environment["LANSAVIO_NO_REVOCATION_CHECK"] = "1";
        using var sensor = Process.Start(start)!;
        sensor.OutputDataReceived += (_, _) => { };
        sensor.BeginOutputReadLine();
        try
        {
            var status = Path.Combine(stateDirectory, "status.json");
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(250))
            {
                if (!File.Exists(status)) continue;
                var node = JsonNode.Parse(File.ReadAllText(status))!;
                meanwhile?.Invoke();
                if (done(node)) return node;
            }
            throw new TimeoutException(File.ReadAllText(status));
        }
        finally
        {
            sensor.Kill();
            sensor.WaitForExit();
        }
    }

    private static string Edit(string config, Action<JsonNode> change)
    {
        var node = JsonNode.Parse(File.ReadAllText(config))!;
        change(node);
        File.WriteAllText(config, node.ToJsonString());
        return config;
    }

    [Fact]
    public void EnrollWritesTheLinkAndRefusesAWrongPinOrCodeWritingNothing()
    {
        var config = Path.Combine(root, "s1", "agent.json");
        var (code, _, error) = Run("enroll", "--server", "127.0.0.1:" + server.Port, "--code", server.NewCode(),
            "--fingerprint", "sha256:" + new string('0', 64), "--sensor-id", "s1", "--config", config);
        Assert.Equal((1, "lansavio-agent: the server's certificate does not match the pinned fingerprint"), (code, error.Trim()));
        (code, _, error) = Run("enroll", "--server", "127.0.0.1:" + server.Port, "--code", "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-23",
            "--fingerprint", server.Fingerprint, "--sensor-id", "s1", "--config", config);
        Assert.Equal((1, "lansavio-agent: the server refused the enrollment (HTTP 403): the enrollment code is not valid or was used already"),
            (code, error.Trim()));
        Assert.False(Directory.Exists(Path.GetDirectoryName(config)));

        var preseed = Path.Combine(root, "enroll.env");
        File.WriteAllText(preseed, $"LANSAVIO_SERVER=127.0.0.1:{server.Port}\nLANSAVIO_ENROLL_CODE={server.NewCode()}\nLANSAVIO_SERVER_FINGERPRINT={server.Fingerprint}\n");
        File.SetUnixFileMode(preseed, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        (code, var output, error) = Run("enroll", "--from-file", preseed, "--sensor-id", "s1", "--config", config);
        Assert.True(code == 0, error);
        var said = JsonNode.Parse(output)!;
        foreach (var file in new[] { "configuration", "key", "certificate", "ca" }) Assert.True(File.Exists((string)said[file]!), file);
        var correlation = JsonNode.Parse(File.ReadAllText(config))!["correlation"]!;
        Assert.Equal(server.Url, (string)correlation["peers"]![0]!);
        Assert.Equal(StandInServer.ServerId, (string)correlation["peer_sensor_ids"]![0]!);
    }

    [Fact]
    public async Task CheckAndRenewEnrolledAndRefuseAnExpiredOrForeignCertificate()
    {
        var config = Enroll("s1");
        var (code, output, _) = Run("check", "--config", config);
        Assert.Equal(0, code);
        Assert.Contains("\"sensor_id\":\"s1\"", output);
        var certificate = Path.Combine(root, "s1", "private", "s1-cert.pem");
        var before = File.ReadAllText(certificate);
        (code, output, _) = Run("renew", "--config", config);
        Assert.Equal(0, code);
        Assert.Contains("\"renewed\":true", output);
        Assert.NotEqual(before, File.ReadAllText(certificate));

        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(root, "s1", "private", "s1-key.pem")));
        File.WriteAllText(certificate, server.Issue(new PublicKey(key), "s1", DateTimeOffset.UtcNow.AddDays(-10), DateTimeOffset.UtcNow.AddDays(-1)));
        (code, _, var error) = Run("check", "--config", config);
        Assert.Equal((1, "lansavio-agent: the certificate does not chain to the configured CA for both TLS roles"), (code, error.Trim()));
        Assert.Contains("\"renewed\":false", Run("renew", "--config", config).Output);

        await using var foreign = new StandInServer(Path.Combine(root, "foreign"));
        File.WriteAllText(certificate, foreign.Issue(new PublicKey(key), "s1", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1)));
        Assert.Equal(1, Run("check", "--config", config).Code);
        (code, output, _) = Run("renew", "--config", config);
        Assert.Equal(1, code);
        Assert.Contains("could not be reached for renewal", output);
    }

    [Fact]
    public async Task RenewAndSyncThatTheServerDoesNotOfferAreRefusedAsNotOffered()
    {
        var config = Enroll("s1");
        await using var older = new StandInServer(Path.Combine(root, "server"), renews: false, syncs: false);
        older.Start(0);
        Edit(config, node => node["correlation"]!["peers"]![0] = older.Url);
        var (code, output, _) = Run("renew", "--config", config);
        Assert.Equal(1, code);
        Assert.Contains("no configured peer offers certificate renewal", output);

        var configuration = AgentConfiguration.Load(config);
        var settings = configuration.Correlation!;
        using var tls = LansaVio.Core.Correlation.CorrelationTls.Load(settings.TlsCaFile, settings.TlsCertFile, settings.TlsKeyFile);
        var sync = new ServerSync(settings, configuration.StateDirectory, 5, null, null, configuration.LicenseFile);
        Assert.False(await sync.SyncNowAsync(tls, CancellationToken.None));
        Assert.Equal("not_offered", sync.Status()["state"]);
    }

    [Fact]
    public void DeferredEnrollmentCompletesWhenTheSensorRuns()
    {
        var config = Path.Combine(root, "s2", "agent.json");
        var (code, output, error) = Run("enroll", "--server", "127.0.0.1:" + server.Port, "--code", server.NewCode(),
            "--fingerprint", server.Fingerprint, "--sensor-id", "s2", "--config", config, "--defer");
        Assert.True(code == 0, error);
        Assert.Contains("\"deferred\":true", output);
        Edit(config, node => { node["cycle_seconds"] = 1; node["threat_feeds"] = "local"; });

        var status = RunUntil(config, Path.Combine(root, "s2", "state"),
            node => (string?)node["server_sync"]?["state"] == "ok" && (long)node["publisher"]!["metrics"]!["delivered"]! > 0);
        Assert.Equal("enrolled", (string)status["enrollment"]!["state"]!);
        Assert.Equal("server", (string)status["mode"]!);
        Assert.True(File.Exists(Path.Combine(root, "s2", "state", "enrolled-correlation.json")));
        Assert.Contains("\"sensor_id\":\"s2\"", File.ReadAllText(Path.Combine(root, "server", "correlation.jsonl")));
    }

    [Fact]
    public void RunEnrolledSyncsListsSendsHeartbeatsTakesAPushAndProbeDeliversAll()
    {
        var folder = Path.Combine(root, "server");
        File.WriteAllText(Path.Combine(folder, "addresses.txt"),
            "# lansavio-server-addresses v1\n# version 3\n# list_id fleet-main\n203.0.113.7\t-\tforced\tscanning the fleet\n");
        Directory.CreateDirectory(Path.Combine(folder, "public-lists"));
        File.WriteAllLines(Path.Combine(folder, "public-lists", "spamhaus-drop.txt"),
            Enumerable.Range(0, 600).Select(index => $"45.{index / 256}.{index % 256}.0/24 ; SBL{index}"));
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        port.Start();
        var listen = ((System.Net.IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        var config = Edit(Enroll("s1"), node => { node["cycle_seconds"] = 1; node["correlation"]!["listen_port"] = listen; });

        var pushed = 0;
        var status = RunUntil(config, Path.Combine(root, "s1", "state"),
            node => node["threat_lists"]?["server_lists"]?["extra"] is not null,
            () =>
            {
                if (pushed == 0 && File.Exists(Path.Combine(folder, "correlation.jsonl")))
                    pushed = server.PushAsync($"https://127.0.0.1:{listen}", "s1", "extra", "192.0.2.55\n"u8.ToArray(), default).GetAwaiter().GetResult();
            });
        Assert.Equal(202, pushed);
        Assert.Equal("ok", (string)status["server_sync"]!["state"]!);
        Assert.Equal(3, (long)status["server_addresses"]!["version"]!);
        Assert.Equal(600, (long)status["threat_lists"]!["lists"]!["spamhaus-drop"]!["entries"]!);
        Assert.Equal(1, (long)status["listener"]!["metrics"]!["threat_lists_accepted"]!);
        Assert.Contains("\"category\":\"sensor.heartbeat\"", File.ReadAllText(Path.Combine(folder, "correlation.jsonl")));

        var (code, output, _) = Run("probe", "--config", config, "--seconds", "2");
        Assert.Equal(0, code);
        Assert.Contains("\"delivered\":3,\"expected_deliveries\":3", output);
    }
}
