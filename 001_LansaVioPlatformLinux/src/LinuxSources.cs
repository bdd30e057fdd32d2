/*
 * Gathers Linux host findings on each Poll from the journal or an auth log, DNS lookups, file
 * scans backed by a change watch, /proc/net sockets, /proc/modules and several restart checks.
 * Each source runs under Guard, so a failing source records its exception name in the error table
 * and the later sources still run. Findings from these sources pass the repeat filter before they
 * become detections; the restart detection is added after the filter. Every source updates the
 * shared baseline, which is saved last and only when its serialised bytes change. Log position,
 * baseline, restart state and SSH sources persist as files under a "linux" subdirectory of the
 * state directory.
 */
using System.Globalization;
using System.Text;
using LansaVio.Core;
using LansaVio.Core.Deception;
using LansaVio.Core.Feeds;
using LansaVio.Core.Model;
using LansaVio.Core.Network;
using LansaVio.Core.Response;

namespace LansaVio.Platform.Linux;

public sealed class LinuxSources : IDisposable
{
    private readonly LinuxSourceSettings settings;
    private readonly string directory;
    private readonly LinuxLogRules logRules;
    private readonly KnownLoginSources? knownSources;
    private readonly LinuxFileScan scanner;
    private readonly NetworkRules network;
    private readonly LinuxRestartNotices restart;
    /// <summary>
    /// Where log reading resumes: the journal cursor, or the auth log file, offset and fingerprint.
    /// It is kept in logs.json.
    /// </summary>
    private readonly LogPosition position;
    /// <summary>
    /// Persisted state that later polls compare against: file sets, users, privileged members,
    /// listeners and modules.
    /// </summary>
    private readonly LinuxBaseline baseline;
    /// <summary>
    /// Null until the first scan, which the MinValue fallback in Poll turns into an immediate scan.
    /// </summary>
    private DateTimeOffset? lastScan;
    /// <summary>
    /// Counts findings built from watch records whose change had been undone by the time of the
    /// scan.
    /// </summary>
    private long transientChanges;
    private readonly RepeatFilter filter = new();
    private readonly HashSet<string> modulesSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by Guard source name; null means that source's last run succeeded.
    /// </summary>
    private readonly SortedDictionary<string, string?> errors = new(StringComparer.Ordinal);
    private readonly LinuxDnsWatch? dnsWatch;
    private readonly LansaVio.Core.Network.DnsRules dnsRules = new();
    private DateTimeOffset? lastAccountRead;
    /// <summary>
    /// Cleared at the start of each poll; Status merges it with the scanner's own list.
    /// </summary>
    private readonly SortedSet<string> unreadable = new(StringComparer.Ordinal);
    /// <summary>
    /// The bytes last written for the baseline; null until the first save, so the first poll always
    /// writes.
    /// </summary>
    private byte[]? savedBaseline;
    /// <summary>
    /// Maps uid text to account name; replaced as a whole on every account read.
    /// </summary>
    private Dictionary<string, string> accountNames = new(StringComparer.Ordinal);
    private string logSource = "none", preload = "unknown";
    private string? journalNote;
    private long entriesRead, polls, scans;
    private int listening, established, modulesLoaded;

    public LinuxSources(LinuxSourceSettings settings, string stateDirectory, ThreatIndicators indicators)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(stateDirectory);
        ArgumentNullException.ThrowIfNull(indicators);
        this.settings = settings;
        Indicators = indicators;
        Distribution = LinuxDistribution.Read(settings);
        // Set only on Linux with Root "/" and the program found; otherwise it stays null and
        // ReadRestart goes on to the kernel comparison.
        if (OperatingSystem.IsLinux() && settings.Root == "/" && SystemPrograms.Find("needs-restarting") is { } program)
            NeedsRestarting = () => LinuxRestartCheck.Run(program, ["-r"], LinuxRestartCheck.NeedsRestartingTimeout);
        directory = Path.Combine(stateDirectory, "linux");
        Directory.CreateDirectory(directory);
        // A null here turns off new-source tracking in the log rules.
        knownSources = settings.SshNewSources ? new KnownLoginSources(Path.Combine(directory, "ssh-sources.json")) : null;
        logRules = new(settings.SshFailures, settings.SshWindow, knownSources) { ProbeThreshold = settings.SshProbes };
        scanner = new(settings);
        // The watch is built only when both file scans and change watching are on; the flag tells
        // it whether it runs on Linux.
        if (settings.FileScans && settings.WatchChanges)
            Watch = new LinuxFileWatch(settings, scanner, OperatingSystem.IsLinux());
        if (settings.DnsLookups && OperatingSystem.IsLinux() && settings.Root == "/")
        {
            // Started here and stopped in Dispose; DnsNames drains it, and a caller may replace
            // DnsNames.
            dnsWatch = new LinuxDnsWatch();
            dnsWatch.Start();
            DnsNames = () => dnsWatch.Drain(4096);
        }
        restart = new(Path.Combine(directory, "restart.json"));
        // When there is no usable stored position, reading starts from a fresh one.
        position = LinuxState.Read<LogPosition>(Path.Combine(directory, "logs.json")) ?? new();
        baseline = LinuxState.Read<LinuxBaseline>(BaselinePath) ?? new();
        // Filled in when the stored baseline lacks it, so Scan and Status can index it directly.
        baseline.Files ??= new(StringComparer.Ordinal);
        // Seeded with the stored listeners, so listeners already seen before a restart count as
        // known.
        network = new(baseline.Listeners, settings.LoopbackListeners);
        if (baseline.Modules is not null)
            modulesSeen.UnionWith(baseline.Modules);
    }

    /// <summary>Stops the change watch and the DNS watch, so a sensor built anew does not leave them running.</summary>
    public void Dispose() { Watch?.Dispose(); dnsWatch?.Dispose(); }

    /// <summary>
    /// Passed straight through to the log rules, which hold the decoy accounts.
    /// </summary>
    public LansaVio.Core.Deception.DecoyAccounts? Decoys { get => logRules.Decoys; set => logRules.Decoys = value; }

    /// <summary>Host names looked up since the last cycle.</summary>
    public Func<IReadOnlyList<string>>? DnsNames { get; set; }

    /// <summary>Write-close observer over the same paths, when it is able.</summary>
    public LinuxFileWatch? Watch { get; }

    /// <summary>
    /// The downloaded lists to read the network against. Replaced by
    /// the runner when a refresh brings in new ones.
    /// </summary>
    public ThreatIndicators Indicators { get; set; }

    /// <summary>
    /// A second list checked alongside Indicators in ListedDestinations. It starts empty.
    /// </summary>
    public ThreatIndicators Flagged { get; set; } = ThreatIndicators.Empty;

    /// <summary>What this system is, read once.</summary>
    public LinuxDistribution Distribution { get; }

    /// <summary>
    /// Runs <c>needs-restarting -r</c>. Null when the program was not
    /// found, which leaves the reboot flags and the kernel comparison
    /// as the only answer.
    /// </summary>
    public Func<ProgramOutput?>? NeedsRestarting { get; init; }

    /// <summary>The check that found a restart pending, or none.</summary>
    public IReadOnlyList<string> RestartFlags => restart.Pending ? [restartCheck] : [];

    /// <summary>Which check answered the last time, named.</summary>
    private string restartCheck = "none";
    /// <summary>
    /// Reset on each restart check; it explains why a fallback answered.
    /// </summary>
    private string? restartNote;
    private string? kernelRunning, kernelNewest;
    /// <summary>
    /// The last needs-restarting run and its output, reused until NeedsRestartingEvery has passed.
    /// </summary>
    private DateTimeOffset? needsRestartingAt;
    private ProgramOutput? needsRestartingOutput;

    /// <summary>Whether this system reports that it needs a restart.</summary>
    public bool RestartPending => restart.Pending;

    /// <summary>When the current reboot-pending state began.</summary>
    public DateTimeOffset? RestartPendingSince => restart.PendingSince;

    private string BaselinePath => Path.Combine(directory, "baseline.json");
    private string PositionPath => Path.Combine(directory, "logs.json");

    /// <summary>
    /// Steps run in a fixed order: logs, DNS, files, network, modules, restart, then the baseline
    /// save, which must come after every source has updated the baseline.
    /// </summary>
    public IReadOnlyList<Detection> Poll(DateTimeOffset now)
    {
        polls++;
        // Only this poll's log read failures should show in Status.
        unreadable.Clear();
        var findings = new List<LinuxFinding>();
        Guard("logs", () => ReadLogs(findings, now));
        // DNS findings take the rule, severity and summary from the DNS rules, but always get the
        // kind "host.dns_tunnel" and the origin "dns".
        if (settings.DnsLookups && DnsNames is { } lookedUp)
            Guard("dns", () =>
            {
                foreach (var name in lookedUp())
                    if (dnsRules.Evaluate(name, now) is { } finding)
                        findings.Add(new LinuxFinding(finding.Rule, "host.dns_tunnel", finding.Severity, finding.Summary,
                            finding.Subject, now) { Origin = "dns", Evidence = finding.Evidence });
            });
        // The watch wakes a scan early only when 5 seconds have passed since the last one.
        // Example: last scan 12:00:00 and a change at 12:00:03 gives no early scan, so the scan
        // waits for ScanEvery.
        bool woken = Watch?.TakeDirty() == true && (lastScan is not { } last || now - last >= TimeSpan.FromSeconds(5));
        // A scan also runs when ScanEvery has elapsed, on the first poll (MinValue), or when the
        // clock has gone backwards past the last scan.
        if (settings.FileScans && (woken || (now - (lastScan ?? DateTimeOffset.MinValue) >= settings.ScanEvery) || now < (lastScan ?? DateTimeOffset.MinValue)))
        {
            // Set before scanning, so a scan that throws still waits a full interval before it is
            // retried.
            lastScan = now;
            Guard("files", () => Scan(findings, now));
        }
        if (settings.Network || settings.ListeningPorts)
            Guard("network", () => ReadNetwork(findings, now));
        if (settings.KernelModules)
            Guard("modules", () => ReadModules(findings, now));
        // The restart detection added below does not pass through this filter.
        var result = findings.Where(filter.Admit).Select(finding => finding.ToDetection()).ToList();
        if (settings.RebootRequired)
            Guard("reboot_required", () => { if (ReadRestart(now) is { } restartFinding) result.Add(restartFinding); });
        Guard("state", SaveBaseline);
        return result;
    }

    /// <summary>
    /// A snapshot built fresh on every call; the error table is copied so later polls do not change
    /// a returned status.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["polls"] = polls,
        ["distribution"] = Distribution.ToStatus(),
        ["log_source"] = logSource,
        ["journal_note"] = journalNote,
        ["journal_cursor"] = position.Cursor is not null,
        ["log_entries_read"] = entriesRead,
        ["unverified_entries_ignored"] = logRules.UnverifiedIgnored,
        ["ssh_sources_tracked"] = logRules.TrackedSources,
        ["known_login_sources"] = knownSources?.Count,
        ["scans"] = scans,
        ["last_scan_utc"] = lastScan?.ToString("o", CultureInfo.InvariantCulture),
        ["watched_files"] = new SortedDictionary<string, int>(baseline.Files.ToDictionary(pair => pair.Key, pair => pair.Value.Count), StringComparer.Ordinal),
        ["files_truncated"] = scanner.Truncated.ToArray(),
        ["dns_watch"] = settings.DnsLookups ? dnsWatch?.State ?? (DnsNames is null ? "off" : "on") : "off",
        ["dns_lookups_seen"] = dnsWatch?.Queries ?? dnsRules.Names,
        ["dns_lookups_dropped"] = dnsWatch?.Dropped ?? 0L,
        ["change_watch"] = Watch is null ? "off" : Watch.Watching > 0 ? "on" : "scan only",
        ["change_watch_directories"] = Watch?.Watching ?? 0,
        ["change_watch_events"] = Watch?.Events ?? 0L,
        ["change_watch_note"] = Watch?.Note,
        ["changes_undone_between_scans"] = transientChanges,
        ["ld_so_preload"] = preload,
        ["listening_ports"] = listening,
        ["listeners_known"] = network.ListenersSeen.Count,
        ["established_connections"] = established,
        ["threat_list_networks"] = Indicators.NetworkCount,
        ["flag_list_addresses"] = Flagged.NetworkCount,
        ["kernel_modules"] = modulesLoaded,
        ["restart_pending"] = restart.Pending,
        ["restart_pending_since"] = restart.PendingSince?.ToString("o", CultureInfo.InvariantCulture),
        ["restart_check"] = restartCheck,
        ["restart_check_note"] = restartNote,
        ["kernel_running"] = kernelRunning,
        ["kernel_newest_installed"] = kernelNewest,
        ["findings_reported"] = filter.Reported,
        ["repeats_suppressed"] = filter.Suppressed,
        ["by_rule"] = filter.ByRule,
        ["errors"] = new SortedDictionary<string, string?>(errors, StringComparer.Ordinal),
        ["unreadable"] = unreadable.Union(scanner.Unreadable, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
    };

    /// <summary>One source failing must not cost another its findings.</summary>
    private void Guard(string source, Action action)
    {
        // Only the listed exception types are caught; any other exception leaves Poll.
        try
        {
            action();
            // A source that recovers clears its earlier error.
            errors[source] = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                       or System.ComponentModel.Win32Exception or InvalidOperationException or FormatException)
        {
            errors[source] = ex.GetType().Name;
        }
    }

    private void ReadLogs(List<LinuxFinding> findings, DateTimeOffset now)
    {
        // The journal is tried unless the mode is Files, and only on Linux with journalctl found.
        if (settings.Logs == LinuxLogMode.Off) { logSource = "off"; return; }
        if (settings.Logs != LinuxLogMode.Files && OperatingSystem.IsLinux() && JournalReader.Find(settings.Journalctl) is { } journal)
        {
            var result = JournalReader.Read(journal, position.Cursor, settings.Root, settings.MaxEntriesPerCycle);
            journalNote = result.Note;
            // A box without systemd has neither a journal program nor a
            // journal: in automatic mode it falls back to the auth logs.
            if (settings.Logs == LinuxLogMode.Auto && result.Entries.Count == 0 && JournalReader.NoJournal(result.Note))
            { ReadAuthLogs(findings, now); return; }
            logSource = "journal";
            entriesRead += result.Entries.Count;
            findings.AddRange(logRules.Evaluate(result.Entries, "journal"));
            // The position file is written only when the cursor moved.
            if (result.Cursor != position.Cursor)
            {
                position.Cursor = result.Cursor;
                LinuxState.Write(PositionPath, position);
            }
            return;
        }
        // In Journal mode there is no fallback; the throw makes Guard record FileNotFoundException
        // under "logs".
        if (settings.Logs == LinuxLogMode.Journal) { logSource = "journal unavailable"; throw new FileNotFoundException("journalctl was not found"); }
        ReadAuthLogs(findings, now);
    }

    /// <summary>
    /// Reads the first auth log file present from where the last
    /// cycle left off.
    /// </summary>
    private void ReadAuthLogs(List<LinuxFinding> findings, DateTimeOffset now)
    {
        // Only the first candidate that exists is read; the later candidates are ignored for this
        // poll.
        foreach (var candidate in settings.AuthLogs)
        {
            var path = settings.HostPath(candidate);
            if (!File.Exists(path))
                continue;
            logSource = candidate;
            // AuthLogTail.Read moves position in place; this copy shows whether the file needs
            // writing.
            var saved = (position.File, position.Offset, position.Fingerprint);
            IReadOnlyList<string> rawLines;
            try { rawLines = AuthLogTail.Read(path, candidate, position); }
            catch (UnauthorizedAccessException) { unreadable.Add(candidate); throw; }
            // Syslog lines are parsed in the local time zone; lines that fail to parse are dropped
            // by OfType.
            var zone = TimeZoneInfo.Local;
            var entries = rawLines.Select(line => LinuxLogParser.ParseSyslog(line, now, zone)).OfType<LinuxLogEntry>().ToList();
            entriesRead += entries.Count;
            findings.AddRange(logRules.Evaluate(entries, "auth.log"));
            if (saved != (position.File, position.Offset, position.Fingerprint))
                LinuxState.Write(PositionPath, position);
            return;
        }
        logSource = "none";
        // The throw makes Guard record under "logs" that there is no source.
        throw new FileNotFoundException("no journal and no auth log file");
    }

    private void Scan(List<LinuxFinding> findings, DateTimeOffset now)
    {
        scans++;
        // One account read serves the uid names, the watch refresh, the scan and the user
        // comparison.
        var accounts = scanner.Accounts();
        RememberAccounts(accounts, now);
        Watch?.Refresh(accounts);
        // Taken before the disc is read: a record made after this read
        // stays for the next cycle.
        var captured = Watch?.Drain() ?? [];
        var current = scanner.Scan(accounts);
        // Home directories have any trailing slash trimmed: "/home/ann/" becomes "/home/ann".
        // "/root" is added first, so TryAdd keeps "root" for it.
        Dictionary<string, string> homes = new(StringComparer.Ordinal) { ["/root"] = "root" };
        foreach (var account in accounts)
            homes.TryAdd(account.Home.TrimEnd('/'), LinuxText.Account(account.Name));
        // Strips an authorized_keys suffix to find the home: "/home/ann/.ssh/authorized_keys"
        // gives "/home/ann" and that account's name. An unmatched path is described by its home
        // path instead.
        string owner(string path)
        {
            var home = path.EndsWith("/.ssh/authorized_keys", StringComparison.Ordinal) ? path[..^"/.ssh/authorized_keys".Length]
                : path.EndsWith("/.ssh/authorized_keys2", StringComparison.Ordinal) ? path[..^"/.ssh/authorized_keys2".Length] : path;
            return homes.TryGetValue(home, out var name) ? name : "the account whose home is " + LinuxText.PathText(home);
        }
        foreach (var set in LinuxFileScan.Sets)
        {
            var currentFiles = current[set];
            // A file that could not be read this cycle keeps the entry
            // it had last time: left out of the scan it would read as
            // one that was removed.
            if (baseline.Files.TryGetValue(set, out var before))
            {
                // Prefix match on a directory boundary: hidden "/etc/x" covers "/etc/x/y" but not
                // "/etc/xy".
                foreach (var (path, file) in before)
                    if (!currentFiles.ContainsKey(path) && scanner.Unreadable.Any(hidden => path == hidden || path.StartsWith(hidden + "/", StringComparison.Ordinal)))
                        currentFiles[path] = file;
                // Sets with no stored baseline are only recorded on this scan, with no findings.
                findings.AddRange(LinuxFileRules.Compare(set, before, currentFiles, now, owner));
                // Between two scans the observer can see a change and
                // the entry that undid it.
                foreach (var change in captured.Where(change => change.Set == set))
                {
                    before.TryGetValue(change.Path, out var existed);
                    currentFiles.TryGetValue(change.Path, out var returned);
                    // True when the scan matches the stored state but the watch saw something
                    // else. Example: stored hash A, scanned hash A, watched hash B means the file
                    // was changed and put back. Stored absent, scanned absent, watched present
                    // means it was created and removed.
                    if (Same(existed, returned) && !Same(existed, change.File))
                    {
                        Dictionary<string, WatchedFile> afterChange = new(StringComparer.Ordinal) { [change.Path] = change.File };
                        Dictionary<string, WatchedFile> reverted = new(StringComparer.Ordinal);
                        if (existed is not null) reverted[change.Path] = existed;
                        // The watched state is compared with the state it returned to, stamped
                        // with the time of the watch record.
                        foreach (var finding in LinuxFileRules.Compare(set, reverted, afterChange, change.At, owner))
                        {
                            transientChanges++;
                            // Said to be so in the record itself, not
                            // only in the rule's sentence.
                            Dictionary<string, object?> changes = new(StringComparer.Ordinal) { ["undone_before_scan"] = true };
                            // Keys from the rule's evidence are copied after the flag, so a key of
                            // the same name would overwrite it.
                            foreach (var (key, value) in finding.Evidence ?? new Dictionary<string, object?>())
                                changes[key] = value;
                            findings.Add(finding with
                            {
                                Summary = finding.Summary + (existed is null
                                    ? " It was removed again before the next scan: a change made, used and hidden."
                                    : " It was changed back before the next scan: a change made, used and hidden."),
                                Evidence = changes,
                                Origin = "watch"
                            });
                        }
                    }
                }
            }
            // Stored whether or not a comparison ran, so the next scan compares against this one.
            baseline.Files[set] = currentFiles;
        }
        // The state is "absent" when the file is missing, "in use" when it has entries and "empty"
        // otherwise.
        preload = !current["preload"].TryGetValue("/etc/ld.so.preload", out var preloaded) ? "absent" : preloaded.Entries > 0 ? "in use" : "empty";
        // An empty account read leaves the stored users alone, so it does not compare as every
        // account removed.
        if (accounts.Count > 0)
        {
            Dictionary<string, string> users = new(StringComparer.Ordinal);
            foreach (var account in accounts)
                users.TryAdd(account.Name, account.Uid);
            if (baseline.Users is not null)
                findings.AddRange(LinuxFileRules.CompareAccounts(baseline.Users, users, now));
            baseline.Users = users;
        }
        // A null result skips the comparison and keeps the stored members.
        if (scanner.PrivilegedMembers() is { } privileged)
        {
            if (baseline.PrivilegedMembers is not null)
                findings.AddRange(LinuxFileRules.CompareMembers(baseline.PrivilegedMembers, privileged, now));
            baseline.PrivilegedMembers = privileged;
        }
    }

    /// <summary>
    /// Two descriptions of the same path agree when both are absent,
    /// or when their hash and link target match.
    /// </summary>
    private static bool Same(WatchedFile? first, WatchedFile? second)
        => first is null ? second is null : second is not null && first.Sha256 == second.Sha256 && first.Link == second.Link;

    /// <summary>Remembers uid → account name, for naming who owns a connection.</summary>
    private void RememberAccounts(IReadOnlyList<LinuxAccount> accounts, DateTimeOffset now)
    {
        // ReadNetwork checks this time to decide when accounts need rereading.
        lastAccountRead = now;
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        foreach (var account in accounts)
            map.TryAdd(account.Uid, LinuxText.Account(account.Name));
        accountNames = map;
    }

    /// <summary>
    /// An unknown uid is named by its number, as in "user id 1001".
    /// </summary>
    private string AccountOf(long uid) => accountNames.TryGetValue(uid.ToString(CultureInfo.InvariantCulture), out var name) ? name : "user id " + uid.ToString(CultureInfo.InvariantCulture);

    private string? ProgramOf(long inode)
    {
        // Outside Linux, or for an inode of zero or below, no owning program is looked up.
        if (!OperatingSystem.IsLinux() || inode <= 0)
            return null;
        return LinuxProcesses.ProgramOwning(settings.HostPath("/proc"), inode);
    }

    private void ReadNetwork(List<LinuxFinding> findings, DateTimeOffset now)
    {
        // With file scans off, Scan never refreshes the accounts, so they are reread here at most
        // once per ScanEvery.
        if (!settings.FileScans && (lastAccountRead is null || now - lastAccountRead.Value >= settings.ScanEvery))
            RememberAccounts(scanner.Accounts(), now);
        List<ProcNetSocket> sockets = [];
        // IPv4 and IPv6 tables; a missing table is skipped. The addresses are in host byte order,
        // hence the endianness flag.
        foreach (var family in new[] { "tcp", "tcp6" })
        {
            var path = settings.HostPath("/proc/net/" + family);
            if (File.Exists(path))
                sockets.AddRange(ProcNet.Parse(ReadSmall(path), family, BitConverter.IsLittleEndian));
        }
        // Counted even when listener findings are off, for Status.
        listening = sockets.Count(socket => socket.State == ProcNet.Listen);
        if (settings.ListeningPorts)
        {
            findings.AddRange(network.NewListeners(sockets, now, ProgramOf, AccountOf));
            // Persisted sorted, so the saved bytes do not change just because of set order.
            baseline.Listeners = [.. network.ListenersSeen.Order(StringComparer.Ordinal)];
        }
        if (settings.Network)
        {
            // Updated only when destination checks are on; otherwise Status shows the last count.
            established = sockets.Count(socket => socket.State == ProcNet.Established);
            findings.AddRange(network.ListedDestinations(sockets, Indicators, now, ProgramOf, AccountOf, Flagged));
        }
    }

    private void ReadModules(List<LinuxFinding> findings, DateTimeOffset now)
    {
        var path = settings.HostPath("/proc/modules");
        if (!File.Exists(path))
            return;
        var loaded = LinuxFileRules.ParseModules(ReadSmall(path));
        modulesLoaded = loaded.Count;
        var uptimePath = settings.HostPath("/proc/uptime");
        // A missing uptime file gives null, which is passed on as TimeSpan.MaxValue.
        var uptime = File.Exists(uptimePath) ? LinuxFileRules.ParseUptime(ReadSmall(uptimePath)) : null;
        // With no stored module list, every loaded module is learnt as the baseline, with no
        // findings.
        if (baseline.Modules is null)
            modulesSeen.UnionWith(loaded);
        else
        {
            // Forgetting is lossy but bounded: a module that later
            // unloads and reloads while this set is full will be
            // reported again, once. Reporting every load, ever, on
            // a host that installs kernel-adjacent software all day
            // would bury everything else.
            if (modulesSeen.Count > 4096) { modulesSeen.Clear(); modulesSeen.UnionWith(loaded); }
            findings.AddRange(LinuxFileRules.CompareModules(modulesSeen, loaded, uptime ?? TimeSpan.MaxValue, now));
        }
        // Sorted for the same stable saved bytes as the listeners.
        baseline.Modules = [.. modulesSeen.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Checks in order and returns on the first that answers: Debian flag files, SUSE flag files,
    /// needs-restarting, then the kernel comparison.
    /// </summary>
    private Detection? ReadRestart(DateTimeOffset now)
    {
        restartNote = null;
        // Kernel details are read on every call so Status shows them whichever check answers.
        kernelRunning = LinuxRestartCheck.RunningKernel(settings);
        IReadOnlyList<string> installed = kernelRunning is not null ? LinuxRestartCheck.InstalledKernels(settings) : [];
        kernelNewest = kernelRunning is null ? null : LinuxRestartCheck.NewestOfKind(kernelRunning, installed);

        if (LinuxRestartCheck.DebianFlags.Select(settings.HostPath).FirstOrDefault(File.Exists) is { } flag)
        {
            restartCheck = "reboot-required";
            List<string> packages = [];
            // At most 1000 lines of the package list are kept.
            if (File.Exists(flag + ".pkgs"))
                packages.AddRange(ReadSmall(flag + ".pkgs").Split('\n').Take(1000));
            return restart.Evaluate(true, packages, now, restartCheck);
        }
        if (LinuxRestartCheck.SuseFlags.Select(settings.HostPath).Any(File.Exists))
        {
            restartCheck = "reboot-needed";
            return restart.Evaluate(true, [], now, restartCheck);
        }

        // A missing or hanging program is not a sign against a reboot
        // being wanted, so it falls through to the kernel comparison
        // instead of standing in for it.
        if (NeedsRestarting is not null)
        {
            // The program is rerun only after NeedsRestartingEvery, or when the clock has gone
            // back; otherwise the cached output is used.
            if (needsRestartingAt is null || now - needsRestartingAt.Value >= LinuxRestartCheck.NeedsRestartingEvery || now < needsRestartingAt)
            {
                needsRestartingAt = now;
                needsRestartingOutput = NeedsRestarting();
            }
            // Output that does not parse falls through to the kernel comparison, with a note that
            // gives the exit code.
            if (needsRestartingOutput is { } answer
                && LinuxRestartCheck.ParseNeedsRestarting(answer.Output) is { } restartNeeded)
            {
                restartCheck = "needs-restarting";
                return restart.Evaluate(restartNeeded, LinuxRestartCheck.NeedsRestartingPackages(answer.Output), now, restartCheck);
            }
            restartNote = needsRestartingOutput is null
                ? "needs-restarting could not be started; the running kernel is compared with the installed ones instead"
                : string.Create(CultureInfo.InvariantCulture, $"needs-restarting gave no answer (exit {needsRestartingOutput.ExitCode}); the running kernel is compared with the installed ones instead");
        }

        restartCheck = "kernel";
        // An unreadable running kernel counts as no restart pending; an earlier note is kept.
        if (kernelRunning is null)
        {
            restartNote ??= "the running kernel's release could not be read (/proc/sys/kernel/osrelease)";
            return restart.Evaluate(false, [], now, restartCheck);
        }
        if (kernelNewest is null && restartNote is null)
            restartNote = "no installed kernel of the running kind was found in /boot or /lib/modules";
        // A newer installed kernel, say "6.1.0-13", marks a restart pending with the package
        // "kernel-6.1.0-13".
        var newer = LinuxRestartCheck.NewerKernel(kernelRunning, installed);
        return restart.Evaluate(newer is not null, newer is null ? [] : ["kernel-" + newer], now, restartCheck);
    }

    /// <summary>Written only when it changed.</summary>
    private void SaveBaseline()
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(baseline, LinuxState.Json);
        // Equal bytes to the last write skip the disc write.
        if (savedBaseline is not null && bytes.AsSpan().SequenceEqual(savedBaseline))
            return;
        LinuxState.Write(BaselinePath, baseline);
        // Recorded only after a successful write, so a failed write is tried again on the next
        // poll.
        savedBaseline = bytes;
    }

    private static string ReadSmall(string path)
    {
        // FileShare.ReadWrite, as File.ReadAllText: a writer holding the
        // file open does not make the read fail. At most 4 MB is read.
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.None);
        // A FileStream buffer of 1 leaves buffering to this 64 KB array; the loop stops reading
        // once 4 MB is held.
        var buffer = new byte[64 * 1024];
        using MemoryStream memory = new();
        int read;
        while (memory.Length < 4 * 1024 * 1024 && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            memory.Write(buffer, 0, read);
        // GetBuffer avoids a copy; only the written length is decoded.
        return Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }
}
