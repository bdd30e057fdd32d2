using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using LansaVio.Agent;

namespace LansaVio.Tests;

/// <summary>
/// Alerts, texts and the public lists against working replacements of the outside services: aiosmtpd
/// (STARTTLS on a certificate from the stand-in's test CA, and one without STARTTLS), stubs/outside_https.py
/// (Twilio and the list hosts, reached through HTTPS_PROXY and trusted through SSL_CERT_FILE) and
/// stubs/webhook_receiver.py. Each job runs the program as a user does, in its own process, since the proxy
/// and the trusted roots are read from the environment once per process.
/// </summary>
[Collection("Console")]
public sealed class OutsideServicesTests(OutsideServicesTests.Services services) : IClassFixture<OutsideServicesTests.Services>
{
    private const string Python = "/usr/bin/python3";

    /// <summary>The stand-ins, started once for the class and stopped after it.</summary>
    public sealed class Services : IDisposable
    {
        private readonly List<Process> running = [];

        public string Root { get; } = Directory.CreateTempSubdirectory("lansavio-outside-").FullName;
        public string Https => Path.Combine(Root, "https");
        public string Credentials => Path.Combine(Root, "twilio.json");
        public int Proxy { get; }
        public int Webhook { get; }
        public int Smtp { get; } = FreePort();
        public int PlainSmtp { get; } = FreePort();

        public Services()
        {
            var stubs = Path.Combine(Repository(), "stubs");
            File.WriteAllText(Credentials, """{"account_sid": "AC0123456789abcdef0123456789abcdef", "auth_token": "token-1", "from": "+15005550006"}""");
            File.WriteAllText(Path.Combine(Root, "bad-token.json"), File.ReadAllText(Credentials).Replace("token-1", "token-2"));
            Lists();
            Proxy = Port(Start(Path.Combine(stubs, "outside_https.py"), "--dir", Https, "--lists", Path.Combine(Root, "lists"),
                "--twilio-credentials", Credentials, "--stopped", "+15005550009"));
            Webhook = Port(Start(Path.Combine(stubs, "webhook_receiver.py"), "--log", Path.Combine(Root, "webhook.jsonl")));
            Start("-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{Smtp}", "--tlscert", Path.Combine(Https, "localhost.pem"),
                "--tlskey", Path.Combine(Https, "localhost.key"), "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(Root, "mail"));
            Start("-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{PlainSmtp}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(Root, "plain-mail"));
            foreach (var port in new[] { Smtp, PlainSmtp })
                Until(() => { try { using TcpClient client = new("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
        }

        /// <summary>The five public lists under their hosts; the Emerging Threats one has too many bad lines.</summary>
        private void Lists()
        {
            void List(string url, IEnumerable<string> lines)
            {
                var uri = new Uri(url);
                var path = Path.Combine(Root, "lists", uri.Host, uri.AbsolutePath.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllLines(path, lines);
            }
            List("https://www.spamhaus.org/drop/drop.txt", Enumerable.Range(0, 600).Select(i => $"198.18.{i / 256}.{i % 256}/32 ; SBL{i}").Prepend("; Spamhaus DROP List"));
            List("https://www.spamhaus.org/drop/dropv6.txt", Enumerable.Range(0, 20).Select(i => $"2001:db8:{i:x}::/48 ; SBL{i}"));
            List("https://rules.emergingthreats.net/blockrules/compromised-ips.txt", Enumerable.Range(0, 100).Select(i => $"198.19.0.{i}").Concat(Enumerable.Repeat("not an address!", 5)));
            List("https://cinsscore.com/list/ci-badguys.txt", Enumerable.Range(0, 1200).Select(i => $"198.19.{1 + i / 256}.{i % 256}"));
            List("https://check.torproject.org/torbulkexitlist", Enumerable.Range(1, 254).Select(i => $"203.0.113.{i}"));
        }

        private Process Start(params string[] args)
        {
            var process = Process.Start(new ProcessStartInfo(Python, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
            running.Add(process);
            return process;
        }

        private static int Port(Process process) => int.Parse(process.StandardOutput.ReadLine()!.Split(':')[^1].TrimEnd('/'));

        private static int FreePort()
        {
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The lines of a stand-in's record that hold <paramref name="text"/>.</summary>
        public string[] Lines(string file, string text) =>
            File.Exists(Path.Combine(Root, file)) ? File.ReadAllLines(Path.Combine(Root, file)).Where(line => line.Contains(text)).ToArray() : [];

        /// <summary>The mails a server received whose text holds <paramref name="text"/>.</summary>
        public string[] Mails(string folder, string text) => Directory.Exists(Path.Combine(Root, folder, "new"))
            ? Directory.GetFiles(Path.Combine(Root, folder, "new")).Select(File.ReadAllText).Where(mail => mail.Contains(text)).ToArray() : [];

        public void Dispose()
        {
            foreach (var process in running)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }

    private static string Repository([CallerFilePath] string here = "") => Path.GetDirectoryName(Path.GetDirectoryName(here)!)!;

    private static void Until(Func<bool> done, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(200);
        }
    }

    /// <summary>Starts lansavio-agent with the proxy, the test CA and no revocation fetch in its environment.</summary>
    private Process Agent(params string[] args)
    {
        ProcessStartInfo start = new("dotnet", [typeof(ThreatFeeds).Assembly.Location, .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["HTTPS_PROXY"] = $"http://127.0.0.1:{services.Proxy}";
        start.Environment["NO_PROXY"] = "127.0.0.1,localhost";
        start.Environment["SSL_CERT_FILE"] = Path.Combine(services.Https, "ca.pem");
        start.Environment["LANSAVIO_NO_REVOCATION_CHECK"] = "1";
        return Process.Start(start)!;
    }

    private (int Code, string Output, string Error) Command(params string[] args)
    {
        using var process = Agent(args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>Runs the sensor until its status.json satisfies <paramref name="done"/>, then stops it with SIGTERM.</summary>
    private JsonNode Run(string configuration, Func<JsonNode, bool> done)
    {
        using var process = Agent("run", "--config", configuration);
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var status = Path.Combine(JsonNode.Parse(File.ReadAllText(configuration))!["state_dir"]!.GetValue<string>(), "status.json");
        JsonNode? last = null;
        try
        {
            Until(() => File.Exists(status) && done(last = JsonNode.Parse(File.ReadAllText(status))!));
        }
        finally
        {
            Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
            Assert.True(process.WaitForExit(30_000));
        }
        return last!;
    }

    private string Configuration(string name, string json)
    {
        var folder = Path.Combine(services.Root, name);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "agent.json"), json.Replace("STATE", Path.Combine(folder, "state")));
        return Path.Combine(folder, "agent.json");
    }

    private string Channels(string sensor, params string[] channels) => Configuration(sensor,
        $$"""{"sensor_id": "{{sensor}}", "state_dir": "STATE", "threat_feeds": false, "alerts": {"channels": [{{string.Join(",", channels)}}] } }""");

    private string Mail(string name, int port) =>
        $$"""{"name": "{{name}}", "type": "email", "host": "127.0.0.1", "port": {{port}}, "from": "sensor@example.test", "to": ["owner@example.test"]}""";

    private string Twilio(string name, string number, string? credentials = null) =>
        $$"""{"name": "{{name}}", "type": "twilio", "credentials": "{{credentials ?? services.Credentials}}", "to": ["{{number}}"]}""";

    private string Hook(string name, string path) =>
        $$"""{"name": "{{name}}", "type": "webhook", "url": "http://127.0.0.1:{{services.Webhook}}/{{path}}"}""";

    private JsonNode AlertTest(string configuration)
    {
        var (code, output, error) = Command("alert-test", "--config", configuration);
        Assert.True(code == 0, error);
        return JsonNode.Parse(output)!["channels"]!;
    }

    [Fact]
    public void AlertTestDeliversToEachReplacementAndShowsRetriesAndFailures()
    {
        var channels = AlertTest(Channels("alerting", Mail("mail", services.Smtp), Twilio("sms", "+15005550010"),
            Twilio("sms-bad-token", "+15005550010", Path.Combine(services.Root, "bad-token.json")),
            Hook("hook", "alerting/hook"), Hook("hook-503", "alerting/hook/503")));

        foreach (var name in new[] { "mail", "sms", "hook" })
            Assert.Equal(1, channels[name]!["delivered"]!.GetValue<long>());
        Assert.Single(services.Mails("mail", "Subject: [LansaVio] HIGH: alerting: test alert"));
        Assert.Single(services.Lines("https/twilio-messages.jsonl", "\"body\": \"LansaVio HIGH: alerting: test alert\""));
        Assert.Contains("lansavio.alert.v1", Assert.Single(services.Lines("webhook.jsonl", "\"path\": \"/alerting/hook\"")));
        Assert.Equal("retrying: HTTP_503", channels["hook-503"]!["last_error"]!.GetValue<string>());
        Assert.Equal(1, channels["hook-503"]!["pending"]!.GetValue<int>());
        Assert.Equal("+1500...10 TWILIO_20003", channels["sms-bad-token"]!["last_error"]!.GetValue<string>());
        Assert.Equal(1, channels["sms-bad-token"]!["failed"]!.GetValue<long>());
    }

    [Fact]
    public void TheChannelsRetryOrFailByTheirRules()
    {
        var configuration = Channels("rules", Mail("no-starttls", services.PlainSmtp), Twilio("stopped", "+15005550009"),
            Hook("hook-404", "rules/404"));
        var channels = AlertTest(configuration);

        // A server without STARTTLS is retried, and nothing crossed the wire in clear.
        Assert.Equal("retrying: SMTP_ERROR: Server does not support secure connections.", channels["no-starttls"]!["last_error"]!.GetValue<string>());
        Assert.Empty(services.Mails("plain-mail", "rules"));
        Assert.Equal(1, channels["hook-404"]!["failed"]!.GetValue<long>());
        Assert.Equal("HTTP_404", channels["hook-404"]!["last_error"]!.GetValue<string>());
        // Twilio's 21610 fails the number and stops it for good: the next alert does not call Twilio for it.
        Assert.Equal("+1500...09 TWILIO_21610", channels["stopped"]!["last_error"]!.GetValue<string>());
        Assert.Equal("+1500...09", Assert.Single(channels["stopped"]!["stopped_numbers"]!.AsArray())!.GetValue<string>());
        var calls = services.Lines("https/requests.log", "api.twilio.com").Length;
        channels = AlertTest(configuration);
        Assert.Equal(2, channels["stopped"]!["failed"]!.GetValue<long>());
        Assert.Equal(calls, services.Lines("https/requests.log", "api.twilio.com").Length);
    }

    [Fact]
    public void TextTestSendsThroughTwilioAndRefusesABadNumber()
    {
        string Watch(string number) => Configuration("texting-" + number.Length, $$"""
            {"sensor_id": "texting", "state_dir": "STATE", "threat_feeds": false, "server_watch": {"name": "office",
             "targets": ["http://127.0.0.1:{{services.Webhook}}/office"], "text": {"credentials": "{{services.Credentials}}", "to": "{{number}}"} } }
            """);
        var (code, output, _) = Command("text-test", "--config", Watch("+15005550011"));
        Assert.Equal((0, "text-test: sent"), (code, output.Trim()));
        Assert.Contains("\"to\": \"+15005550011\"", Assert.Single(services.Lines("https/twilio-messages.jsonl", "test text from texting")));

        (code, _, var error) = Command("text-test", "--config", Watch("5550011"));
        Assert.Equal(1, code);
        Assert.StartsWith("lansavio-agent: the text number must be in international form, like +17195550100", error);
    }

    [Fact]
    public void RunDownloadsThePublicListsThroughTheStandInOrLeavesThemAlone()
    {
        string Feeds(string name, string mode) => Configuration(name,
            $$"""{"sensor_id": "{{name}}", "state_dir": "STATE", "threat_feeds": {{mode}}, "cycle_seconds": 1, "kernel_telemetry": false}""");

        var lists = Run(Feeds("feeds-full", "true"), status => status["threat_lists"]?["last_error"] is not null)["threat_lists"]!;
        foreach (var (name, entries) in new[] { ("spamhaus-drop", 600), ("spamhaus-dropv6", 20), ("cins-army", 1200), ("tor-exits", 254) })
            Assert.Equal(("loaded", entries), (lists["lists"]![name]!["state"]!.GetValue<string>(), lists["lists"]![name]!["entries"]!.GetValue<int>()));
        // Five bad lines of 105 are too many: the list is refused and nothing of it is held.
        Assert.Equal("not received yet", lists["lists"]!["et-compromised"]!["state"]!.GetValue<string>());
        Assert.Equal("InvalidDataException", lists["lists"]!["et-compromised"]!["last_error"]!.GetValue<string>());
        Assert.Equal((1820, 254), (lists["networks"]!.GetValue<int>(), lists["flag_only_addresses"]!.GetValue<int>()));
        Assert.Equal(5, services.Lines("https/requests.log", " GET /").Count(line => line.EndsWith(" 200")));

        var requests = File.ReadAllLines(Path.Combine(services.Https, "requests.log")).Length;
        var local = Feeds("feeds-local", "\"local\"");
        Directory.CreateDirectory(Path.Combine(services.Root, "feeds-local", "feeds"));
        File.WriteAllText(Path.Combine(services.Root, "feeds-local", "feeds", "local.txt"), "# mine\n192.0.2.7\nbad.example.test\n");
        lists = Run(local, status => status["cycles"]!.GetValue<long>() >= 2)["threat_lists"]!;
        Assert.Equal((false, "off", 1, 1), (lists["downloads"]!.GetValue<bool>(), lists["origin"]!.GetValue<string>(),
            lists["networks"]!.GetValue<int>(), lists["domains"]!.GetValue<int>()));
        Assert.All(lists["lists"]!.AsObject(), list => Assert.Equal("off", list.Value!["state"]!.GetValue<string>()));

        Assert.Null(Run(Feeds("feeds-off", "false"), status => status["cycles"]!.GetValue<long>() >= 2)["threat_lists"]);
        Assert.Equal(requests, File.ReadAllLines(Path.Combine(services.Https, "requests.log")).Length);
    }

    [Fact]
    public void RunTextsAndMailsWhenTheWatchedServerIsDown()
    {
        var status = Run(Configuration("watching", $$"""
            {"sensor_id": "watching", "state_dir": "STATE", "threat_feeds": false, "cycle_seconds": 1, "kernel_telemetry": false,
             "server_watch": {"name": "the office server", "targets": ["http://127.0.0.1:{{services.Webhook}}/office/503"],
              "internet_checks": ["http://127.0.0.1:{{services.Webhook}}/internet"], "every_seconds": 10, "alert_after_minutes": 0,
              "text": {"credentials": "{{services.Credentials}}", "to": "+15005550012"} },
             "alerts": {"channels": [{{Mail("mail", services.Smtp)}}] } }
            """), status => status["alerts"]?["router"]?["channels"]?["mail"]?["delivered"]?.GetValue<long>() == 1);

        Assert.Equal(1, status["server_watch"]!["texts_24h"]!.GetValue<int>());
        Assert.Contains("the office server isn't answering (HTTP 503)",
            Assert.Single(services.Lines("https/twilio-messages.jsonl", "+15005550012")));
        Assert.Single(services.Mails("mail", "Subject: [LansaVio] HIGH: the office server isn't answering (HTTP 503)"));
    }
}
