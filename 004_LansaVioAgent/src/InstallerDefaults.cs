using System.Text.Json;

namespace LansaVio.Agent;

/// <summary>
/// <para>Defaults written by the install command.</para>
/// </summary>
public static class InstallerDefaults
{
    public static readonly string[] ThreatFeedChoices = ["on", "local", "off"];

    /// <summary>The install writes a local-only configuration: local findings on, no
    /// server, Sysmon and file decoys on.</summary>
    public static string Configuration(string machineName, string stateDirectory, string hostAddress,
        string threatFeeds = "on")
    {
        var cleanedName = new string((machineName ?? "").ToLowerInvariant()
            .Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '-')
            .ToArray()).Trim('-', '_', '.');
        // The name is lowered, other characters become '-', and edges are trimmed; e.g. "Ann's PC"
        // becomes "ann-s-pc". An empty result or one not starting with a letter or digit falls
        // back to windows-pc, and it is cut to 64 characters.
        var sensorId = cleanedName.Length > 0 && char.IsAsciiLetterOrDigit(cleanedName[0]) ? cleanedName[..Math.Min(cleanedName.Length, 64)] : "windows-pc";
        return JsonSerializer.Serialize(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["_comment"] = "Written by the LansaVio installer: this PC watches itself and keeps its "
                + "findings here (local-only). Add a server, alerts, a server watch or blocking later; "
                + "see the LansaVio documentation.",
            ["sensor_id"] = sensorId,
            ["state_dir"] = stateDirectory,
            ["host_ip"] = hostAddress,
            ["local_findings"] = true,
            ["sysmon"] = true,
            ["threat_feeds"] = ThreatFeedsValue(threatFeeds),
            ["decoys"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["files"] = true
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>The threat-feed choice as written to the configuration: "on" and "off"
    /// become true and false, "local" stays as it is.</summary>
    public static object? ThreatFeedsValue(string choice) => choice switch
    {
        "on" => true,
        "local" => "local",
        "off" => false,
        _ => throw new ArgumentException("--threat-feeds must be on, local or off")
    };

}
