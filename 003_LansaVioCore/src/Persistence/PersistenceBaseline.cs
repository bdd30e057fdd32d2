/*
 * Keeps a JSON list of Windows start-up entries under the state directory and, on each scan,
 * reports entries that are new or whose fingerprint changed. Update loads the stored list once
 * through Load and keys the scan by kind and name. It compares the scan against the stored list,
 * using Place and AccountDependent to decide which entries to skip, and turns each difference into
 * a Detection through Finding. It then replaces the in-memory list and writes it back with Save.
 * Marker entries record which places a scan could open, so a place opened for the first time does
 * not produce new-entry findings for everything already in it.
 */
using System.Text.Json;
using LansaVio.Core.Model;

namespace LansaVio.Core.Persistence;

/// <summary>
/// Remembers what was set to run when Windows starts, and says when something is added or changed.
///
/// This is an early-warning watch, not detection: it cannot tell good code from bad
/// code by itself. The first scan only records what is there.
///
/// Entries that belong to a single user account are compared only in places an
/// earlier scan already held. A place that becomes readable for the first time does
/// not show all of its existing entries as new.
/// </summary>
public sealed class PersistenceBaseline
{
    public const string NewCategory = "host.persistence_added";
    public const string ChangedCategory = "host.persistence_changed";
    /// <summary>
    /// Caps both a scan and the loaded file: Take keeps the first 20,000 entries in the order given
    /// and drops the rest.
    /// </summary>
    public const int MaxEntries = 20_000;
    /// <summary>
    /// Kind of the entries a scan adds to say it opened a place; their Name is a place string as
    /// Place returns it, so their stored key is "_scanned:" plus that place.
    /// </summary>
    public const string Marker = "_scanned";

    /// <summary>
    /// Stored property names are written in snake_case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly string path;
    /// <summary>
    /// Null until Load or Update first runs; Count, Update and Status fill it lazily.
    /// </summary>
    private Dictionary<string, PersistenceEntry>? baseline;

    public PersistenceBaseline(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        this.path = Path.Combine(stateDirectory, "windows", "persistence.json");
    }

    public string FilePath => this.path;

    /// <summary>
    /// Reading Count before any Update loads the file.
    /// </summary>
    public int Count => (this.baseline ?? this.Load()).Count;

    /// <summary>
    /// Set only by Update and not stored in the file, so it is null after a restart until the next
    /// Update.
    /// </summary>
    public DateTimeOffset? LastScan { get; private set; }

    /// <summary>
    /// Returns what was added or changed since the last scan and stores the new
    /// result. The first scan only records.
    /// </summary>
    public IReadOnlyList<Detection> Update(IReadOnlyCollection<PersistenceEntry> scan, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(scan);
        var previous = this.baseline ?? this.Load();
        // A file that exists but could not be read leaves previous empty without counting as a
        // first scan.
        var firstScan = !File.Exists(this.path) && previous.Count == 0;
        var current = new Dictionary<string, PersistenceEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in scan.Take(MaxEntries))
        {
            // Keys compare case-insensitively; when two scan entries share a key, the later one
            // wins.
            current[entry.Kind + ":" + entry.Name] = entry;
        }

        var findings = new List<Detection>();
        if (!firstScan)
        {
            // Per-person places come and go with user accounts; their entries are
            // only compared once an earlier scan already held that place.
            var knownPlaces = previous.Values.Select(Place).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var openedPlaces = current.Values.Where(entry => entry.Kind == Marker).Select(entry => entry.Name).ToHashSet(StringComparer.Ordinal);
            // Ordinal key order keeps the order of findings the same from run to run.
            foreach (var (key, entry) in current.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                if (entry.Kind == Marker)
                {
                    continue;
                }
                // Example: a run_key named HKU\X\...\Run\App has place run_key:HKU\X. It is
                // skipped when this scan carries a marker named run_key:HKU\X and the previous
                // baseline has no _scanned:run_key:HKU\X key.
                if (openedPlaces.Contains(Place(entry)) && !previous.ContainsKey("_scanned:" + Place(entry)))
                {
                    // A place scanned now that the last scan could not open: its
                    // entries were already there, not added.
                    continue;
                }
                // Example: Place returns "task" for every task, so no task is reported until the
                // previous baseline held at least one task.
                if (!knownPlaces.Contains(Place(entry)) && AccountDependent(entry))
                {
                    continue;
                }
                // Entries missing from this scan are not reported; they simply drop out of the
                // saved baseline.
                if (!previous.TryGetValue(key, out var before))
                {
                    findings.Add(Finding(entry, previous: null, at));
                }
                else if (!string.Equals(before.Fingerprint, entry.Fingerprint, StringComparison.Ordinal))
                {
                    findings.Add(Finding(entry, before, at));
                }
            }
        }

        // If Save throws, memory and LastScan already hold this scan while the file still holds
        // the older one, and the caller gets no findings.
        this.baseline = current;
        this.LastScan = at;
        this.Save(current);
        return findings;
    }

    /// <summary>Entries that belong to a single user account: scheduled tasks, per-user Run keys and per-user startup folders.</summary>
    public static bool AccountDependent(PersistenceEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var place = Place(entry);
        // Tasks always count; a run key counts only under HKU; a startup folder counts only when
        // Place found a \Users\ path in it.
        return entry.Kind == "task"
               || place.StartsWith("run_key:HKU\\", StringComparison.OrdinalIgnoreCase)
               || (entry.Kind == "startup_folder" && place != "startup_folder");
    }

    public static string Place(PersistenceEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Example: HKLM\...\Run\App gives run_key:HKLM, while HKU\X\...\Run\App gives
        // run_key:HKU\X; a bare HKU gives run_key:HKU.
        if (entry.Kind == "run_key")
        {
            var segments = entry.Name.Split('\\');
            return "run_key:" + (segments[0] == "HKU" && segments.Length > 1 ? "HKU\\" + segments[1] : segments[0]);
        }
        if (entry.Kind == "screensaver")
        {
            // Example: HKU\X\Control Panel\... gives screensaver:X; a name without a backslash
            // gives "screensaver:".
            var segments = entry.Name.Split('\\');
            return "screensaver:" + (segments.Length > 1 ? segments[1] : "");
        }
        if (entry.Kind == "startup_folder")
        {
            var users = entry.Name.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase);
            if (users >= 0)
            {
                // Adding 7 skips the seven characters of \Users\. Example:
                // C:\Users\U\AppData\...\Startup\a.lnk gives startup_folder:C:\Users\U. With no
                // backslash after the user name, the whole name is kept.
                var end = entry.Name.IndexOf('\\', users + 7);
                return "startup_folder:" + (end > 0 ? entry.Name[..end] : entry.Name);
            }
        }
        // Other kinds, and startup folders without a \Users\ segment, return the kind alone, so
        // all such entries share one place.
        return entry.Kind;
    }

    public static Detection Finding(PersistenceEntry entry, PersistenceEntry? previous, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Each known kind gets a readable label and a technique identifier for the evidence; any
        // other kind falls back to the generic pair.
        var (what, technique) = entry.Kind switch
        {
            "task" => ("scheduled task", "T1053.005"),
            "service" => ("service", "T1543.003"),
            "driver" => ("kernel driver", "T1543.003"),
            "run_key" => ("Run registry value", "T1547.001"),
            "startup_folder" => ("startup-folder program", "T1547.001"),
            "winlogon" => ("Winlogon sign-in setting", "T1547.004"),
            "ifeo" => ("Image File Execution Options debugger", "T1546.012"),
            "appinit" => ("library Windows loads into every program (AppInit_DLLs)", "T1546.010"),
            "appcert" => ("library Windows loads into every program that starts another (AppCertDlls)", "T1546.009"),
            "lsa_package" => ("package loaded into the Windows sign-in process (LSA)", "T1547.005"),
            "boot_execute" => ("program run at boot before anyone signs in (BootExecute)", "T1547.001"),
            "active_setup" => ("per-user set-up command (Active Setup)", "T1547.014"),
            "print_monitor" => ("print monitor library (loaded by the print spooler as SYSTEM)", "T1547.010"),
            "time_provider" => ("time provider library (loaded by the Windows Time service)", "T1547.003"),
            "netsh_helper" => ("netsh helper library", "T1546.007"),
            "silent_exit" => ("program started when another program exits (SilentProcessExit)", "T1546.012"),
            "screensaver" => ("screen saver program", "T1546.002"),
            "powershell_profile" => ("machine-wide PowerShell profile (run by every PowerShell that starts)", "T1546.013"),
            _ => ("start-up entry", "T1547"),
        };
        // Kinds that load code into system processes or run before sign-in are rated High; every
        // other kind is rated Medium.
        var severity = entry.Kind is "driver" or "winlogon" or "ifeo" or "appinit" or "appcert" or "lsa_package" or "silent_exit" or "boot_execute" or "print_monitor"
            ? Severity.High
            : Severity.Medium;
        // A vendor entry is lowered to Low even when its kind would be High.
        if (entry.Vendor)
        {
            // A vendor's own driver or tool starting this way is expected.
            severity = Severity.Low;
        }
        // An empty command adds nothing to the summary.
        var command = entry.Command.Length == 0 ? "" : " It runs: " + entry.Command + ".";
        // A changed entry shows its old command only when the command differs and was not empty; a
        // fingerprint change with the same command gets no "Before" part.
        var summary = previous is null
            ? $"A new {what} appeared: {entry.Name}.{command} Programs that make themselves start again this way are a common sign of malware or an intruder staying in."
            : $"The {what} {entry.Name} changed.{command}"
              + (previous.Command != entry.Command && previous.Command.Length > 0
                 ? " Before, it ran: " + previous.Command + "."
                 : "");
        var evidence = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["kind"] = entry.Kind,
            ["name"] = entry.Name,
            ["command"] = entry.Command,
            ["mitre_technique"] = technique,
            ["vendor"] = entry.Vendor,
        };
        return new Detection(previous is null ? NewCategory : ChangedCategory, severity, summary,
            evidence: evidence, observedAt: Detection.FormatTimestamp(at));
    }

    /// <summary>
    /// Reading entries may load the file.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["entries"] = this.Count,
        ["last_scan_utc"] = this.LastScan?.ToString("o"),
        ["file"] = this.path,
    };

    private Dictionary<string, PersistenceEntry> Load()
    {
        try
        {
            if (File.Exists(this.path))
            {
                // A file holding JSON null reads as an empty list.
                var stored = JsonSerializer.Deserialize<List<PersistenceEntry>>(File.ReadAllBytes(this.path), Json) ?? [];
                // Null items are dropped and the cap is applied before duplicates are merged; of
                // keys that differ only in case, the first one kept wins.
                this.baseline = stored
                    .Where(entry => entry is not null)
                    .Take(MaxEntries)
                    .GroupBy(entry => entry.Kind + ":" + entry.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                return this.baseline;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // A broken or unreadable file starts an empty baseline.
        }
        // A missing file and a failed read both end here with an empty baseline.
        this.baseline = new Dictionary<string, PersistenceEntry>(StringComparer.OrdinalIgnoreCase);
        return this.baseline;
    }

    private void Save(Dictionary<string, PersistenceEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
        // Writing to a .tmp file first means a failure during the write leaves the existing
        // baseline file untouched.
        var temp = this.path + ".tmp";
        // Entries are sorted by key so an unchanged baseline writes the same bytes.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(entries.Values.OrderBy(entry => entry.Kind + ":" + entry.Name, StringComparer.Ordinal).ToList(), Json));
        File.Move(temp, this.path, overwrite: true);
    }
}
