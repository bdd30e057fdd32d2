using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LansaVio.Agent;
using LansaVio.Core.Licensing;
using LansaVio.Core.Model;
using LansaVio.Core.Upgrade;

namespace LansaVio.Tests;

/// <summary>The local commands through the program's own entry, each with a mistake its code checks for.</summary>
[Collection("Console")]
public sealed class LocalCommandsTests
{
    /// <summary>A configuration in a new folder, its state under state/ beside it.</summary>
    private static (string Config, string State) Sensor(string extra = "")
    {
        string folder = Directory.CreateTempSubdirectory().FullName, state = Path.Combine(folder, "state");
        string config = Path.Combine(folder, "agent.json");
        File.WriteAllText(config, $$"""{"sensor_id": "s1", "host_ip": "127.0.0.1", "state_dir": "{{state}}", "license_file": "{{folder}}/license.json"{{extra}}}""");
        return (config, state);
    }

    [Fact]
    public void EnrollWritesAKeyAndARequestOnceOnly()
    {
        string directory = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keys");
        Assert.Equal(0, ProgramEntry.Run("enroll", "--sensor-id", "s1", "--dir", directory).Code);
        var request = CertificateRequest.LoadSigningRequestPem(File.ReadAllText(Path.Combine(directory, "s1.csr")), HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        var names = new X509SubjectAlternativeNameExtension(request.CertificateExtensions.Single(extension => extension.Oid!.Value == "2.5.29.17").RawData);
        Assert.Contains("urn:lansavio:sensor:s1", Encoding.ASCII.GetString(names.RawData));
        Assert.Equal([System.Net.IPAddress.Loopback], names.EnumerateIPAddresses());

        string key = File.ReadAllText(Path.Combine(directory, "s1-key.pem"));
        var (code, _, error) = ProgramEntry.Run("enroll", "--sensor-id", "s1", "--dir", directory);
        Assert.Equal(1, code);
        Assert.Contains("a key already exists", error);
        Assert.Equal(key, File.ReadAllText(Path.Combine(directory, "s1-key.pem")));
    }

    [Fact]
    public void LicenseShowsItMissingAndInstallRefusesWhatTheVendorDidNotSign()
    {
        var (config, _) = Sensor();
        var (code, output, _) = ProgramEntry.Run("license", "show", "--config", config);
        Assert.Equal(1, code);
        Assert.Contains("\"state\": \"missing\"", output);

        var license = new License(new string('a', 32), "Example Ltd", LicenseEditions.Professional, 5, [LicenseFeatures.Response],
            new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2036, 1, 1, 0, 0, 0, TimeSpan.Zero));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string forged = Encoding.UTF8.GetString(LicenseFormat.Document(license,
            other.SignData(LicenseFormat.SigningBytes(license), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
        foreach (var (text, detail) in new[]
                 {
                     (forged, "the signature does not match the vendor key"),
                     ("", "the licence file is not valid JSON"),
                 })
        {
            string file = Path.Combine(Path.GetDirectoryName(config)!, "offered.json");
            File.WriteAllText(file, text);
            (code, _, var error) = ProgramEntry.Run("license", "install", file, "--config", config);
            Assert.Equal(1, code);
            Assert.Contains(detail, error);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(config)!, "license.json")));
        }
        Assert.Contains("needs the licence file", ProgramEntry.Run("license", "install", "--config", config).Error);
    }

    [Fact]
    public void VerifyLogFindsTheLogIntactAndNamesAnEditedLine()
    {
        var (config, state) = Sensor();
        var log = new LocalFindingsLog(state, "s1", new AgentLog(state), null);
        for (int index = 0; index < 3; index++)
            log.Record(new Detection("auth.bruteforce", Severity.High, $"failed logins <{index}> & ünï", "203.0.113.9",
                new Dictionary<string, object> { ["count"] = index, ["ratio"] = 0.1 * index }));
        var (code, output, _) = ProgramEntry.Run("verify-log", "--config", config);
        Assert.Equal((0, "findings log intact: 3 chained lines verified"), (code, output.Trim()));

        string file = Path.Combine(state, "findings", "findings.jsonl");
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"count\":1", "\"count\":7"));
        (code, output, _) = ProgramEntry.Run("verify-log", "--config", config);
        Assert.Equal((1, "findings log BROKEN at findings.jsonl line 2 (seq 2): its content does not match its hash"), (code, output.Trim()));
        Assert.Contains("--config is required", ProgramEntry.Run("verify-log").Error);
    }

    [Fact]
    public void SnapshotsListsWhatIncidentSnapshotWrote()
    {
        var (config, state) = Sensor();
        var (file, _) = new IncidentSnapshot(state).Take(new Detection("auth.bruteforce", Severity.High, "x"), DateTimeOffset.UtcNow);
        var (code, output, _) = ProgramEntry.Run("snapshots", "--config", config);
        Assert.Equal(0, code);
        Assert.Equal([Path.Combine(state, "snapshots"), "  " + file], output.TrimEnd().Split(Environment.NewLine));
    }

    [Fact]
    public void PrepareDecoysMakesTheBaitFolderOpenToListOnly()
    {
        string bait = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bait");
        Directory.CreateDirectory(bait, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var (code, output, _) = ProgramEntry.Run("prepare-decoys", "--config", Sensor($$""", "decoys": {"files": true, "file_directory": "{{bait}}"}""").Config);
        Assert.Equal((0, $"prepare-decoys: bait folder {bait}"), (code, output.Trim()));
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(bait));
        Assert.Contains("nothing to prepare (bait files are off)", ProgramEntry.Run("prepare-decoys", "--config", Sensor().Config).Output);
        Assert.Contains("decoys.file_directory must be an absolute path", ProgramEntry.Run("prepare-decoys", "--config",
            Sensor(""", "decoys": {"files": true, "file_directory": "bait"}""").Config).Error);
    }

    [Fact]
    public void UpgradeFromAegisFindsNothingWithoutTheOldFoldersAndRewritesWhatItMoves()
    {
        if (!AegisUpgrade.LinuxSensorFolders.Any(move => Directory.Exists(move.From)))
        {
            var (code, output, _) = ProgramEntry.Run("upgrade-from-aegis");
            Assert.Equal((0, "{\"steps\":[],\"upgraded_from_aegis\":false}"), (code, output.Trim()));
        }

        // The command's own folders are fixed; the same move runs here on folders made for it.
        string root = Directory.CreateTempSubdirectory().FullName, from = Path.Combine(root, "aegis"), to = Path.Combine(root, "lansavio");
        Directory.CreateDirectory(from);
        File.WriteAllText(Path.Combine(from, "agent.json"), "{\"schema\": \"aegis.state.v1\", \"server\": \"aegis-server\", \"dir\": \"" + from + "/state\", \"other\": \"" + from + "-backup\"}");
        File.WriteAllText(Path.Combine(from, "server-addresses.txt"), AegisUpgrade.AddressListHeader + "\n10.0.0.1\n");
        Assert.True(AegisUpgrade.MoveAndRewrite([new FolderMove(from, to)]).FoundAegis);
        Assert.False(Directory.Exists(from));
        Assert.Equal("{\"schema\": \"lansavio.state.v1\", \"server\": \"lansavio-server\", \"dir\": \"" + to + "/state\", \"other\": \"" + from + "-backup\"}",
            File.ReadAllText(Path.Combine(to, "agent.json")));
        Assert.Equal("# lansavio-server-addresses v1\n10.0.0.1\n", File.ReadAllText(Path.Combine(to, "server-addresses.txt")));
    }

    [Fact]
    public void DoctorFailsAMissingConfigurationAndReadableKeys()
    {
        var (code, output, _) = ProgramEntry.Run("doctor", "--config", Path.Combine(Directory.CreateTempSubdirectory().FullName, "none.json"));
        Assert.Equal(1, code);
        Assert.Contains("FAIL  configuration      No configuration: no configuration file at", output);

        var (config, _) = Sensor();
        string keys = Path.Combine(Path.GetDirectoryName(config)!, "private");
        Directory.CreateDirectory(keys, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(Path.Combine(keys, "s1-key.pem"), "key");
        File.SetUnixFileMode(Path.Combine(keys, "s1-key.pem"), UnixFileMode.UserRead | UnixFileMode.OtherRead);
        (code, output, _) = ProgramEntry.Run("doctor", "--config", config, "--json");
        Assert.Equal(1, code);
        Assert.Contains("\"message\": \"Keys or credentials can be read by other users: " + keys + "/s1-key.pem (others).\"", output);
        Assert.Contains("\"message\": \"The configuration " + config + " is valid (sensor s1, local).\"", output);

        File.SetUnixFileMode(Path.Combine(keys, "s1-key.pem"), UnixFileMode.UserRead);
        Assert.DoesNotContain("FAIL  permissions", ProgramEntry.Run("doctor", "--config", config).Output);
        Assert.Contains("the server fingerprint must be sha256:", ProgramEntry.Run("doctor", "--config", config, "--fingerprint", "sha256:ab").Error);
    }

    [Fact]
    public void SupportBundleLeavesOutKeysAndSecretsAndFindingsUnlessAsked()
    {
        var (config, state) = Sensor(""", "alerts": {"channels": [{"type": "webhook", "url": "https://hooks.slack.com/services/T0/B0/hooksecret"}]}""");
        string folder = Path.GetDirectoryName(config)!;
        Directory.CreateDirectory(Path.Combine(folder, "private"));
        File.WriteAllText(Path.Combine(folder, "private", "s1-key.pem"), "-----BEGIN PRIVATE KEY-----\nkeysecret\n-----END PRIVATE KEY-----\n");
        new LocalFindingsLog(state, "s1", new AgentLog(state), null).Record(new Detection("auth.bruteforce", Severity.High, "from 203.0.113.9"));
        File.WriteAllText(Path.Combine(state, "agent.log"), "started\n");

        string Bundle(params string[] extra)
        {
            string zip = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            Assert.Equal(0, ProgramEntry.Run(["support-bundle", "--config", config, "--out", zip, .. extra]).Code);
            using var archive = ZipFile.OpenRead(zip);
            return string.Join("\n", archive.Entries.Select(entry => $"== {entry.FullName}\n{new StreamReader(entry.Open()).ReadToEnd()}"));
        }

        string plain = Bundle(), withFindings = Bundle("--include-findings", "5");
        foreach (string secret in new[] { "keysecret", "hooksecret" })
            Assert.DoesNotContain(secret, withFindings);
        Assert.Contains("== config/agent.json", plain);
        Assert.Contains("== logs/agent.log", plain);
        Assert.DoesNotContain("203.0.113.9", plain);
        Assert.Contains("== findings/latest.jsonl", withFindings);
        Assert.Contains("from 203.0.113.9", withFindings);
        Assert.Contains("--include-findings must be a number from 1 to 10000", ProgramEntry.Run("support-bundle", "--config", config, "--include-findings", "0").Error);
    }
}
