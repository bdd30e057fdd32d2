namespace LansaVio.Platform.Linux;

using LansaVio.Core.Model;

/// <summary>One persistent place on a Linux host that was inspected, and whether it was already there.</summary>
public sealed record LinuxFinding(string Rule, string Category, Severity Severity, string Summary, string Subject,
    DateTimeOffset At)
{
    /// <summary>Rules that correspond to a recognized ATT&amp;CK technique carry it from here into <see cref="ToDetection" />.</summary>
    public static IReadOnlyDictionary<string, (string Id, string Name)> Techniques { get; } =
        new Dictionary<string, (string Id, string Name)>(StringComparer.Ordinal)
        {
            ["systemd_unit"] = ("T1543.002", "Create or Modify System Process: Systemd Service"),
            ["systemd_dropin"] = ("T1543.002", "Create or Modify System Process: Systemd Service"),
            ["systemd_enabled"] = ("T1543.002", "Create or Modify System Process: Systemd Service"),
            ["systemd_masked"] = ("T1562.001", "Impair Defenses: Disable or Modify Tools"),
            ["systemd_user_unit"] = ("T1543.002", "Create or Modify System Process: Systemd Service"),
            ["systemd_timer"] = ("T1053.006", "Scheduled Task/Job: Systemd Timers"),
            ["at_job"] = ("T1053.002", "Scheduled Task/Job: At"),
            ["sudoers"] = ("T1548.003", "Abuse Elevation Control Mechanism: Sudo and Sudo Caching"),
            ["ld_preload"] = ("T1574.006", "Hijack Execution Flow: Dynamic Linker Hijacking"),
            ["sshd_config"] = ("T1556", "Modify Authentication Process"),
            ["pam"] = ("T1556.003", "Modify Authentication Process: Pluggable Authentication Modules"),
            ["new_user"] = ("T1136.001", "Create Account: Local Account"),
            ["rc_local"] = ("T1037.004", "Boot or Logon Initialization Scripts: RC Scripts"),
            ["init_script"] = ("T1037.004", "Boot or Logon Initialization Scripts: RC Scripts"),
            ["shell_profile"] = ("T1546.004", "Event Triggered Execution: Unix Shell Configuration Modification"),
            ["environment"] = ("T1546.004", "Event Triggered Execution: Unix Shell Configuration Modification"),
            ["autostart"] = ("T1547.013", "Boot or Logon Autostart Execution: XDG Autostart Entries"),
            ["motd_script"] = ("T1546", "Event Triggered Execution"),
            ["apt_hook"] = ("T1546.016", "Event Triggered Execution: Installer Packages"),
            ["udev_rule"] = ("T1546.017", "Event Triggered Execution: Udev Rules"),
            ["modules_load"] = ("T1547.006", "Boot or Logon Autostart Execution: Kernel Modules and Extensions"),
            ["network_hook"] = ("T1546", "Event Triggered Execution"),
            ["web_config"] = ("T1505.003", "Server Software Component: Web Shell"),
            ["web_file"] = ("T1105", "Ingress Tool Transfer"),
            ["web_file_many"] = ("T1105", "Ingress Tool Transfer"),
            ["web_script"] = ("T1505.003", "Server Software Component: Web Shell"),
            ["web_script_many"] = ("T1505.003", "Server Software Component: Web Shell"),
        };

    /// <summary>Gets the real-time source's own name, when the finding came from the live path rather than the sweep.</summary>
    public string? Source { get; init; }

    /// <summary>See <see cref="Detection.ResponseAuthorized" />.</summary>
    public bool ResponseAuthorized { get; init; }

    /// <summary>Gets a value explaining what a finding is about.</summary>
    public IReadOnlyDictionary<string, object?>? Evidence { get; init; }

    /// <summary>Gets a value telling a fresh change apart from the same change seen again.</summary>
    public string Origin { get; init; } = "scan";

    /// <summary><c>new</c> or <c>present</c> for a subject that exists, <c>missing</c> for one that has gone.</summary>
    public string? State { get; init; }

    /// <summary>Gets the key repeats of a finding are judged by: the same rule and the same subject say the same thing.</summary>
    public string DedupeKey => Rule + ":" + Subject.ToLowerInvariant() + (State is null ? "" : ":" + State);

    /// <summary>Converts this finding into the Core's detection model.</summary>
    public Detection ToDetection()
    {
        var evidence = new Dictionary<string, object?>(StringComparer.Ordinal) { ["rule"] = Rule, ["origin"] = Origin };
        // Caller evidence is applied after rule and origin, so it can replace either of them.
        if (Evidence is not null) foreach (var (key, value) in Evidence) evidence[key] = value;
        // A technique that the evidence already supplies is kept, and the table value is not added
        // on top of it.
        if (Techniques.TryGetValue(Rule, out var technique) && !evidence.ContainsKey("mitre_technique")) { evidence["mitre_technique"] = technique.Id; evidence["mitre_name"] = technique.Name; }
        // Only a finding with a Source becomes a live detection carrying its response
        // authorization. A sweep finding is always informational, and response is never authorized
        // for it.
        return Source is not null ? new Detection(Category, Severity, Summary, Source, evidence, Detection.FormatTimestamp(At), responseAuthorized: ResponseAuthorized)
            : new Detection(Category, Severity, Summary, evidence: evidence, observedAt: Detection.FormatTimestamp(At), responseAuthorized: false);
    }
}

/// <summary>
/// Text that comes off the Linux host and is rendered on the local system, sanitized at the one place every path passes
/// through: control characters and anything outside printable ASCII are dropped, so RTL/BiDi marks cannot make a path
/// read differently than it is, and the sizes are bounded.
/// </summary>
public static class LinuxText
{
    /// <summary>A Linux account or group name: letters, digits and the characters a real one uses, no more than 32.</summary>
    public static string Account(string? value)
    {
        // Trim runs before filtering, so inner whitespace is dropped rather than kept. An empty
        // result becomes a readable placeholder instead of an empty name.
        var clean = new string((value ?? "").Trim().Where(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '.' or '-' or '$').ToArray());
        return clean.Length == 0 ? "an unknown account" : clean.Length > 32 ? clean[..32] : clean;
    }

    /// <summary>A short name or program text with no whitespace or control characters.</summary>
    public static string Name(string? value, int limit = 64)
    {
        // Space itself is excluded, so "a b" collapses to "ab". The limit cuts from the start.
        var clean = new string((value ?? "").Where(c => c > ' ' && c <= '~').ToArray());
        return clean.Length == 0 ? "an unknown program" : clean.Length > limit ? clean[..limit] : clean;
    }

    /// <summary>A path or any other line from the host, with control characters dropped and the length bounded.</summary>
    public static string PathText(string path)
    {
        // Space is kept here, unlike in Name. A long path keeps its tail: 200 characters become
        // "..." plus the last 157, which is 160 in all.
        var clean = new string((path ?? "").Where(c => c >= ' ' && c <= '~').ToArray());
        return clean.Length > 160 ? "..." + clean[^157..] : clean;
    }

    /// <summary>An IP address, or <see langword="null" /> when the text is not one (a line must never be half kept).</summary>
    public static string? Ip(string? text)
    {
        // A scoped address containing '%' is rejected. Text needs a '.' or ':' so a bare number
        // such as "1234" is not taken as an IPv4 address.
        if (string.IsNullOrEmpty(text) || text.Length > 64 || text.Contains('%', StringComparison.Ordinal) ||
            !((text.Contains('.', StringComparison.Ordinal) || text.Contains(':', StringComparison.Ordinal)) && System.Net.IPAddress.TryParse(text, out var address)))
            return null;
        // IPv4 must be written as four dotted parts, so a short form such as "10.1" is rejected
        // rather than expanded.
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && text.Count(c => c == '.') != 3) return null;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return address.ToString();
    }

    /// <summary>A count with the right English noun.</summary>
    public static string Count(int count, string singular, string plural) =>
        count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + (count == 1 ? singular : plural);
}
