/*
 * Loads the correlation configuration from a JSON object, checks it as one unit and derives the
 * peer endpoints, each pinned to an expected sensor id. FromJson rejects unknown keys and reads
 * each present key with a type-checked helper, falling back to the property's default for absent
 * keys, then calls Validate. Validate range-checks every number and applies the cross-field rules.
 * It then parses each peer URL through PeerEndpoint.Parse and only at the end publishes Endpoints.
 * When Enabled is false the identity, peer-count and TLS requirements are skipped, but every other
 * check still applies.
 */
using System.Net;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;

namespace LansaVio.Core.Protocol;

/// <summary>Closed all-or-nothing correlation configuration and exact TLS peer identities.</summary>
public sealed class CorrelationSettings
{
    /// <summary>
    /// The closed set of accepted keys; a key outside it fails the whole load rather than being
    /// ignored.
    /// </summary>
    private static readonly HashSet<string> Keys = new(StringComparer.Ordinal)
    {
        "enabled", "sensor_id", "listen_host", "listen_port", "peers", "peer_sensor_ids",
        "tls_ca_file", "tls_cert_file", "tls_key_file", "publish_interval_seconds", "window_seconds",
        "min_sensors", "source_threshold", "target_threshold", "pressure_source_threshold",
        "pressure_attempt_threshold", "max_peers", "max_events", "clock_skew_seconds",
        "record_remote_observations",
    };
    /// <summary>
    /// Property initializers are the defaults. FromJson reads them from a fresh instance, so
    /// changing one here changes the fallback for absent keys.
    /// </summary>
    public bool Enabled { get; init; }
    public string SensorId { get; init; } = "";
    public string ListenHost { get; init; } = "127.0.0.1";
    public long ListenPort { get; init; } = 9443;
    public IReadOnlyList<string> Peers { get; init; } = [];
    public IReadOnlyList<string> PeerSensorIds { get; init; } = [];
    public string TlsCaFile { get; init; } = "";
    public string TlsCertFile { get; init; } = "";
    public string TlsKeyFile { get; init; } = "";
    public double PublishIntervalSeconds { get; init; } = 10;
    public long WindowSeconds { get; init; } = 300;
    public long MinSensors { get; init; } = 2;
    public long SourceThreshold { get; init; } = 3;
    public long TargetThreshold { get; init; } = 3;
    public long PressureSourceThreshold { get; init; } = 100;
    public long PressureAttemptThreshold { get; init; } = 1_000;
    public long MaxPeers { get; init; } = 32;
    public long MaxEvents { get; init; } = 10_000;
    public long ClockSkewSeconds { get; init; } = 30;
    public bool RecordRemoteObservations { get; init; } = true;
    /// <summary>
    /// Whether the listener admits a client certificate signed with a weak hash (MD5 or SHA-1). Not a file
    /// setting: off unless a caller builds its settings with it.
    /// </summary>
    public bool AllowWeakHash { get; init; }
    /// <summary>
    /// Filled only by Validate, after every check has passed.
    /// </summary>
    public IReadOnlyList<PeerEndpoint> Endpoints { get; private set; } = [];

    public static CorrelationSettings FromJson(JsonElement values)
    {
        if (values.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("correlation settings must be an object");
        foreach (var property in values.EnumerateObject())
            if (!Keys.Contains(property.Name))
                throw new ArgumentException($"unknown correlation setting: {property.Name}");
        var defaults = new CorrelationSettings();
        // Peers and PeerSensorIds fall back to empty lists rather than to the defaults, and the
        // two lists must end up the same length for Validate to pass.
        var result = new CorrelationSettings
        {
            Enabled = Bool(values, "enabled", defaults.Enabled),
            RecordRemoteObservations = Bool(values, "record_remote_observations", defaults.RecordRemoteObservations),
            SensorId = Text(values, "sensor_id", defaults.SensorId),
            ListenHost = Text(values, "listen_host", defaults.ListenHost),
            ListenPort = Integer(values, "listen_port", defaults.ListenPort),
            Peers = TextList(values, "peers", "correlation.peers must be a sequence of URLs"),
            PeerSensorIds = TextList(values, "peer_sensor_ids", "correlation.peer_sensor_ids must be a sequence of sensor IDs"),
            TlsCaFile = Text(values, "tls_ca_file", defaults.TlsCaFile),
            TlsCertFile = Text(values, "tls_cert_file", defaults.TlsCertFile),
            TlsKeyFile = Text(values, "tls_key_file", defaults.TlsKeyFile),
            PublishIntervalSeconds = Number(values, "publish_interval_seconds", defaults.PublishIntervalSeconds),
            WindowSeconds = Integer(values, "window_seconds", defaults.WindowSeconds),
            MinSensors = Integer(values, "min_sensors", defaults.MinSensors),
            SourceThreshold = Integer(values, "source_threshold", defaults.SourceThreshold),
            TargetThreshold = Integer(values, "target_threshold", defaults.TargetThreshold),
            PressureSourceThreshold = Integer(values, "pressure_source_threshold", defaults.PressureSourceThreshold),
            PressureAttemptThreshold = Integer(values, "pressure_attempt_threshold", defaults.PressureAttemptThreshold),
            MaxPeers = Integer(values, "max_peers", defaults.MaxPeers),
            MaxEvents = Integer(values, "max_events", defaults.MaxEvents),
            ClockSkewSeconds = Integer(values, "clock_skew_seconds", defaults.ClockSkewSeconds),
        };
        result.Validate();
        return result;
    }

    public void Validate()
    {
        // An empty sensor_id is allowed here and is rejected only when Enabled is true.
        if (SensorId.Length != 0) CorrelationConstants.SafeSensorId(SensorId);
        // Host names are not accepted: the listen address must parse under
        // TextRules.TryParseStrict as an IP address.
        if (!TextRules.TryParseStrict(ListenHost, out IPAddress _))
            throw new ArgumentException("listen_host must be an exact IP address");
        CorrelationConstants.StrictInt("listen_port", ListenPort, 1, 65535);
        CorrelationConstants.StrictInt("window_seconds", WindowSeconds, 1, 86400);
        CorrelationConstants.StrictInt("min_sensors", MinSensors, 1, 1024);
        CorrelationConstants.StrictInt("source_threshold", SourceThreshold, 1, 1_000_000);
        CorrelationConstants.StrictInt("target_threshold", TargetThreshold, 1, 1_000_000);
        CorrelationConstants.StrictInt("pressure_source_threshold", PressureSourceThreshold, 1, 4096);
        CorrelationConstants.StrictInt("pressure_attempt_threshold", PressureAttemptThreshold, 1, int.MaxValue);
        CorrelationConstants.StrictInt("max_peers", MaxPeers, 1, 1024);
        CorrelationConstants.StrictInt("max_events", MaxEvents, 1, 65536);
        CorrelationConstants.StrictInt("clock_skew_seconds", ClockSkewSeconds, 0, 3600);
        // The publish interval is the only fractional setting. It runs from 0.1 to 3600 seconds
        // and may not be longer than window_seconds, so 600 with a 300-second window throws.
        CorrelationConstants.FiniteFloat("publish_interval_seconds", PublishIntervalSeconds, 0.1, 3600);
        if (PublishIntervalSeconds > WindowSeconds)
            throw new ArgumentException("publish_interval_seconds cannot exceed window_seconds");
        // For example, source_threshold 20000 with the default max_events of 10000 throws.
        if (SourceThreshold > MaxEvents || TargetThreshold > MaxEvents)
            throw new ArgumentException("correlation thresholds cannot exceed max_events");
        if (Peers.Count > MaxPeers) throw new ArgumentException("correlation peers exceed max_peers");
        // Uniqueness is checked twice: first on the exact URL strings, then on the parsed host and
        // port.
        if (Peers.Distinct(StringComparer.Ordinal).Count() != Peers.Count)
            throw new ArgumentException("correlation peer URLs must be unique");
        var endpoints = Peers.Select(PeerEndpoint.Parse).ToList();
        if (endpoints.Select(endpoint => (endpoint.Host, endpoint.Port)).Distinct().Count() != endpoints.Count)
            throw new ArgumentException("correlation peers must identify unique hosts and ports");
        // PeerSensorIds is positional: entry i is the identity expected from peer URL i.
        if (PeerSensorIds.Count != Peers.Count)
            throw new ArgumentException(
                "correlation.peer_sensor_ids must map one expected sensor identity to each peer URL");
        var expectedSensorIds = PeerSensorIds.Select(CorrelationConstants.SafeSensorId).ToList();
        if (expectedSensorIds.Distinct(StringComparer.Ordinal).Count() != expectedSensorIds.Count)
            throw new ArgumentException("correlation.peer_sensor_ids must be unique");
        if (SensorId.Length != 0 && expectedSensorIds.Contains(SensorId, StringComparer.Ordinal))
            throw new ArgumentException("correlation peer identity cannot equal the local sensor_id");
        // Each endpoint gets its pinned id by position; these objects are built fresh on every
        // Validate call.
        for (var index = 0; index < endpoints.Count; index++) endpoints[index].SensorId = expectedSensorIds[index];
        // Only an enabled configuration needs a local identity, at least one peer and all three
        // TLS paths. min_sensors counts the local sensor plus the peers, so with 2 peers it must
        // be 2 or 3.
        if (Enabled)
        {
            if (SensorId.Length == 0) throw new ArgumentException("enabled correlation requires sensor_id");
            if (Peers.Count == 0) throw new ArgumentException("enabled correlation requires at least one peer");
            if (MinSensors < 2 || MinSensors > PeerSensorIds.Count + 1)
                throw new ArgumentException("min_sensors must fit the local sensor and peers");
            if (TlsCaFile.Length == 0 || TlsCertFile.Length == 0 || TlsKeyFile.Length == 0)
                throw new ArgumentException("enabled correlation requires all TLS files");
        }
        // Assigned last, so a failed Validate leaves the previous Endpoints in place.
        Endpoints = endpoints;
    }

    private static bool Bool(
        JsonElement values,
        string name,
        bool fallback
    )
    {
        // Each reader returns the fallback only when the key is absent. A present key of the wrong
        // JSON type throws, and JSON null counts as the wrong type.
        return !values.TryGetProperty(name, out var value)
            ? fallback
            : value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw new ArgumentException($"correlation.{name} must be boolean"),
            };
    }

    private static string Text(
        JsonElement values,
        string name,
        string fallback
    )
    {
        if (!values.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new ArgumentException($"correlation.{name} must be a string");
    }

    private static long Integer(
        JsonElement values,
        string name,
        long fallback
    )
    {
        if (!values.TryGetProperty(name, out var value)) return fallback;
        // Accepts only what TryGetInt64 reads as a long; ranges are checked later in Validate.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number : throw new ArgumentException($"{name} must be an integer");
    }

    private static double Number(
        JsonElement values,
        string name,
        double fallback
    )
    {
        if (!values.TryGetProperty(name, out var value)) return fallback;
        // Any JSON number passes here; the range check is the FiniteFloat call in Validate.
        return value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : throw new ArgumentException($"{name} must be numeric");
    }

    private static List<string> TextList(
        JsonElement values,
        string name,
        string error
    )
    {
        // An absent key yields an empty list. Every element must be a string, and a non-string
        // anywhere throws with the caller's message.
        if (!values.TryGetProperty(name, out var value)) return [];
        if (value.ValueKind != JsonValueKind.Array) throw new ArgumentException(error);
        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
            items.Add(item.ValueKind == JsonValueKind.String ? item.GetString()! :
                throw new ArgumentException(error));
        return items;
    }
}

/// <summary>Closed peer URL whose DNS host and port form its expected TLS identity.</summary>
public sealed class PeerEndpoint
{
    /// <summary>
    /// Only Parse constructs instances, so every endpoint has passed its URL checks.
    /// </summary>
    private PeerEndpoint(string url, string host, int port) { Url = url; Host = host; Port = port; }
    public string Url { get; }
    public string Host { get; }
    public int Port { get; }
    /// <summary>The sensor id pinned for this peer: the peer_sensor_ids entry at its position.</summary>
    public string SensorId { get; internal set; } = "";
    /// <summary>
    /// Every peer is addressed at this fixed path; a path in the configured URL survives only in
    /// Url.
    /// </summary>
    public string RequestTarget => "/v1/correlation";
    public static PeerEndpoint Parse(string value)
    {
        // Rejects null, URLs over 2048 characters and any control character below space before
        // handing the text to Uri.
        if (value is null || value.Length > 2048) throw new ArgumentException("invalid correlation peer URL");
        foreach (var character in value) if (character < 0x20) throw new ArgumentException("invalid correlation peer URL");
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) throw new ArgumentException("invalid correlation peer URL");
        // Only https with a non-empty host and no user info is accepted, and a fragment longer
        // than a bare '#' is rejected.
        if (uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.DnsSafeHost) ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length > 1)
            throw new ArgumentException("correlation peer must be an absolute HTTPS URL");
        // The host is lowercased for comparison, and Uri.Port gives 443 when the URL names no
        // port; Url keeps the original text.
        return new(value, uri.DnsSafeHost.ToLowerInvariant(), uri.Port);
    }
}
