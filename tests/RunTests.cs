using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using LansaVio.Agent;

namespace LansaVio.Tests;

/// <summary><c>run</c> from the program's entry, as a process the way a user starts it: the loop behind the licence.</summary>
[Collection("Console")]
public sealed class RunTests
{
    /// <summary>
    /// SIGTERM is sent through libc because Process.Kill sends SIGKILL on Unix, which would skip
    /// the orderly stop under test.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private static JsonNode WaitFor(string status, Func<JsonNode, bool> done)
    {
        // Polls every 200 ms for up to a minute; on timeout the last status, if any, becomes the
        // message.
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromMinutes(1); Thread.Sleep(200))
            if (File.Exists(status) && JsonNode.Parse(File.ReadAllText(status)) is { } node && done(node)) return node;
        throw new TimeoutException(File.Exists(status) ? File.ReadAllText(status) : "no " + status);
    }

    [Fact]
    public void RunWithoutALicenceDiscardsADecoyPortHitKeepsGoingPastAMissingLogAndStopsOnSigterm()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Port 0 yields a free port, which is released for the decoy to bind; another process
        // could take it in between.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var config = Path.Combine(root, "agent.json");
        // Only the decoy port and the (missing) auth log are on, so nothing else on this machine raises a finding.
        File.WriteAllText(config, $$$"""
            {"sensor_id": "run-test", "state_dir": "{{{root}}}/state", "cycle_seconds": 1, "threat_feeds": false,
             "local_findings": true, "kernel_telemetry": false, "decoys": {"accounts": false, "ports": [{{{port}}}]},
             "linux": {"logs": "files", "auth_logs": ["{{{root}}}/missing.log"], "file_scans": false, "network": false,
                       "listening_ports": false, "kernel_modules": false, "reboot_required": false, "dns_lookups": false}}
            """);
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, "run", "--config", config]) { RedirectStandardOutput = true };
        start.Environment["LANSAVIO_NO_REVOCATION_CHECK"] = "1";
        using var sensor = Process.Start(start)!;
        sensor.BeginOutputReadLine();
        try
        {
            var status = Path.Combine(root, "state", "status.json");
            // Two cycles show that the missing auth log was recorded as an error and the loop kept
            // running.
            var first = WaitFor(status, node => (long)node["cycles"]! >= 2);
            Assert.Equal(("missing", false, 0L), ((string)first["license"]!["state"]!, (bool)first["license"]!["monitoring"]!,
                (long)first["unlicensed_findings_discarded"]!));
            Assert.Equal("FileNotFoundException", (string?)first["linux"]!["errors"]!["logs"]);
            var published = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "public", "status.json")))!;
            Assert.Equal(("lansavio.public-status.v1", "off"), ((string)published["schema"]!, (string)published["blocking"]!));

            using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);
            // The decoy connection is a finding that is counted as discarded without a licence, so
            // exactly one of each is expected.
            var after = WaitFor(status, node => (long)node["unlicensed_findings_discarded"]! > 0);
            Assert.Equal((1L, 1L), ((long)after["unlicensed_findings_discarded"]!, (long)after["decoys"]!["ports"]!["connections"]!));
            Assert.True((long)after["cycles"]! > (long)first["cycles"]!);

            // 15 is SIGTERM; a clean stop must exit 0 within 30 seconds.
            Assert.Equal(0, kill(sensor.Id, 15));
            Assert.True(sensor.WaitForExit(30_000));
            Assert.Equal(0, sensor.ExitCode);
        }
        finally
        {
            if (!sensor.HasExited) sensor.Kill();
        }
        var log = File.ReadAllText(Path.Combine(root, "state", "agent.log"));
        Assert.Contains("licence required", log);
        Assert.Contains("stopping after", log);
        // Discarded findings are never written to disk.
        Assert.False(File.Exists(Path.Combine(root, "state", "findings", "findings.jsonl")));
    }
}
