namespace LansaVio.Platform.Linux;

using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>Live protection of the sentinel-host paths, on its own lightweight core.</summary>
/// <remarks>
/// <para><b>The directory set is fixed and short — the whole point.</b> There is no system-wide recursive watcher
/// anywhere in the platform; <see cref="Directories" /> names the exact directories a persistence change lands in
/// (<c>/etc/cron.daily</c>, <c>/etc/systemd/system</c>, ...), plus <c>/root/.ssh</c> and the <c>.ssh</c> directory of
/// every account's home, watched individually. <c>FileSystemWatcher</c> on Linux is inotify; a lost watch is reported
/// through <see cref="Note" />.</para>
/// <para>Every <c>Changed</c>/<c>Created</c>/<c>Renamed</c> event marks the watch dirty and captures the changed
/// file's body.</para>
/// </remarks>
public sealed class LinuxFileWatch : IDisposable
{
    /// <summary>The known-good baseline: the exact directories whose runtime scripts a change can land in.</summary>
    static readonly string[] Directories =
    [
        "/etc", "/etc/cron.d", "/etc/cron.hourly", "/etc/cron.daily", "/etc/cron.weekly", "/etc/cron.monthly",
        "/var/spool/cron", "/var/spool/cron/crontabs", "/var/spool/cron/tabs", "/etc/systemd/system",
        "/etc/sudoers.d", "/etc/ssh", "/etc/ssh/sshd_config.d", "/etc/pam.d", "/etc/profile.d", "/etc/init.d",
        "/etc/update-motd.d", "/etc/udev/rules.d", "/etc/xdg/autostart",
    ];

    readonly LinuxSourceSettings settings;
    readonly LinuxFileScan scanner;
    readonly bool watchers;
    readonly object gate = new();
    readonly Dictionary<string, FileSystemWatcher> watching = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, CapturedChange> captured = new(StringComparer.Ordinal);
    int dirty;
    long events;

    /// <summary>The largest number of captured file bodies that may be held at once; the rest wait for the baseline.</summary>
    public const int MaxCaptured = 512;

    /// <summary>Initializes a new instance of the <see cref="LinuxFileWatch" /> class.</summary>
    /// <param name="settings">The host prefix mapping.</param>
    /// <param name="scanner">The bounded scanner the captures are made with.</param>
    /// <param name="watchers"><see langword="false" /> in tests that drive the core directly.</param>
    public LinuxFileWatch(LinuxSourceSettings settings, LinuxFileScan scanner, bool watchers = true)
    {
        ArgumentNullException.ThrowIfNull(settings); ArgumentNullException.ThrowIfNull(scanner);
        this.settings = settings; this.scanner = scanner; this.watchers = watchers;
    }

    /// <summary>Gets a note about a watch that could not be established — surfaced as an audit detection.</summary>
    public string? Note { get; private set; }

    /// <summary>Gets how many directories are being watched now.</summary>
    public int Watching { get { lock (gate) return watching.Count; } }

    /// <summary>Gets the total number of watcher events, for the watch summary.</summary>
    public long Events => Interlocked.Read(ref events);

    /// <summary>Gets whether a watcher event has been pushed since the last time it was taken.</summary>
    public bool TakeDirty() => Interlocked.Exchange(ref dirty, 0) == 1;

    /// <summary>Drains everything captured so far, original bytes attached, for the autopsy write.</summary>
    public IReadOnlyList<CapturedChange> Drain()
    {
        var taken = new List<CapturedChange>();
        // Keys are snapshotted in ordinal order, so a drain comes out in a stable order. TryRemove
        // skips an entry that Forget removed mid-drain.
        foreach (var key in captured.Keys.Order(StringComparer.Ordinal).ToList())
            if (captured.TryRemove(key, out var change)) taken.Add(change);
        return taken;
    }

    /// <summary>Maps a Linux path to the file set it belongs to, or <see langword="null" /> when it is none.</summary>
    public static string? SetOf(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        var name = linuxPath[(linuxPath.LastIndexOf('/') + 1)..];
        // Editor backups, swap files, dotfiles and package-manager leftovers (.dpkg-*, .rpmnew,
        // .rpmsave) get no set, so such writes never mark the watch dirty or take a capture slot.
        if (name.Length == 0 || name[0] == '.' || name.EndsWith('~') || name.EndsWith(".swp", StringComparison.Ordinal) ||
            name.EndsWith(".tmp", StringComparison.Ordinal) || name.Contains(".dpkg-", StringComparison.Ordinal) ||
            name.EndsWith(".rpmnew", StringComparison.Ordinal) || name.EndsWith(".rpmsave", StringComparison.Ordinal)) return null;
        // Checked before the path switch: authorized_keys can sit under any home, so it is matched
        // by suffix and not by a fixed directory.
        if (linuxPath.EndsWith("/.ssh/authorized_keys", StringComparison.Ordinal) || linuxPath.EndsWith("/.ssh/authorized_keys2", StringComparison.Ordinal)) return "ssh_keys";
        return linuxPath switch
        {
            "/etc/crontab" or "/etc/anacrontab" => "cron",
            "/etc/sudoers" => "sudoers",
            "/etc/ld.so.preload" => "preload",
            "/etc/ssh/sshd_config" => "sshd_config",
            "/etc/profile" or "/etc/rc.local" or "/etc/bash.bashrc" or "/etc/environment" => "startup",
            _ when Under(linuxPath, "/etc/cron.d", "/etc/cron.hourly", "/etc/cron.daily", "/etc/cron.weekly", "/etc/cron.monthly") || linuxPath.StartsWith("/var/spool/cron/", StringComparison.Ordinal) => "cron",
            _ when linuxPath.StartsWith("/etc/systemd/system/", StringComparison.Ordinal) => name.EndsWith(".service", StringComparison.Ordinal) || name.EndsWith(".timer", StringComparison.Ordinal) || name.EndsWith(".socket", StringComparison.Ordinal) || name.EndsWith(".path", StringComparison.Ordinal) || name.EndsWith(".conf", StringComparison.Ordinal) ? "systemd" : null,
            _ when Under(linuxPath, "/etc/sudoers.d") => "sudoers",
            _ when Under(linuxPath, "/etc/ssh/sshd_config.d") => "sshd_config",
            _ when Under(linuxPath, "/etc/pam.d") => "pam",
            _ when Under(linuxPath, "/etc/profile.d", "/etc/init.d", "/etc/update-motd.d", "/etc/udev/rules.d", "/etc/xdg/autostart") => "startup",
            _ => null,
        };
    }

    /// <summary>Watches the host directories the fixed set needs, and any new home directory an account has.</summary>
    /// <param name="accounts">The accounts the home directories come from.</param>
    public void Refresh(IEnumerable<LinuxAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        if (!watchers) return;
        // Only systemd/system and /var/spool/cron are recursive, so unit drop-in directories and
        // the crontabs/tabs subdirectories are covered. Every other directory is watched one level
        // deep.
        var desired = new List<(string Path, bool Recursive)>(Directories.Select(path => (path, path is "/etc/systemd/system" or "/var/spool/cron")));
        desired.Add(("/root/.ssh", false));
        // A home of "/" or a relative home is skipped, so no watch lands on "//.ssh" or a path
        // relative to the working directory. A trailing slash is trimmed first, so "/home/a/"
        // gives "/home/a/.ssh".
        desired.AddRange(accounts.Where(account => account.Home.StartsWith('/') && account.Home.Length > 1).Select(account => (account.Home.TrimEnd('/') + "/.ssh", false)));
        lock (gate)
        {
            foreach (var (linuxDirectory, recursive) in desired)
            {
                if (watching.TryGetValue(linuxDirectory, out var existing))
                {
                    // A watched directory that has gone is dropped, so a Refresh after it is
                    // recreated watches it again.
                    if (Directory.Exists(existing.Path)) continue;
                    existing.Dispose();
                    watching.Remove(linuxDirectory);
                }
                // No more than 256 directories are watched at once.
                if (watching.Count >= 256) continue;
                var hostDirectory = settings.HostPath(linuxDirectory);
                try
                {
                    // A directory that does not exist yet is skipped without a note. A later
                    // Refresh picks it up once it appears.
                    if (!Directory.Exists(hostDirectory)) continue;
                    var watcher = new FileSystemWatcher(hostDirectory)
                    {
                        IncludeSubdirectories = recursive,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    };
                    watcher.Created += (_, change) => Observe(ToLinux(linuxDirectory, hostDirectory, change.FullPath));
                    watcher.Changed += (_, change) => Observe(ToLinux(linuxDirectory, hostDirectory, change.FullPath));
                    // A rename drops any capture held under the old name before capturing the new
                    // one, so one file cannot be held under two paths.
                    watcher.Renamed += (_, change) => { Forget(ToLinux(linuxDirectory, hostDirectory, change.OldFullPath)); Observe(ToLinux(linuxDirectory, hostDirectory, change.FullPath)); };
                    // Only the last failure is kept, because each error overwrites Note.
                    watcher.Error += (_, error) => Note = "the change watch lost events: " + error.GetException().Message;
                    watcher.EnableRaisingEvents = true;
                    watching[linuxDirectory] = watcher;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException) { Note = $"could not watch {linuxDirectory}: {ex.Message}"; }
            }
        }
    }

    /// <summary>Captures one changed path's body while it is still there, so an immediate overwrite cannot erase the original.</summary>
    public void Observe(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        Interlocked.Increment(ref events);
        var set = SetOf(linuxPath);
        if (set is null) return;
        // Dirty is raised before the capture is tried, so a change is still reported when the file
        // has already gone or cannot be read.
        Interlocked.Exchange(ref dirty, 1);
        try
        {
            var file = scanner.Capture(set, linuxPath);
            // Once the store holds MaxCaptured bodies, new paths are dropped, but a path already
            // held can still be refreshed with its latest body.
            if (file is not null && (captured.Count < MaxCaptured || captured.ContainsKey(linuxPath))) captured[linuxPath] = new CapturedChange(set, linuxPath, file, DateTimeOffset.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Releases one path, so a path that legitimately changed again is captured again.</summary>
    public void Forget(string linuxPath) => captured.TryRemove(linuxPath, out _);

    static string ToLinux(string linuxDirectory, string hostDirectory, string hostPath)
    {
        // Separators are normalized to '/', so the Linux path keeps forward slashes whatever the
        // host uses.
        var relative = Path.GetRelativePath(hostDirectory, hostPath).Replace('\\', '/');
        return linuxDirectory.TrimEnd('/') + "/" + relative;
    }

    /// <summary>
    /// True only for a direct child: "/etc/pam.d/sshd" passes, but "/etc/pam.d/x/y" fails because
    /// another '/' follows the directory prefix.
    /// </summary>
    static bool Under(string path, params string[] directories) => directories.Any(directory => path.StartsWith(directory + "/", StringComparison.Ordinal) && path.IndexOf('/', directory.Length + 1) < 0);

    /// <summary>
    /// Disposing under the gate keeps Refresh from adding a watcher while the set is being torn
    /// down.
    /// </summary>
    public void Dispose() { lock (gate) { foreach (var watcher in watching.Values) watcher.Dispose(); watching.Clear(); } }
}
