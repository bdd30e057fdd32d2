/*
 * Drives the agent's entry point through ProgramEntry.Run, which hands back the exit code,
 * standard output and standard error, and loads configurations that either pass or fail with an
 * exact ArgumentException message. An enrolled-correlation file in the state directory turns a
 * local sensor into a server sensor. The Console collection keeps these tests from running in
 * parallel with the other tests in that xUnit collection.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using LansaVio.Agent;

namespace LansaVio.Tests;

/// <summary>The program's own entry (help, version, check) and the configuration's refusals.</summary>
[Collection("Console")]
public sealed class AgentTests
{
    /// <summary>
    /// CallerFilePath is filled in at compile time with this source file's path, so two
    /// GetDirectoryName steps go from tests/AgentTests.cs to the repository root; the tests
    /// therefore need the source tree on disk.
    /// </summary>
    private static string Repository([CallerFilePath] string here = "") => Path.GetDirectoryName(Path.GetDirectoryName(here)!)!;

    private static string Example => Path.Combine(Repository(), "004_LansaVioAgent", "agent.json");

    /// <summary>
    /// Every call makes a fresh temporary folder, so the state directory that sits beside
    /// agent.json never carries over from one test to the next; the folders are not deleted
    /// afterwards.
    /// </summary>
    private static string Write(string json)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent.json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void HelpPrintsTheUsageAndNoArgumentsIsAUsageError()
    {
        var (code, output, _) = ProgramEntry.Run("help");
        Assert.Equal(0, code);
        Assert.StartsWith("usage: lansavio-agent run|service|check --config <file>", output);
        Assert.Contains("lansavio-agent version", output);
        // With no arguments the exit code is 2, which differs from the 1 that check returns for a
        // refused configuration.
        Assert.Equal(2, ProgramEntry.Run().Code);
    }

    [Fact]
    public void VersionIsTheOneInTheProjectFile()
    {
        var project = File.ReadAllText(Path.Combine(Repository(), "004_LansaVioAgent", "LansaVio.Agent.csproj"));
        // Groups[1] comes from the first <Version> element; without one, Value is empty and the
        // expected line shrinks to "lansavio-agent ".
        var version = Regex.Match(project, "<Version>([^<]+)</Version>").Groups[1].Value;
        var (code, output, _) = ProgramEntry.Run("version");
        Assert.Equal(0, code);
        Assert.Equal($"lansavio-agent {version}", output.Trim());
    }

    [Fact]
    public void CheckPassesTheExampleAndRefusesABadKey()
    {
        var (code, output, _) = ProgramEntry.Run("check", "--config", Example);
        Assert.Equal(0, code);
        Assert.Contains("\"ok\":true", output);
        Assert.Contains("\"mode\":\"local\"", output);
        Assert.Contains("\"threat_feeds\":\"LocalOnly\"", output);

        // A text replacement renames just the one key, so every other part of the example stays
        // valid and only the unknown name can cause the refusal.
        var bad = Write(File.ReadAllText(Example).Replace("\"local_findings\"", "\"local_finding\""));
        (code, _, var error) = ProgramEntry.Run("check", "--config", bad);
        Assert.Equal(1, code);
        Assert.Equal("lansavio-agent: local_finding is not a known setting", error.Trim());
    }

    /// <summary>
    /// Messages are compared in full, so any change of wording in AgentConfiguration has to be made
    /// in these rows as well.
    /// </summary>
    [Theory]
    [InlineData("""{"sensor_id": 7}""", "sensor_id must be a non-empty string")]
    [InlineData("""{"sensor_id": "s1", "threat_feeds": "yes"}""", "threat_feeds must be true, \"local\" or false")]
    [InlineData("""{"sensor_id": "s1", "cycle_seconds": 1.5}""", "cycle_seconds must be a whole number from 1 to 3600")]
    [InlineData("""{"sensor_id": "s1", "state_dir": "state"}""", "state_dir must be an absolute path")]
    [InlineData("""{"sensor_id": "s1", "linux": {"log": "files"}}""", "linux.log is not a known setting")]
    [InlineData("""{"sensor_id": "s1", "server_watch": {"name": "web", "targets": ["http://127.0.0.1/"], "text": {"number": "+15550100"}}}""",
        "server_watch.text.number is not a known setting")]
    [InlineData("""{"sensor_id": "s1", "ssh_command": ["ssh", "-N", "relay"]}""", "ssh_command needs tunnel_local_port (1 to 65535)")]
    [InlineData("""{"host_ip": "127.0.0.1"}""", "sensor_id is required")]
    public void ConfigurationRefusesWhatItDoesNotKnow(string json, string message)
    {
        var exception = Assert.Throws<ArgumentException>(() => AgentConfiguration.Load(Write(json)));
        Assert.Equal(message, exception.Message);
    }

    [Fact]
    public void TheLinkTheServiceSavedMakesAServerSensor()
    {
        // With no state_dir, the state directory defaults to a "state" folder next to the
        // configuration file, and the mode stays local until an enrollment file is found there.
        var path = Write("""{"sensor_id": "s1"}""");
        var state = Path.Combine(Path.GetDirectoryName(path)!, "state");
        Assert.Equal(state, AgentConfiguration.Load(path).StateDirectory);
        Assert.Equal("local", AgentConfiguration.Load(path).Mode);

        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, DeferredEnrollment.EnrolledFileName), """
            {"schema": "lansavio.enrolled-correlation.v1", "correlation": {"enabled": true, "sensor_id": "s1",
             "peers": ["https://127.0.0.1:8443"], "peer_sensor_ids": ["server-1"],
             "tls_ca_file": "/p/ca.pem", "tls_cert_file": "/p/s1-cert.pem", "tls_key_file": "/p/s1-key.pem"}}
            """);
        // Load reads the enrolled file from the state directory: the mode becomes server and the
        // correlation settings, TLS paths included, come from that file.
        var enrolled = AgentConfiguration.Load(path);
        Assert.Equal("server", enrolled.Mode);
        Assert.Equal("/p/s1-cert.pem", enrolled.Correlation!.TlsCertFile);

        // The configuration now names s2 while the saved enrollment belongs to s1, and Load
        // refuses the mismatch instead of using the enrollment.
        File.WriteAllText(path, """{"sensor_id": "s2"}""");
        Assert.Contains("does not match correlation.sensor_id s1", Assert.Throws<ArgumentException>(() => AgentConfiguration.Load(path)).Message);
    }
}
