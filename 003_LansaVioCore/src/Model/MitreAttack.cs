namespace LansaVio.Core.Model;

/// <summary>
/// ATT&amp;CK technique for each detection category the product raises, so an alert
/// can be sent straight to a SIEM that keys on the technique.
///
/// This is a mapping, not a classification: the same observation moves between
/// techniques with the story around it. Each entry is the technique most
/// commonly credited for that behaviour; an analyst should read it as a starting
/// point. Adjacent-but-distinct behaviours (for example two credential-dumping
/// routes) get distinct techniques because the distinction is real detection
/// logic rather than a guess.
/// </summary>
public static class MitreAttack
{
    /// <summary>Evidence key carrying the technique id, for SIEM forwarding.</summary>
    public const string TechniqueKey = "mitre_technique";

    /// <summary>Evidence key carrying the technique name, for SIEM forwarding.</summary>
    public const string NameKey = "mitre_name";

    /// <summary>
    /// Keys are matched exactly and with case. A category spelled differently from these gets no
    /// tag and is not an error. Several categories share one technique on purpose.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Id, string Name)> Techniques =
        new Dictionary<string, (string Id, string Name)>(StringComparer.Ordinal)
        {
            ["auth.ssh_bruteforce"] = ("T1110.001", "Brute Force: Password Guessing"),
            ["host.brute_force"] = ("T1110.001", "Brute Force: Password Guessing"),
            ["host.logon_failures"] = ("T1110", "Brute Force"),
            ["auth.ssh_new_source"] = ("T1078", "Valid Accounts"),
            ["auth.ssh_probing"] = ("T1046", "Network Service Discovery"),
            ["host.discovery"] = ("T1082", "System Information Discovery"),
            ["host.dns_tunnel"] = ("T1048.003", "Exfiltration Over Alternative Protocol: Exfiltration Over Unencrypted Non-C2 Protocol"),
            ["auth.ssh_preauth_hold"] = ("T1499", "Endpoint Denial of Service"),
            ["auth.ssh_slot_exhaustion"] = ("T1499", "Endpoint Denial of Service"),
            ["auth.su_failure"] = ("T1548.003", "Abuse Elevation Control Mechanism: Sudo and Sudo Caching"),
            ["auth.sudo_failure"] = ("T1548.003", "Abuse Elevation Control Mechanism: Sudo and Sudo Caching"),
            ["deception.decoy_account"] = ("T1110.003", "Brute Force: Password Spraying"),
            ["deception.decoy_credential"] = ("T1555", "Credentials from Password Stores"),
            ["deception.honey_credential"] = ("T1555", "Credentials from Password Stores"),
            ["deception.decoy_file"] = ("T1552.001", "Unsecured Credentials: Credentials In Files"),
            ["deception.decoy_file_changed"] = ("T1486", "Data Encrypted for Impact"),
            ["deception.decoy_port"] = ("T1046", "Network Service Discovery"),
            ["deception.decoy_share"] = ("T1135", "Network Share Discovery"),
            // host evidence-led detections
            ["host.account_change"] = ("T1098", "Account Manipulation"),
            ["host.new_user"] = ("T1136", "Create Account"),
            ["host.audit_tamper"] = ("T1070.001", "Indicator Removal: Clear Windows Event Logs"),
            ["host.av_protection_change"] = ("T1562.001", "Impair Defenses: Disable or Modify Tools"),
            ["host.credential_access"] = ("T1003.001", "OS Credential Dumping: LSASS Memory"),
            ["host.critical_file_changed"] = ("T1556", "Modify Authentication Process"),
            ["host.cron_changed"] = ("T1053.003", "Scheduled Task/Job: Cron"),
            ["host.driver_unsigned"] = ("T1014", "Rootkit"),
            ["host.kernel_module"] = ("T1547.006", "Boot or Logon Autostart Execution: Kernel Modules and Extensions"),
            ["host.malware_contact"] = ("T1071", "Application Layer Protocol"),
            ["host.malware_detected"] = ("T1204.002", "User Execution: Malicious File"),
            ["host.new_listener"] = ("T1571", "Non-Standard Port"),
            ["host.persistence_added"] = ("T1547", "Boot or Logon Autostart Execution"),
            ["host.persistence_change"] = ("T1547", "Boot or Logon Autostart Execution"),
            ["host.persistence_changed"] = ("T1547", "Boot or Logon Autostart Execution"),
            ["host.process_injection"] = ("T1055", "Process Injection"),
            ["host.process_tampering"] = ("T1055.012", "Process Injection: Process Hollowing"),
            ["host.scheduled_task_change"] = ("T1053.005", "Scheduled Task/Job: Scheduled Task"),
            ["host.service_change"] = ("T1543.003", "Create or Modify System Process: Windows Service"),
            ["host.ssh_keys_changed"] = ("T1098.004", "Account Manipulation: SSH Authorized Keys"),
            ["host.suspicious_process"] = ("T1059", "Command and Scripting Interpreter"),
            ["host.web_file_added"] = ("T1505.003", "Server Software Component: Web Shell"),
            ["host.sensor_silent"] = ("T1562.001", "Impair Defenses: Disable or Modify Tools"),
            ["host.beaconing"] = ("T1071", "Application Layer Protocol"),
            ["sensor.isolation_not_enforced"] = ("T1562.004", "Impair Defenses: Disable or Modify System Firewall"),
            ["sensor.log_chain_broken"] = ("T1070", "Indicator Removal"),
        };

    // Names for the sub-techniques a sweep can raise. An entry here wins over the
    // parent's name, because "Windows Service" on a registry Run key is wrong and
    // a reader who trusts the tag acts on it.
    private static readonly IReadOnlyDictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["T1053.005"] = "Scheduled Task/Job: Scheduled Task",
        ["T1543.003"] = "Create or Modify System Process: Windows Service",
        ["T1547.001"] = "Boot or Logon Autostart Execution: Registry Run Keys / Startup Folder",
        ["T1547.004"] = "Boot or Logon Autostart Execution: Winlogon Helper DLL",
        ["T1546.012"] = "Event Triggered Execution: Image File Execution Options Injection",
        ["T1547"] = "Boot or Logon Autostart Execution",
        ["T1136.001"] = "Create Account: Local Account",
        ["T1087.001"] = "Account Discovery: Local Account",
        ["T1082"] = "System Information Discovery",
        ["T1105"] = "Ingress Tool Transfer",
        ["T1074.001"] = "Data Staged: Local Data Staging",
        ["T1505.003"] = "Server Software Component: Web Shell",
        ["T1204.002"] = "User Execution: Malicious File",
        ["T1546.010"] = "Event Triggered Execution: AppInit DLLs",
        ["T1546.009"] = "Event Triggered Execution: AppCert DLLs",
        ["T1547.005"] = "Boot or Logon Autostart Execution: Security Support Provider",
        ["T1547.014"] = "Boot or Logon Autostart Execution: Active Setup",
        ["T1547.010"] = "Boot or Logon Autostart Execution: Port Monitors",
        ["T1547.003"] = "Boot or Logon Autostart Execution: Time Providers",
        ["T1546.007"] = "Event Triggered Execution: Netsh Helper DLL",
        ["T1546.002"] = "Event Triggered Execution: Screensaver",
        ["T1546.013"] = "Event Triggered Execution: PowerShell Profile",
    };

    /// <summary>Return the technique for a category, or null when unmapped.</summary>
    public static (string Id, string Name)? For(string category)
    {
        ArgumentNullException.ThrowIfNull(category);
        // Returns null instead of a guess for unmapped categories, which Tag relies on to leave
        // them untouched.
        return Techniques.TryGetValue(category, out var technique) ? technique : null;
    }

    /// <summary>
    /// Return the technique carried on a detection itself, falling back to its
    /// category. The file-integrity watcher knows the mechanism, not just the path.
    /// </summary>
    public static (string Id, string Name)? For(Detection detection)
    {
        ArgumentNullException.ThrowIfNull(detection);
        // A technique id placed in the evidence wins over the category mapping. A non-string or
        // empty value is ignored and the category is used.
        if (detection.Evidence.TryGetValue(TechniqueKey, out var carried))
        {
            if (carried is string id && id.Length > 0)
                return (id, Names.TryGetValue(id, out var name) ? name : For(detection.Category)?.Name ?? "");
        }
        return For(detection.Category);
    }

    /// <summary>
    /// Return the detection with its ATT&amp;CK technique added to the evidence.
    /// Unmapped categories are returned unchanged rather than carrying a guess.
    /// </summary>
    public static Detection Tag(Detection detection)
    {
        ArgumentNullException.ThrowIfNull(detection);
        var technique = For(detection);
        // Left unchanged only when both keys are already there. With just one of them present,
        // both are overwritten from For().
        if (technique is null || (detection.Evidence.ContainsKey(TechniqueKey) && detection.Evidence.ContainsKey(NameKey)))
            return detection;
        var evidence = new Dictionary<string, object>(detection.Evidence, StringComparer.Ordinal)
        {
            [TechniqueKey] = technique.Value.Id,
            [NameKey] = technique.Value.Name,
        };
        // Rebuild rather than mutate: Detection guards its own invariants.
        return new Detection(
            detection.Category, detection.Severity, detection.Summary, detection.Source,
            evidence, detection.ObservedAt, detection.EventId,
            detection.ResponseAuthorized, detection.ResponseExempt);
    }
}
