using System.Text.Json;
using LansaVio.Core.Alerts;
using LansaVio.Core.Deception;
using LansaVio.Core.Protocol;
using LansaVio.Core.Response;
using LansaVio.Platform.Linux;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// The agent's configuration file (<c>agent.json</c>), read strictly: snake_case keys as the
/// installer writes them, the sections through their own parsers, and an unknown key or a value
/// of the wrong kind refused with an <see cref="ArgumentException"/> that names it.
/// </summary>
public sealed class AgentConfiguration
{
    /// <summary>The top-level keys; each section checks its own.</summary>
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "_comment", "sensor_id", "state_dir", "host_ip", "license_file", "local_findings", "sysmon",
        "threat_feeds", "decoys", "correlation", "response", "alerts", "linux", "server_watch",
        "cycle_seconds", "event_channels", "kernel_telemetry", "ssh_command", "tunnel_local_port",
        "heartbeat_command", "heartbeat_every_seconds", "renew_certificate_days", "server_sync_minutes",
        "restart_warnings", "restart_warning_minutes",
    };

    /// <summary>The keys of the <c>server_watch</c> section and of its <c>text</c> part.</summary>
    private static readonly HashSet<string> WatchKeys = new(StringComparer.Ordinal)
    {
        "_comment", "name", "watcher_name", "targets", "internet_checks", "every_seconds",
        "alert_after_minutes", "text",
    };
    private static readonly HashSet<string> TextKeys = new(StringComparer.Ordinal) { "_comment", "credentials", "to" };

    private AgentConfiguration(string path) => Path = path;

    /// <summary>The file this configuration was read from, as a full path.</summary>
    public string Path { get; }
    /// <summary>
    /// Only Load creates an instance, and it sets every property, so these initializers never take
    /// effect. The fallbacks passed to Integer, Boolean and the others in Load are the defaults
    /// that count, so change those.
    /// </summary>
    public string SensorId { get; private init; } = "";
    /// <summary><c>local</c> without a server link (findings stay on this machine), <c>server</c> with one.</summary>
    public string Mode => Correlation is null ? "local" : "server";
    public string StateDirectory { get; private init; } = "";
    public string LicenseFile { get; private init; } = "";
    public string? HostIp { get; private init; }
    public int CycleSeconds { get; private init; } = 60;
    public IReadOnlyList<string> EventChannels { get; private init; } = WindowsEventCatalog.Channels;
    public bool Sysmon { get; private init; } = true;
    public ThreatFeedMode ThreatFeeds { get; private init; } = ThreatFeedMode.Full;
    public bool LocalFindings { get; private init; }
    public bool KernelTelemetry { get; private init; } = true;
    public LinuxSourceSettings? Linux { get; private init; }
    /// <summary>The server link; null for a local-only sensor (also when the section is there but disabled).</summary>
    public CorrelationSettings? Correlation { get; private init; }
    public ResponseSettings? Response { get; private init; }
    public AlertSettings? Alerts { get; private init; }
    public DecoySettings Decoys { get; private init; } = DecoySettings.Default;
    public ServerWatchSettings? ServerWatch { get; private init; }
    public IReadOnlyList<string>? SshCommand { get; private init; }
    public int TunnelLocalPort { get; private init; }
    public IReadOnlyList<string>? HeartbeatCommand { get; private init; }
    public int HeartbeatEverySeconds { get; private init; } = 60;
    public int RenewCertificateDays { get; private init; } = CertificateRenewer.DefaultRenewBeforeDays;
    public int ServerSyncMinutes { get; private init; } = LansaVio.Agent.ServerSync.DefaultMinutes;
    public bool RestartWarnings { get; private init; } = true;
    public int RestartWarningMinutes { get; private init; } = RestartNotices.DefaultLeadMinutes;

    /// <summary>
    /// Reads and checks the configuration at <paramref name="path"/>. Without a correlation section
    /// the link the service saved when it enrolled (<see cref="DeferredEnrollment.EnrolledFileName"/>
    /// in the state folder) is used, when there is one.
    /// </summary>
    public static AgentConfiguration Load(string path)
    {
        // A null path throws ArgumentNullException and an empty one ArgumentException, before any
        // file access.
        ArgumentException.ThrowIfNullOrEmpty(path);
        var fullPath = System.IO.Path.GetFullPath(path);
        JsonDocument document;
        try
        {
            // A missing or unreadable file raises its IO exception unchanged. Only a JSON parse
            // failure becomes an ArgumentException.
            document = JsonDocument.Parse(File.ReadAllBytes(fullPath));
        }
        catch (JsonException exception)
        {
            throw new ArgumentException($"{fullPath} is not valid JSON: {exception.Message}");
        }
        // Every section is parsed inside this block because JsonElement values are only usable
        // until the document is disposed.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new ArgumentException($"{fullPath} must hold a JSON object");
            // Unknown top-level keys are refused before any value is read, so a misspelled key is
            // reported ahead of a bad value elsewhere. "_comment" is accepted and ignored.
            foreach (var property in root.EnumerateObject())
                if (!Keys.Contains(property.Name))
                    throw new ArgumentException($"{property.Name} is not a known setting");

            // A disabled correlation section is a local-only sensor, like no section at all.
            var section = root.TryGetProperty("correlation", out var correlationJson) ? CorrelationSettings.FromJson(correlationJson) : null;
            // state_dir is resolved before the correlation link because the saved enrollment is
            // looked up in this folder. Without state_dir, the folder is derived from the
            // configuration file's own path.
            var stateDirectory = Text(root, "state_dir") ?? DeferredEnrollment.DefaultStateDirectory(fullPath);
            // This refuses relative paths such as "state", and also Windows paths that are rooted
            // but not fully qualified, such as "\state" or "C:state".
            if (!System.IO.Path.IsPathFullyQualified(stateDirectory))
                throw new ArgumentException("state_dir must be an absolute path");
            // An absent section falls back to the saved enrollment. A section that is present but
            // disabled gives null even when an enrollment was saved, so it forces local mode.
            var correlation = section is null ? DeferredEnrollment.EnrolledCorrelation(stateDirectory)
                : section.Enabled ? section : null;
            // This must follow the correlation lookup: an enrolled sensor may leave sensor_id out
            // and take the one saved with its link.
            var sensorId = Text(root, "sensor_id") ?? correlation?.SensorId
                ?? throw new ArgumentException("sensor_id is required");
            CorrelationConstants.SafeSensorIdPublic(sensorId);
            // An explicit sensor_id must equal the link's, whether the link comes from the section
            // or from the saved enrollment.
            if (correlation is not null && correlation.SensorId != sensorId)
                throw new ArgumentException($"sensor_id {sensorId} does not match correlation.sensor_id {correlation.SensorId}");

            var sshCommand = Command(root, "ssh_command");
            // 0 is both the default and the allowed minimum, so 0 stands for "no tunnel port".
            var tunnelPort = Integer(root, "tunnel_local_port", 0, 0, 65535);
            // A tunnel needs a real port. heartbeat_command has no such pairing.
            if (sshCommand is not null && tunnelPort == 0)
                throw new ArgumentException("ssh_command needs tunnel_local_port (1 to 65535)");
            // Initializers run in the order written, so when several values are bad, the first one
            // in this list is the one reported.
            return new AgentConfiguration(fullPath)
            {
                SensorId = sensorId,
                StateDirectory = stateDirectory,
                LicenseFile = Text(root, "license_file")
                    ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fullPath)!, "license.json"),
                HostIp = TextRules.ExactIp(Text(root, "host_ip"), "host_ip"),
                CycleSeconds = Integer(root, "cycle_seconds", 60, 1, 3600),
                EventChannels = TextList(root, "event_channels") ?? WindowsEventCatalog.Channels,
                Sysmon = Boolean(root, "sysmon", true),
                ThreatFeeds = Feeds(root),
                LocalFindings = Boolean(root, "local_findings", false),
                KernelTelemetry = Boolean(root, "kernel_telemetry", true),
                Linux = root.TryGetProperty("linux", out var linuxJson) ? LinuxSourceSettings.FromJson(linuxJson) : null,
                Correlation = correlation,
                Response = root.TryGetProperty("response", out var responseJson) ? ResponseSettings.FromJson(responseJson) : null,
                Alerts = root.TryGetProperty("alerts", out var alertsJson) ? AlertSettings.FromJson(alertsJson) : null,
                Decoys = root.TryGetProperty("decoys", out var decoysJson) ? DecoySettings.FromJson(decoysJson) : DecoySettings.Default,
                ServerWatch = root.TryGetProperty("server_watch", out var serverWatchJson) ? Watch(serverWatchJson, sensorId) : null,
                SshCommand = sshCommand,
                TunnelLocalPort = tunnelPort,
                HeartbeatCommand = Command(root, "heartbeat_command"),
                HeartbeatEverySeconds = Integer(root, "heartbeat_every_seconds", 60, 10, 3600),
                RenewCertificateDays = Integer(root, "renew_certificate_days", CertificateRenewer.DefaultRenewBeforeDays, 0, 365),
                ServerSyncMinutes = Integer(root, "server_sync_minutes", LansaVio.Agent.ServerSync.DefaultMinutes,
                    LansaVio.Agent.ServerSync.MinMinutes, LansaVio.Agent.ServerSync.MaxMinutes),
                RestartWarnings = Boolean(root, "restart_warnings", true),
                RestartWarningMinutes = Integer(root, "restart_warning_minutes", RestartNotices.DefaultLeadMinutes, 0, 24 * 60),
            };
        }
    }

    /// <summary><c>threat_feeds</c>: true downloads the public lists, "local" reads only the local list, false is off.</summary>
    private static ThreatFeedMode Feeds(JsonElement root)
    {
        // An absent key means Full, the same as true.
        if (!root.TryGetProperty("threat_feeds", out var value)) return ThreatFeedMode.Full;
        return value.ValueKind switch
        {
            JsonValueKind.True => ThreatFeedMode.Full,
            JsonValueKind.False => ThreatFeedMode.Off,
            JsonValueKind.String when value.GetString() == "local" => ThreatFeedMode.LocalOnly,
            _ => throw new ArgumentException("threat_feeds must be true, \"local\" or false"),
        };
    }

    /// <summary>The <c>server_watch</c> section: the watched server, and the text part that texts about it.</summary>
    private static ServerWatchSettings Watch(JsonElement value, string sensorId)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new ArgumentException("server_watch must be an object");
        foreach (var property in value.EnumerateObject())
            if (!WatchKeys.Contains(property.Name))
                throw new ArgumentException($"server_watch.{property.Name} is not a known setting");
        var name = Text(value, "name", "server_watch.") ?? throw new ArgumentException("server_watch.name is required");
        var targets = TextList(value, "targets", "server_watch.");
        // An empty targets list is refused here. An empty internet_checks list is kept as given
        // and does not fall back to the defaults.
        if (targets is null || targets.Count == 0)
            throw new ArgumentException("server_watch.targets must list at least one http(s) address");
        var checks = TextList(value, "internet_checks", "server_watch.") ?? ServerWatchSettings.DefaultInternetChecks;
        foreach (var url in targets.Concat(checks))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                throw new ArgumentException($"server_watch: {TextRules.SafeText(url, 200)} is not an http(s) address");
        string? credentials = null, to = null;
        // The text part is optional, but once it is present, credentials and to are both required.
        // Without it, both stay null.
        if (value.TryGetProperty("text", out var text))
        {
            if (text.ValueKind != JsonValueKind.Object) throw new ArgumentException("server_watch.text must be an object");
            foreach (var property in text.EnumerateObject())
                if (!TextKeys.Contains(property.Name))
                    throw new ArgumentException($"server_watch.text.{property.Name} is not a known setting");
            credentials = Text(text, "credentials", "server_watch.text.")
                ?? throw new ArgumentException("server_watch.text.credentials is required");
            to = Text(text, "to", "server_watch.text.") ?? throw new ArgumentException("server_watch.text.to is required");
        }
        // watcher_name defaults to the sensor id. every_seconds runs from 10 to 3600 (default 60),
        // and alert_after_minutes from 0 to 1440 (default 5).
        return new ServerWatchSettings(name, Text(value, "watcher_name", "server_watch.") ?? sensorId, targets, checks,
            TimeSpan.FromSeconds(Integer(value, "every_seconds", 60, 10, 3600, "server_watch.")),
            TimeSpan.FromMinutes(Integer(value, "alert_after_minutes", 5, 0, 24 * 60, "server_watch.")),
            credentials, to);
    }

    private static string? Text(JsonElement values, string name, string prefix = "")
    {
        if (!values.TryGetProperty(name, out var value)) return null;
        // An empty string and a JSON null are refused rather than treated as absent. Only a
        // missing key gives null and lets the caller's fallback apply.
        return value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text
            ? text : throw new ArgumentException($"{prefix}{name} must be a non-empty string");
    }

    private static bool Boolean(JsonElement values, string name, bool fallback)
    {
        if (!values.TryGetProperty(name, out var value)) return fallback;
        // Only JSON true and false are accepted; the string "true" or the number 1 is refused.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new ArgumentException($"{name} must be true or false"),
        };
    }

    private static int Integer(JsonElement values, string name, int fallback, int minimum, int maximum, string prefix = "")
    {
        if (!values.TryGetProperty(name, out var value)) return fallback;
        // Both bounds are inclusive: cycle_seconds accepts 1 and 3600 and refuses 0 and 3601. A
        // fractional or out-of-Int32 number is refused the same way.
        return JsonNumbers.TryInt32(value, out var number) && number >= minimum && number <= maximum
            ? number : throw new ArgumentException($"{prefix}{name} must be a whole number from {minimum} to {maximum}");
    }

    private static IReadOnlyList<string>? TextList(JsonElement values, string name, string prefix = "")
    {
        if (!values.TryGetProperty(name, out var value)) return null;
        // An empty array comes back as an empty list, not null. For example, "event_channels": []
        // means no channels rather than the catalog default.
        if (value.ValueKind != JsonValueKind.Array) throw new ArgumentException($"{prefix}{name} must be a list of strings");
        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
            items.Add(item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } text
                ? text : throw new ArgumentException($"{prefix}{name} must be a list of non-empty strings"));
        return items;
    }

    /// <summary>A program and its arguments, one list item each; no shell splits them.</summary>
    private static IReadOnlyList<string>? Command(JsonElement values, string name)
    {
        var command = TextList(values, name);
        // An absent command gives null, meaning no command. An empty list is refused because it
        // names no program.
        return command is { Count: 0 } ? throw new ArgumentException($"{name} must name a program") : command;
    }
}
