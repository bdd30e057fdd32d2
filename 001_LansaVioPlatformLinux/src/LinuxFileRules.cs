using LansaVio.Core.Model;

namespace LansaVio.Platform.Linux;

/// <summary>
/// The rules for the critical files and for users and groups, held apart from the code
/// that keeps the snapshot. The platform only calls them.
/// </summary>
public static class LinuxFileRules
{
    /// <summary>
    /// The closing words of the findings that say something new will run.
    /// </summary>
    private const string Persistence = "a common way to make malware start again";

    /// <summary>
    /// The number of new web files above which they are reported as one finding.
    /// </summary>
    public const int WebBurst = 20;

    /// <summary>The folders the at spool keeps its jobs in.</summary>
    public static IReadOnlyList<string> AtSpools { get; } = ["/var/spool/at", "/var/spool/atjobs"];

    /// <summary>The names of the shell start-up files in an account's home folder.</summary>
    private static readonly string[] ProfileNames = ["/.bashrc", "/.bash_profile", "/.bash_login", "/.bash_logout", "/.profile", "/.zshrc", "/.zprofile", "/.zshenv", "/.zlogin", "/.xprofile", "/.xsessionrc"];

    /// <summary>
    /// The findings a directory-set comparison yields: the critical files Linux executes or
    /// loads, and new files in web folders. <paramref name="ownerOf"/> names the account a
    /// file belongs to, for wording.
    /// </summary>
    /// <param name="set">The directory set.</param>
    /// <param name="before">The files then, keyed by path; empty when the set had none then.</param>
    /// <param name="after">The files now, keyed by path.</param>
    /// <param name="at">The moment the compared snapshots were taken.</param>
    /// <param name="ownerOf">The account a file path names, for example 'root'.</param>
    public static IReadOnlyList<LinuxFinding> Compare(string set, IReadOnlyDictionary<string, WatchedFile> before,
        IReadOnlyDictionary<string, WatchedFile> after, DateTimeOffset at, Func<string, string> ownerOf)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(ownerOf);

        var findings = new List<LinuxFinding>();
        // Web folders are judged on additions alone, so they leave before the per-file loop and
        // the compare of hashes.
        if (set == "web")
        {
            return WebChanges(before, after, at);
        }

        // Ordinal order by path keeps the findings in the same order on every run, whatever order
        // the dictionary yields.
        foreach (var (path, file) in after.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            before.TryGetValue(path, out var old);
            // An unchanged hash and link target skip the file; a file present before but gone now
            // is never reported, since only the entries of after are walked.
            if (old != null && old.Sha256 == file.Sha256 && old.Link == file.Link)
            {
                continue;
            }

            var finding = set switch
            {
                "systemd" => SystemdChange(path, file, old, at),
                "cron" => CronChange(path, old, at),
                "ssh_keys" => KeyChange(path, file, old, ownerOf(path), at),
                "sudoers" => Finding("sudoers", "host.critical_file_changed", Severity.High,
                    old == null ? $"sudo: a new rules file {LinuxText.PathText(path)} appeared; sudo rules decide who can act as root." : $"sudo: the sudo rules in {LinuxText.PathText(path)} changed; sudo rules decide who can act as root.",
                    path, at),
                "preload" => file.Entries is > 0 ? Finding("ld_preload", "host.critical_file_changed", Severity.Critical,
                    $"Preload: /etc/ld.so.preload now makes every program load {LinuxText.Count(file.Entries.Value, "extra library", "extra libraries")}; many Linux rootkits hide this way.", path, at) : null,
                "sshd_config" => Finding("sshd_config", "host.critical_file_changed", Severity.Medium,
                    old == null ? $"SSH: a new SSH server configuration file {LinuxText.PathText(path)} appeared." : $"SSH: the SSH server configuration {LinuxText.PathText(path)} changed.",
                    path, at),
                "startup" => StartupChange(path, old, ownerOf, at),
                "pam" => Finding("pam", "host.critical_file_changed", Severity.High,
                    old == null ? $"Sign-in rules: a new file {LinuxText.PathText(path)} appeared; the files in /etc/pam.d decide who gets in and how, and one line can let anyone in without a password."
                        : $"Sign-in rules: {LinuxText.PathText(path)} changed; the files in /etc/pam.d decide who gets in and how, and one line can let anyone in without a password.",
                    path, at),
                _ => null,
            };
            // Only an unknown set, or a preload file naming no libraries, yields null here and so
            // adds nothing.
            if (finding != null)
            {
                // The state records hash and link together, so a later compare can tell a
                // retargeted link from changed content.
                findings.Add(finding with { State = $"{file.Sha256}|{file.Link}" });
            }
        }

        return findings;
    }

    /// <summary>
    /// A changed systemd unit, its drop-ins and the way it gets to run, told apart.
    /// </summary>
    private static LinuxFinding SystemdChange(string path, WatchedFile file, WatchedFile? previous, DateTimeOffset at)
    {
        // For "/etc/systemd/system/foo.service.d/override.conf" the name is "override.conf", the
        // folder "foo.service.d" and the unit "foo.service".
        var fileName = LinuxText.Name(path[(path.LastIndexOf('/') + 1)..]);
        var folderPath = path[..path.LastIndexOf('/')];
        var folder = folderPath[(folderPath.LastIndexOf('/') + 1)..];
        var where = LinuxText.PathText(folderPath);
        // Drop-ins are tested first, so a link inside a ".d" folder is told as a drop-in, never as
        // a mask or an enablement.
        if (folder.EndsWith(".d", StringComparison.Ordinal))
        {
            var unit = LinuxText.Name(folder[..^2]);
            return Finding("systemd_dropin", "host.service_change", Severity.Medium,
                previous == null ? $"systemd: a new drop-in {fileName} now changes the unit {unit}." : $"systemd: the drop-in {fileName} of the unit {unit} changed.", path, at);
        }

        switch (file.Link)
        {
            // A link to /dev/null is how systemd masks a unit; it is reported whatever folder
            // holds it.
            case "/dev/null":
                return Finding("systemd_masked", "host.service_change", Severity.Medium,
                    $"systemd: the unit {fileName} was masked, so it can no longer start.", path, at);
            // Only links count as enabling; a plain file in a ".wants" folder falls through to the
            // unit wording below.
            case not null when folder.EndsWith(".wants", StringComparison.Ordinal) || folder.EndsWith(".requires", StringComparison.Ordinal):
                // Cutting at the last dot turns "multi-user.target.wants" into
                // "multi-user.target".
                var wants = LinuxText.Name(folder[..folder.LastIndexOf('.')]);
                return Finding("systemd_enabled", "host.service_change", Severity.Medium,
                    $"systemd: the unit {fileName} was set to start with {wants}.", path, at);
        }

        var timer = fileName.EndsWith(".timer", StringComparison.Ordinal);
        // A new unit or timer is High and says it can restart malware; a changed one is only
        // Medium.
        if (previous == null)
        {
            return timer
                ? Finding("systemd_timer", "host.scheduled_task_change", Severity.High,
                    $"systemd: a new timer {fileName} appeared in {where}; a timer runs a program on a schedule, {Persistence}.", path, at)
                : Finding("systemd_unit", "host.service_change", Severity.High,
                    $"systemd: a new unit {fileName} appeared in {where}; new services are {Persistence}.", path, at);
        }

        return timer
            ? Finding("systemd_timer", "host.scheduled_task_change", Severity.Medium, $"systemd: the timer {fileName} in {where} changed.", path, at)
            : Finding("systemd_unit", "host.service_change", Severity.Medium, $"systemd: the unit {fileName} in {where} changed.", path, at);
    }

    /// <summary>
    /// The findings the web folders' change yields: the files that appeared since the
    /// snapshot, burst findings above <see cref="WebBurst"/> files and a finding per
    /// file below it. A new server configuration file outranks a new script file: it can
    /// change what the server runs as a program.
    /// </summary>
    private static IReadOnlyList<LinuxFinding> WebChanges(IReadOnlyDictionary<string, WatchedFile> before,
        IReadOnlyDictionary<string, WatchedFile> after, DateTimeOffset at)
    {
        // Only paths absent from before count, so a web file edited in place, or removed, yields
        // nothing here.
        var added = after.Keys.Where(path => !before.ContainsKey(path)).Order(StringComparer.Ordinal).ToList();
        if (added.Count == 0)
        {
            return [];
        }

        // This list holds scripts and configuration files alike; everything else
        // lands in loose.
        var webFiles = added.Where(path => LinuxFileScan.IsWebScript(path) || LinuxFileScan.IsWebConfig(path)).ToList();
        var loose = added.Except(webFiles, StringComparer.Ordinal).ToList();
        var findings = new List<LinuxFinding>();
        // Above WebBurst, for example 21 new scripts, one Medium finding stands for them all; at
        // exactly 20 each still gets its own High finding.
        if (webFiles.Count > WebBurst)
        {
            findings.Add(Finding("web_script_many", "host.web_file_added", Severity.Medium,
                $"Web folders: {webFiles.Count} new script files appeared at once, the first {LinuxText.PathText(webFiles[0])}. That many at once is usually a site update; if nobody updated the site, look at them.",
                "web", at, new Dictionary<string, object>(StringComparer.Ordinal) { ["added"] = webFiles.Count }));
        }
        else
        {
            findings.AddRange(webFiles.Select(path => LinuxFileScan.IsWebConfig(path)
                ? Finding("web_config", "host.web_file_added", Severity.High,
                    $"Web folders: a new server configuration file {LinuxText.PathText(path)} appeared. It can change which files the web server runs as programs: with it, a picture can be a web shell. Expected only when the site was just updated.", path, at)
                : Finding("web_script", "host.web_file_added", Severity.High,
                    $"Web folders: a new script file {LinuxText.PathText(path)} appeared. The web server can run it for anyone who asks for it: this is how a web shell is planted. Expected only when the site was just updated.", path, at)));
        }

        // Other files are counted apart from scripts, so 25 images and 3 scripts give one burst
        // finding plus three script findings.
        if (loose.Count > WebBurst)
        {
            findings.Add(Finding("web_file_many", "host.web_file_added", Severity.Low,
                $"Web folders: {loose.Count} new files appeared at once, the first {LinuxText.PathText(loose[0])}. That many at once is usually a site update or uploads.",
                "web-files", at, new Dictionary<string, object>(StringComparer.Ordinal) { ["added"] = loose.Count }));
        }
        else
        {
            findings.AddRange(loose.Select(path => Finding("web_file", "host.web_file_added", Severity.Low,
                $"Web folders: a new file {LinuxText.PathText(path)} appeared. Anyone who knows its name can fetch it from the web server; expected when the site was updated or takes uploads.", path, at)));
        }

        return findings;
    }

    /// <summary>
    /// A changed or a new thing that Linux runs by itself, in words that say when and as
    /// whom it runs. The account comes from the file's path.
    /// </summary>
    private static LinuxFinding StartupChange(string path, WatchedFile? previous, Func<string, string> ownerOf, DateTimeOffset at)
    {
        var where = LinuxText.PathText(path);
        var category = previous == null ? "host.persistence_added" : "host.persistence_changed";
        var severity = previous == null ? Severity.High : Severity.Medium;
        var appeared = previous == null ? "appeared" : "changed";
        // The order matters: the first matching prefix wins, and anything not matched is taken as
        // a shell start-up file in an account's home.
        var (area, effect) = path switch
        {
            "/etc/rc.local" => ("rc_local", "as root at every start"),
            "/etc/environment" => ("environment", "into every sign-in's environment"),
            _ when path.StartsWith("/etc/init.d/", StringComparison.Ordinal) => ("init_script", "as root at every start"),
            _ when path.StartsWith("/etc/profile", StringComparison.Ordinal)
                || path.StartsWith("/etc/bash.", StringComparison.Ordinal)
                || path.StartsWith("/etc/zsh/", StringComparison.Ordinal)
                || path.StartsWith("/etc/X11/", StringComparison.Ordinal) => ("shell_profile", "at every sign-in, for every account"),
            _ when path.StartsWith("/etc/xdg/autostart/", StringComparison.Ordinal) => ("autostart", "at every desktop sign-in, for every account"),
            _ when path.StartsWith("/etc/update-motd.d/", StringComparison.Ordinal) => ("motd_script", "as root at every sign-in"),
            _ when path.StartsWith("/etc/apt/apt.conf.d/", StringComparison.Ordinal) => ("apt_hook", "as root whenever packages are installed or updated (when it holds a hook)"),
            _ when path.StartsWith("/etc/udev/rules.d/", StringComparison.Ordinal) => ("udev_rule", "as root when a device appears (when it holds a RUN rule)"),
            _ when path.StartsWith("/etc/modules-load.d/", StringComparison.Ordinal) => ("modules_load", "into the kernel at every start"),
            _ when path.StartsWith("/etc/NetworkManager/", StringComparison.Ordinal) => ("network_hook", "as root whenever the network changes"),
            _ when path.Contains("/.config/autostart/", StringComparison.Ordinal) => ("autostart", "at that account's every desktop sign-in"),
            _ when path.Contains("/.config/systemd/user/", StringComparison.Ordinal) => ("systemd_user_unit", "as that account, without root"),
            _ => ("shell_profile", "at that account's every sign-in"),
        };
        // Only paths ending in one of ProfileNames name an account; cutting the name off leaves
        // the home folder, for example "/home/ann" from "/home/ann/.bashrc".
        var profileName = ProfileNames.FirstOrDefault(name => path.EndsWith(name, StringComparison.Ordinal));
        // For a path outside any home, the note stays empty and the summary names no account.
        var profileNote = profileName == null ? "" : $" (account {ownerOf(path[..^profileName.Length])})";
        var summary = previous == null
            ? $"Start-up: {where}{profileNote} {appeared}; what it holds is run or loaded {effect}, {Persistence}."
            : $"Start-up: {where}{profileNote} {appeared}; what it holds is run or loaded {effect}.";
        return Finding(area, category, severity, summary, path, at);
    }

    /// <summary>
    /// The finding a changed cron file yields: a crontab's account names who runs it, an
    /// other file is cron's own, and the at spool holds jobs to run once.
    /// </summary>
    private static LinuxFinding CronChange(string path, WatchedFile? previous, DateTimeOffset at)
    {
        // The spool prefix is tested with a trailing slash, so "/var/spool/atjobs/x" is not also
        // matched by the shorter "/var/spool/at".
        if (AtSpools.Any(spool => path.StartsWith(spool + "/", StringComparison.Ordinal)))
        {
            return Finding("at_job", "host.scheduled_task_change", Severity.Medium,
                "at: a job was queued to run later; jobs that run once can also start malware.", path, at);
        }

        if (path.StartsWith("/var/spool/cron/", StringComparison.Ordinal))
        {
            // This spool also holds the at queues on some systems, so those subfolders must be
            // caught before the file name is read as an account.
            var relative = path["/var/spool/cron/".Length..];
            if (relative.StartsWith("atjobs/", StringComparison.Ordinal) || relative.StartsWith("atspool/", StringComparison.Ordinal))
            {
                return Finding("at_job", "host.scheduled_task_change", Severity.Medium,
                    "at: a job was queued to run later; jobs that run once can also start malware.", path, at);
            }

            // The last path segment is the crontab's owner, for example "ann" from
            // "/var/spool/cron/crontabs/ann".
            var owner = LinuxText.Account(relative[(relative.LastIndexOf('/') + 1)..]);
            return previous != null
                ? Finding("cron", "host.cron_changed", Severity.Medium, $"cron: the crontab of {owner} changed.", path, at)
                : Finding("cron", "host.cron_changed", Severity.High, $"cron: a crontab for {owner} was created; cron runs it on a schedule, {Persistence}.", path, at);
        }

        var where = LinuxText.PathText(path);
        return previous != null
            ? Finding("cron", "host.cron_changed", Severity.Medium, $"cron: {where} changed.", path, at)
            : Finding("cron", "host.cron_changed", Severity.High, $"cron: a new cron file {where} appeared; cron runs it on a schedule, {Persistence}.", path, at);
    }

    /// <summary>
    /// The finding an account's authorized_keys yields: a new file says it holds keys, and
    /// a changed one says how many keys left and how many came.
    /// </summary>
    private static LinuxFinding KeyChange(string path, WatchedFile file, WatchedFile? previous, string account, DateTimeOffset at)
    {
        // A file whose keys were not read counts as holding none, so a new file may report zero
        // keys.
        var keys = file.Keys ?? [];
        if (previous == null)
        {
            return Finding("authorized_keys", "host.ssh_keys_changed", Severity.High,
                $"SSH keys: a key file for {account} was created with {LinuxText.Count(keys.Count, "key", "keys")}; each key can log in as {account} without a password.", path, at,
                new Dictionary<string, object>(StringComparer.Ordinal) { ["added"] = keys.Count, ["removed"] = 0 });
        }

        var old = previous.Keys ?? [];
        // Keys are compared as whole text, so a key whose options or comment changed counts once
        // as added and once as removed.
        var added = keys.Except(old, StringComparer.Ordinal).Count();
        var removed = old.Except(keys, StringComparer.Ordinal).Count();
        var details = new Dictionary<string, object>(StringComparer.Ordinal) { ["added"] = added, ["removed"] = removed };
        // Any added key makes the finding High, even when as many were removed; removals alone
        // stay Medium.
        if (added > 0)
        {
            var removedNote = removed > 0 ? $" ({LinuxText.Count(removed, "key", "keys")} removed)" : "";
            return Finding("authorized_keys", "host.ssh_keys_changed", Severity.High,
                $"SSH keys: {LinuxText.Count(added, "key was", "keys were")} added to the keys that can log in as {account}{removedNote}.", path, at, details);
        }

        return removed > 0
            ? Finding("authorized_keys", "host.ssh_keys_changed", Severity.Medium,
                $"SSH keys: {LinuxText.Count(removed, "key was", "keys were")} removed from the keys that can log in as {account}.", path, at, details)
            : Finding("authorized_keys", "host.ssh_keys_changed", Severity.Medium,
                $"SSH keys: the key file of {account} changed (options or comments; no key was added).", path, at, details);
    }

    /// <summary>
    /// The findings an account-file comparison yields: an account that appears, and one
    /// whose id changes into 0, which is root's id.
    /// </summary>
    /// <param name="before">The accounts then, name to id.</param>
    /// <param name="after">The accounts now, name to id.</param>
    /// <param name="at">The moment the snapshot is taken.</param>
    public static IReadOnlyList<LinuxFinding> CompareAccounts(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var findings = new List<LinuxFinding>();
        foreach (var (name, id) in after.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            var account = LinuxText.Account(name);
            // An account missing from before is reported as new, whatever its id, including a new
            // account with id 0.
            if (!before.TryGetValue(name, out var old))
            {
                findings.Add(LinuxLogRules.NewUserFinding(account, id, at) with { Origin = "scan" });
            }
            else if (id == "0" && old != "0")
            {
                findings.Add(new LinuxFinding("uid_zero", "host.account_change", Severity.Critical,
                    $"Accounts: the user id of {account} was changed to 0, which gives it full control of this host.", account, at));
            }
        }

        return findings;
    }

    /// <summary>
    /// The findings a compared set of privileged groups yields: a finding per account a
    /// group gains after the snapshot.
    /// </summary>
    /// <param name="before">The privileged groups then, name to members.</param>
    /// <param name="after">The privileged groups now, name to members.</param>
    /// <param name="at">The moment the snapshot is taken.</param>
    public static IReadOnlyList<LinuxFinding> CompareMembers(IReadOnlyDictionary<string, List<string>> before,
        IReadOnlyDictionary<string, List<string>> after, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        var findings = new List<LinuxFinding>();
        foreach (var (group, members) in after.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
        {
            // A group absent from the earlier snapshot counts as empty, so all its current members
            // are reported.
            var old = before.TryGetValue(group, out var previous) ? previous : [];
            // Only gained members are reported; members who left the group yield nothing.
            foreach (var member in members.Except(old, StringComparer.Ordinal))
            {
                findings.Add(LinuxLogRules.GroupAddFinding(LinuxText.Account(member), LinuxText.Account(group), at));
            }
        }

        return findings;
    }

    /// <summary>
    /// The findings a check of the loaded kernel modules yields: a finding per module
    /// seen for the first time once the boot grace is over.
    /// </summary>
    /// <param name="seen">A set of module names already noted, updated in place.</param>
    /// <param name="loaded">The module names the kernel holds.</param>
    /// <param name="uptime">The time this host has been up.</param>
    /// <param name="at">The moment the check happened.</param>
    public static IReadOnlyList<LinuxFinding> CompareModules(ISet<string> seen, IEnumerable<string> loaded, TimeSpan uptime, DateTimeOffset at)
    {
        ArgumentNullException.ThrowIfNull(seen);
        ArgumentNullException.ThrowIfNull(loaded);
        var findings = new List<LinuxFinding>();
        foreach (var name in loaded)
        {
            // Add runs first, so a module loaded during the boot grace is still noted as seen and
            // is never reported later.
            if (!seen.Add(name) || uptime < LinuxLogRules.BootGrace)
            {
                continue;
            }

            var shown = LinuxText.Name(name);
            findings.Add(LinuxLogRules.ModuleFinding(shown, $"Kernel: the module {shown} was loaded after start-up.", at) with { Origin = "proc" });
        }

        return findings;
    }

    /// <summary>The distinct module names at the start of the lines of a kernel module listing.</summary>
    public static IReadOnlyList<string> ParseModules(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Only the first word of each line is taken, and it must be 1 to 64 ASCII letters, digits,
        // dashes or underscores; blank lines and other first words drop out.
        return text.Split('\n').Select(static line => line.Split(' ', 2)[0].Trim())
            .Where(static name => name.Length > 0 && name.Length <= 64 && name.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The time a host has been up, from a proc uptime reading.</summary>
    public static TimeSpan? ParseUptime(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Invariant culture keeps the decimal point a dot whatever the host's locale; a negative,
        // NaN or infinite reading yields null.
        return double.TryParse(text.Split(' ', 2)[0].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var up) && double.IsFinite(up) && up >= 0
            ? TimeSpan.FromSeconds(Math.Min(up, TimeSpan.MaxValue.TotalSeconds - 1))
            : (TimeSpan?)null;
    }

    private static LinuxFinding Finding(string rule, string category, Severity severity, string summary, string subject, DateTimeOffset at,
        IReadOnlyDictionary<string, object>? evidence = null)
        => new(rule, category, severity, summary, subject, at) { Origin = "scan", Evidence = evidence };
}

/// <summary>
/// One watched file a snapshot holds: its SHA-256 text form, its length, its link target
/// and, for a key file, its keys.
/// </summary>
public sealed class WatchedFile
{
    public string Sha256 { get; set; } = "";

    public long Size { get; set; }

    public string? Link { get; set; }

    public List<string>? Keys { get; set; }

    /// <summary>How many libraries a preload file names, or null for anything else.</summary>
    public int? Entries { get; set; }
}

/// <summary>
/// The files the agent keeps for Linux: the watched files of each directory set, the
/// accounts, the users in the groups that hold power over the host, the listening
/// addresses and the loaded kernel modules, as of a check's snapshot.
/// </summary>
public sealed class LinuxBaseline
{
    /// <summary>The watched files, keyed by directory set, then by path.</summary>
    public Dictionary<string, Dictionary<string, WatchedFile>> Files { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The accounts, keyed by account name, each to its user id.</summary>
    public Dictionary<string, string>? Users { get; set; }

    /// <summary>The users in the groups that hold power, keyed by group name.</summary>
    public Dictionary<string, List<string>>? PrivilegedMembers { get; set; }

    /// <summary>The addresses that listen, as address, a colon and the port.</summary>
    public List<string>? Listeners { get; set; }

    /// <summary>The names of the kernel modules loaded at this check.</summary>
    public List<string>? Modules { get; set; }
}

/// <summary>
/// One account a check of the accounts and groups reads from their files, by the files'
/// own names: its name, its user id as the file writes it, and its home folder.
/// </summary>
/// <param name="Name">The account's name, as passwd writes it.</param>
/// <param name="Uid">The account's user id, as passwd writes it.</param>
/// <param name="Home">The account's home folder, as passwd writes it.</param>
public sealed record LinuxAccount(string Name, string Uid, string Home);
