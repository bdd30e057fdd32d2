using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using LansaVio.Agent;
using LansaVio.Core.Correlation;
using LansaVio.Stubs.Server;

namespace LansaVio.Tests;

/// <summary>The jobs that talk to the server, from the program's entry, against the stand-in server of stubs/.</summary>
[Collection("Console")]
public sealed class ServerJobsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own root with the server's files
    /// under "server".
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private StandInServer server = null!;

    public Task InitializeAsync()
    {
        server = new StandInServer(Path.Combine(root, "server"));
        // Port 0 lets the server pick a free port, read back through server.Port.
        server.Start(0);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// Each sensor's files live under root/id, so the directory's absence shows that a failed
    /// enrollment wrote nothing.
    /// </summary>
    private (int Code, string Output, string Error) Enroll(string id, string code, string pin, params string[] more) =>
        ProgramEntry.Run(["enroll", "--server", "127.0.0.1:" + server.Port, "--code", code, "--fingerprint", pin, "--sensor-id", id,
            "--config", Path.Combine(root, id, "agent.json"), .. more]);

    private string Enrolled(string id)
    {
        var (code, _, error) = Enroll(id, server.NewCode(), server.Fingerprint);
        Assert.True(code == 0, error);
        return Path.Combine(root, id, "agent.json");
    }

    private static string Edit(string config, Action<JsonNode> change)
    {
        var node = JsonNode.Parse(File.ReadAllText(config))!;
        change(node);
        File.WriteAllText(config, node.ToJsonString());
        return config;
    }

    /// <summary>Runs <c>run</c> as a process, as a user does, until its status.json meets the condition.</summary>
    private static JsonNode RunUntil(string config, Func<JsonNode, bool> done, Action? meanwhile = null)
    {
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "run", "--config", config]) { RedirectStandardOutput = true };
        start.Environment["LANSAVIO_NO_REVOCATION_CHECK"] = "1";
        // Anything but the stand-in on 127.0.0.1 goes to a closed local port, never off this machine.
        start.Environment["HTTPS_PROXY"] = start.Environment["HTTP_PROXY"] = "http://127.0.0.1:9";
        start.Environment["NO_PROXY"] = "127.0.0.1,localhost";
        using var sensor = Process.Start(start)!;
        sensor.BeginOutputReadLine();
        try
        {
            var status = Path.Combine(Path.GetDirectoryName(config)!, "state", "status.json");
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(250))
            {
                meanwhile?.Invoke();
                if (File.Exists(status) && JsonNode.Parse(File.ReadAllText(status)) is { } node && done(node)) return node;
            }
            throw new TimeoutException(File.Exists(status) ? File.ReadAllText(status) : "no status.json");
        }
        finally
        {
            // Killed outright, since only status.json is checked; waiting for exit releases the
            // state files before the next step.
            sensor.Kill();
            sensor.WaitForExit();
        }
    }

    [Fact]
    public void EnrollWritesTheLinkAndRefusesAWrongPinOrCodeWritingNothing()
    {
        // A fingerprint that is not the server's must be refused before any file is written.
        var (code, _, error) = Enroll("s1", server.NewCode(), "sha256:" + new string('0', 64));
        Assert.Equal((1, "lansavio-agent: the server's certificate does not match the pinned fingerprint"), (code, error));
        (code, _, error) = Enroll("s1", "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-23", server.Fingerprint);
        Assert.Equal((1, "lansavio-agent: the server refused the enrollment (HTTP 403): the enrollment code is not valid or was used already"), (code, error));
        Assert.False(Directory.Exists(Path.Combine(root, "s1")));

        var preseed = Path.Combine(root, "enroll.env");
        // --from-file reads KEY=value lines giving the server, the code and the fingerprint.
        File.WriteAllText(preseed, $"LANSAVIO_SERVER=127.0.0.1:{server.Port}\nLANSAVIO_ENROLL_CODE={server.NewCode()}\nLANSAVIO_SERVER_FINGERPRINT={server.Fingerprint}\n");
        (code, var output, error) = ProgramEntry.Run("enroll", "--from-file", preseed, "--sensor-id", "s1", "--config", Path.Combine(root, "s1", "agent.json"));
        Assert.True(code == 0, error);
        var said = JsonNode.Parse(output)!;
        foreach (var file in new[] { "configuration", "key", "certificate", "ca" }) Assert.True(File.Exists((string)said[file]!), file);
        var correlation = JsonNode.Parse(File.ReadAllText((string)said["configuration"]!))!["correlation"]!;
        // Enrollment makes the server the first correlation peer, under its own sensor id.
        Assert.Equal([server.Url, StandInServer.ServerId], new[] { (string)correlation["peers"]![0]!, (string)correlation["peer_sensor_ids"]![0]! });
    }

    [Fact]
    public void CheckAndRenewEnrolledAndRefuseAnExpiredCertificate()
    {
        var config = Enrolled("s1");
        Assert.Contains("\"sensor_id\":\"s1\"", ProgramEntry.Run("check", "--config", config).Output);
        var certificate = Path.Combine(root, "s1", "private", "s1-cert.pem");
        var before = File.ReadAllText(certificate);
        var (code, output, _) = ProgramEntry.Run("renew", "--config", config);
        Assert.Equal(0, code);
        Assert.NotEqual(before, File.ReadAllText(certificate));

        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(root, "s1", "private", "s1-key.pem")));
        // A certificate from the server's CA whose validity ended a day ago: check refuses it, and
        // renewal cannot authenticate with it.
        File.WriteAllText(certificate, server.Issue(new PublicKey(key), "s1", DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(-1)));
        var (checkCode, _, checkError) = ProgramEntry.Run("check", "--config", config);
        Assert.Equal((1, "lansavio-agent: the certificate does not chain to the configured CA for both TLS roles"), (checkCode, checkError));
        (code, output, _) = ProgramEntry.Run("renew", "--config", config);
        Assert.Equal(1, code);
        Assert.Contains("could not be reached for renewal", output);
    }

    [Fact]
    public async Task RenewAndSyncThatTheServerDoesNotOfferAreNotOffered()
    {
        var config = Enrolled("s1");
        // A second server sharing the first one's folder, and so its CA, that offers neither
        // renewal nor sync.
        await using var older = new StandInServer(Path.Combine(root, "server"), renews: false, syncs: false);
        older.Start(0);
        Edit(config, node => node["correlation"]!["peers"]![0] = older.Url);
        var (code, output, _) = ProgramEntry.Run("renew", "--config", config);
        Assert.Equal(1, code);
        Assert.Contains("no configured peer offers certificate renewal", output);

        var configuration = AgentConfiguration.Load(config);
        var settings = configuration.Correlation!;
        using var tls = CorrelationTls.Load(settings.TlsCaFile, settings.TlsCertFile, settings.TlsKeyFile);
        var sync = new ServerSync(settings, configuration.StateDirectory, 5, null, null, configuration.LicenseFile);
        Assert.False(await sync.SyncNowAsync(tls, CancellationToken.None));
        // A server without sync gives a not_offered state, not an error.
        Assert.Equal("not_offered", sync.Status()["state"]);
    }

    [Fact]
    public void DeferredEnrollmentCompletesWhenTheSensorRuns()
    {
        var (code, output, error) = Enroll("s2", server.NewCode(), server.Fingerprint, "--defer");
        Assert.True(code == 0, error);
        Assert.Contains("\"deferred\":true", output);
        var config = Edit(Path.Combine(root, "s2", "agent.json"), node => { node["cycle_seconds"] = 1; node["threat_feeds"] = "local"; });

        // Done once sync succeeds and the publisher has delivered at least one envelope.
        var status = RunUntil(config, node => (string?)node["server_sync"]?["state"] == "ok" && (long)node["publisher"]!["metrics"]!["delivered"]! > 0);
        Assert.Equal(("enrolled", "server"), ((string)status["enrollment"]!["state"]!, (string)status["mode"]!));
        Assert.True(File.Exists(Path.Combine(root, "s2", "state", "enrolled-correlation.json")));
        Assert.Contains("\"sensor_id\":\"s2\"", File.ReadAllText(Path.Combine(root, "server", "correlation.jsonl")));

        // An existing configuration that leaves state_dir to its default is deferred too.
        Directory.CreateDirectory(Path.Combine(root, "s3"));
        // No state_dir key, so the default applies.
        File.WriteAllText(Path.Combine(root, "s3", "agent.json"), """{"sensor_id": "s3", "host_ip": "127.0.0.1"}""");
        (code, _, error) = Enroll("s3", server.NewCode(), server.Fingerprint, "--defer");
        Assert.True(code == 0, error);
    }

    [Fact]
    public void RunEnrolledSyncsListsSendsHeartbeatsTakesAPushAndProbeDeliversAll()
    {
        var folder = Path.Combine(root, "server");
        // A server address list at version 3, which the sensor must report.
        File.WriteAllText(Path.Combine(folder, "addresses.txt"), "# lansavio-server-addresses v1\n# version 3\n203.0.113.7\t-\tforced\tscanning\n");
        Directory.CreateDirectory(Path.Combine(folder, "public-lists"));
        // 600 /24 lines spread over 45.0.x and 45.1.x, each counted as one entry.
        File.WriteAllLines(Path.Combine(folder, "public-lists", "spamhaus-drop.txt"), Enumerable.Range(0, 600).Select(index => $"45.{index / 256}.{index % 256}.0/24 ; SBL{index}"));
        // A free port for the sensor's listener, so the server can push a list to it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var listen = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var config = Edit(Enrolled("s1"), node => { node["cycle_seconds"] = 1; node["correlation"]!["listen_port"] = listen; });

        var pushed = 0;
        var status = RunUntil(config, node => node["threat_lists"]?["server_lists"]?["extra"] is not null, () =>
        {
            // Push only once, after the sensor's first correlation line shows it is up.
            if (pushed == 0 && File.Exists(Path.Combine(folder, "correlation.jsonl")))
                pushed = server.PushAsync($"https://127.0.0.1:{listen}", "s1", "extra", "192.0.2.55\n"u8.ToArray(), default).GetAwaiter().GetResult();
        });
        // 202 shows the listener accepted the pushed list.
        Assert.Equal(202, pushed);
        Assert.Equal(1, (long)status["listener"]!["metrics"]!["threat_lists_accepted"]!);
        Assert.Equal(("ok", 3L), ((string)status["server_sync"]!["state"]!, (long)status["server_addresses"]!["version"]!));
        Assert.Equal(600, (long)status["threat_lists"]!["lists"]!["spamhaus-drop"]!["entries"]!);
        Assert.Contains("\"category\":\"sensor.heartbeat\"", File.ReadAllText(Path.Combine(folder, "correlation.jsonl")));

        // Two peers, the server first: each envelope is delivered once, to one peer; with every peer down, exit 2.
        Peers(config, server.Url, "https://127.0.0.1:9");
        var (code, output, _) = ProgramEntry.Run("probe", "--config", config, "--seconds", "10");
        Assert.Equal(0, code);
        // All three envelopes reach the first peer, and none is sent twice.
        Assert.Contains("\"delivered\":3,\"expected_deliveries\":3", output);
        Peers(config, "https://127.0.0.1:9", "https://127.0.0.2:9");
        // Exit 2 when no peer can be reached.
        Assert.Equal(2, ProgramEntry.Run("probe", "--config", config, "--seconds", "1").Code);
    }

    private static void Peers(string config, string server, string second) => Edit(config, node =>
    {
        node["correlation"]!["peers"] = new JsonArray(server, second);
        node["correlation"]!["peer_sensor_ids"] = new JsonArray(StandInServer.ServerId, "s2");
    });
}
