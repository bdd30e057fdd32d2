using System.Security.Cryptography;
using System.Text;

namespace LansaVio.Platform.Linux;

/// <summary>
/// The file-backed persistence points the Linux platform watches: systemd units, cron, SSH keys, sudoers, preload,
/// the SSH daemon's configuration, startup scripts, PAM and web roots. Each scan captures them with their digests.
/// </summary>
public sealed class LinuxFileScan(LinuxSourceSettings settings)
{
    private readonly LinuxSourceSettings settings = settings ?? throw new ArgumentNullException(nameof(settings));

    /// <summary>Every set name, in scan order.</summary>
    public static IReadOnlyList<string> Sets { get; } = [Systemd, Cron, SshKeys, Sudoers, Preload, SshdConfig, Startup, Pam, Web];

    /// <summary>Unit files and their drop-ins.</summary>
    public const string Systemd = "systemd";
    public const string Cron = "cron";
    /// <summary>What authenticates a direct login.</summary>
    public const string SshKeys = "ssh_keys";
    public const string Sudoers = "sudoers";
    /// <summary>Read by every program before its own code; the cheapest whole-system persistence that exists.</summary>
    public const string Preload = "preload";

    /// <summary>The SSH daemon's configuration and its drop-ins.</summary>
    public const string SshdConfig = "sshd_config";

    /// <summary>Shell profiles, init scripts, autostart entries and user units.</summary>
    public const string Startup = "startup";
    /// <summary>The pluggable authentication modules' configuration.</summary>
    public const string Pam = "pam";

    /// <summary>
    /// Site files under the usual web roots; an edit there changes what the server runs.
    /// </summary>
    public const string Web = "web";

    /// <summary>Most site files recorded in one scan.</summary>
    public const int MaxWebFiles = 20000;
    public const int MaxWebEntries = 200000;

    /// <summary>Most files recorded per set.</summary>
    public const int MaxFilesPerSet = 4096;

    /// <summary>Bytes hashed per file; past that the true size is hashed in as well.</summary>
    public const int MaxHashBytes = 1048576;

    /// <summary> /etc/passwd accounts read</summary>
    public const int MaxAccounts = 4096;

    /// <summary>Every path that could not be read in the last scan.</summary>
    public SortedSet<string> Unreadable { get; } = new(StringComparer.Ordinal);

    /// <summary>The sets a cap cut short; any path those sets hold is not the whole set any more.</summary>
    public SortedSet<string> Truncated { get; } = new(StringComparer.Ordinal);

    /// <summary>Every account <c>/etc/passwd</c> names, with its home directory.</summary>
    public IReadOnlyList<LinuxAccount> Accounts()
    {
        string? text = this.ReadText("/etc/passwd");
        List<LinuxAccount> accounts = [];
        if (text == null)
        {
            return accounts;
        }

        // 'name:password:uid:gid:gecos:home:shell' is the entire format.
        foreach (string line in text.Split('\n'))
        {
            string[] fields = line.Trim().Split(':');
            // Lines with fewer than seven fields and commented lines are dropped, and past
            // MaxAccounts the rest of the file is read but ignored.
            if (fields.Length >= 7 && fields[0].Length > 0 && !fields[0].StartsWith('#') && accounts.Count < MaxAccounts)
            {
                // Keeps name, UID and home; password, GID, GECOS and shell are not kept.
                accounts.Add(new(fields[0], fields[2], fields[5]));
            }
        }

        return accounts;
    }

    /// <summary>Members of each privileged group in <c>/etc/group</c>.</summary>
    public Dictionary<string, List<string>>? PrivilegedMembers()
    {
        string? text = this.ReadText("/etc/group");
        // Null, unlike an empty dictionary, tells that the group file could not be read at all.
        if (text == null)
        {
            return null;
        }

        Dictionary<string, List<string>> members = new(StringComparer.Ordinal);
        foreach (string line in text.Split('\n'))
        {
            string[] fields = line.Trim().Split(':');
            if (fields.Length >= 4 && LinuxLogRules.PrivilegedGroups.Contains(fields[0]))
            {
                // A group listed twice keeps only its last line's members.
                members[fields[0]] = fields[3].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(MaxFilesPerSet).ToList();
            }
        }

        return members;
    }

    /// <summary>Captures every watched set now.</summary>
    public Dictionary<string, Dictionary<string, WatchedFile>> Scan(IReadOnlyList<LinuxAccount> accounts)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        this.Unreadable.Clear();
        this.Truncated.Clear();
        this.webEntriesLeft = MaxWebEntries;
        Dictionary<string, Dictionary<string, WatchedFile>> sets = new(StringComparer.Ordinal);
        foreach (string name in Sets)
        {
            sets[name] = new(StringComparer.Ordinal);
        }

        HashSet<string> seenUnits = new(StringComparer.Ordinal);
        foreach (string directory in SystemdDirectories)
        {
            // Resolving first makes two directories that are one place on disk count once; /lib is
            // often a link to /usr/lib.
            if (seenUnits.Add(this.Resolve(directory)))
            {
                // A symlinked directory is listed along with everything behind it, so the same unit arrives twice under two names.
                this.Walk(Systemd, directory, 2, sets[Systemd], IsSystemdEntry);
            }
        }

        foreach (string path in CronFiles)
        {
            this.AddFile(Cron, path, sets[Cron]);
        }

        foreach (string directory in CronDirectories)
        {
            this.Walk(Cron, directory, 0, sets[Cron], _ => true);
        }

        // Per-user crontabs, one level down.
        this.Walk(Cron, "/var/spool/cron", 1, sets[Cron], _ => true);
        foreach (string directory in LinuxFileRules.AtSpools)
        {
            this.Walk(Cron, directory, 0, sets[Cron], _ => true);
        }

        // Where authentication keys live.
        SortedSet<string> keyFiles = new(StringComparer.Ordinal) { "/root/.ssh/authorized_keys", "/root/.ssh/authorized_keys2" };
        SortedSet<string> homes = new(StringComparer.Ordinal) { "/root" };
        foreach (LinuxAccount account in accounts)
        {
            // Homes of "/", "/nonexistent" and "/dev/null" and relative homes are skipped; any
            // other home still gets its key files checked even if it is not an account home.
            if (account.Home.StartsWith('/') && account.Home.Length > 1 && account.Home is not "/nonexistent" and not "/dev/null")
            {
                string home = account.Home.TrimEnd('/');
                keyFiles.Add(home + "/.ssh/authorized_keys");
                keyFiles.Add(home + "/.ssh/authorized_keys2");
                // Per-account startup files are only looked for under the usual account locations,
                // which keeps service accounts with odd homes out of the startup walk.
                if (IsAccountHome(home))
                {
                    homes.Add(home);
                }
            }
        }

        foreach (string path in keyFiles)
        {
            this.AddFile(SshKeys, path, sets[SshKeys]);
        }

        this.AddFile(Sudoers, "/etc/sudoers", sets[Sudoers]);
        this.Walk(Sudoers, "/etc/sudoers.d", 0, sets[Sudoers], _ => true);
        this.AddFile(Preload, "/etc/ld.so.preload", sets[Preload]);
        this.AddFile(SshdConfig, "/etc/ssh/sshd_config", sets[SshdConfig]);
        this.Walk(SshdConfig, "/etc/ssh/sshd_config.d", 0, sets[SshdConfig], _ => true);

        // Startup files and directories, system-wide and per account.
        foreach (string path in StartupFiles)
        {
            // Many of these files are absent on a given host, so a missing one is not chased up
            // its parents.
            this.AddFile(Startup, path, sets[Startup], quiet: true);
        }

        foreach (string directory in StartupDirectories)
        {
            this.Walk(Startup, directory, 0, sets[Startup], _ => true);
        }

        foreach (string home in homes)
        {
            foreach (string name in AccountStartupFiles)
            {
                this.AddFile(Startup, home + "/" + name, sets[Startup], quiet: true);
            }

            this.Walk(Startup, home + "/.config/autostart", 0, sets[Startup], _ => true);
            this.Walk(Startup, home + "/.config/systemd/user", 1, sets[Startup], IsSystemdEntry);
        }

        this.Walk(Pam, "/etc/pam.d", 0, sets[Pam], _ => true);
        foreach (string directory in WebRoots)
        {
            this.Walk(Web, directory, 6, sets[Web], IsWebWatched);
        }

        return sets;
    }

    private static bool IsSystemdEntry(string linuxPath)
    {
        string name = linuxPath[(linuxPath.LastIndexOf('/') + 1)..];
        string parent = Parent(linuxPath);
        // Inside a drop-in directory ending in ".d", only ".conf" files count; elsewhere a unit is
        // known by its suffix.
        if (parent[(parent.LastIndexOf('/') + 1)..].EndsWith(".d", StringComparison.Ordinal))
        {
            return name.EndsWith(".conf", StringComparison.Ordinal);
        }

        return UnitSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal));
    }

    private void Walk(string set, string linuxDirectory, int depth, Dictionary<string, WatchedFile> into,
        Func<string, bool> include)
    {
        string native = this.settings.HostPath(linuxDirectory);
        List<string> entries;
        try
        {
            if (!Directory.Exists(native))
            {
                return;
            }

            entries = Directory.EnumerateFileSystemEntries(native).OrderBy(item => item, StringComparer.Ordinal).ToList();
        }
        catch (UnauthorizedAccessException)
        {
            this.Unreadable.Add(linuxDirectory);
            return;
        }
        catch (IOException)
        {
            return;
        }

        foreach (string entry in entries)
        {
            // Every entry counts, not just the ones recorded, so a huge site directory has to stop.
            if (set == Web && --this.webEntriesLeft < 0)
            {
                this.Truncated.Add(Web);
                return;
            }

            string child = linuxDirectory.TrimEnd('/') + "/" + Path.GetFileName(entry);

            // A real directory is descended into; a symlink to one is recorded like a file.
            DirectoryInfo info = new(entry);
            // A directory symlink is not followed, so a link cannot lead the walk outside the root
            // or round a loop; a missing or dangling entry falls to the file branch.
            if (info.Exists && info.LinkTarget == null)
            {
                if (depth > 0)
                {
                    this.Walk(set, child, depth - 1, into, include);
                }
            }
            else if (include(child))
            {
                this.AddFile(set, child, into);
            }
        }
    }

    /// <summary>Where accounts live on UNIX systems.</summary>
    public static bool IsAccountHome(string home)
    {
        ArgumentNullException.ThrowIfNull(home);
        return home == "/root" || home == "/var/www" || home.StartsWith("/home/", StringComparison.Ordinal)
            || home.StartsWith("/var/lib/", StringComparison.Ordinal) || home.StartsWith("/srv/", StringComparison.Ordinal)
            || home.StartsWith("/opt/", StringComparison.Ordinal);
    }

    /// <summary>A configuration file a web server or runtime reads from the site directory, whatever its extension.</summary>
    public static bool IsWebConfig(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        string name = linuxPath[(linuxPath.LastIndexOf('/') + 1)..];
        return WebConfigNames.Any(item => name.Equals(item, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A site file worth recording: anything that runs, any server configuration, or anything that is neither static content nor in a busy directory.</summary>
    public static bool IsWebWatched(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        if (IsWebScript(linuxPath) || IsWebConfig(linuxPath))
        {
            return true;
        }

        // Static content and busy directories are matched case-insensitively and anywhere in the
        // path, so "/cache/" at any depth excludes a file unless it runs or configures the server.
        if (WebStaticSuffixes.Any(suffix => linuxPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            || WebBusyDirectories.Any(directory => linuxPath.Contains(directory, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    /// <summary>A file the page runs.</summary>
    public static bool IsWebScript(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        return WebScriptSuffixes.Any(suffix => linuxPath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Captures one file now, or null when it is missing or cannot be read.
    /// </summary>
    public WatchedFile? Capture(string set, string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(linuxPath);
        Dictionary<string, WatchedFile> holder = new(StringComparer.Ordinal);
        this.AddFile(set, linuxPath, holder, quiet: true);
        // Capture never touches Unreadable for a missing file, but an unreadable one is still
        // added to it.
        return holder.TryGetValue(linuxPath, out WatchedFile? captured) ? captured : null;
    }

    private void AddFile(string set, string linuxPath, Dictionary<string, WatchedFile> into, bool quiet = false)
    {
        // Reaching the cap marks the set as cut short on every later attempt, while the files
        // already recorded stay.
        if (into.Count >= (set == Web ? MaxWebFiles : MaxFilesPerSet))
        {
            this.Truncated.Add(set);
            return;
        }

        string native = this.settings.HostPath(linuxPath);
        try
        {
            // LinkTarget tells a symlink from a file without following the link to wherever it points.
            FileInfo top = new(native);
            string? link = top.LinkTarget;
            if (link == null && !top.Exists)
            {
                if (!quiet)
                {
                    this.NoteHidden(linuxPath);
                }

                return;
            }

            if (set == Web)
            {
                // Site files are recorded without reading them, so at most MaxWebFiles paths cost
                // no content reads; their change shows only through presence and link.
                into[linuxPath] = new() { Sha256 = "", Size = 0, Link = link };
                return;
            }

            // Indirection carrying on until it stops being a symlink.
            FileInfo? target = link == null ? top : top.ResolveLinkTarget(returnFinalTarget: true) as FileInfo;
            (byte[] content, long size) = target is { Exists: true } ? ReadBounded(target) : ([], 0);
            into[linuxPath] = Describe(set, content, size, link);
        }
        catch (UnauthorizedAccessException)
        {
            this.Unreadable.Add(linuxPath);
        }
        catch (IOException)
        {
            // Removed between the scan and the read.
        }
    }

    private void NoteHidden(string linuxPath)
    {
        // Walks up to the nearest parent that exists and stops there, so only the directory that
        // actually hid the file is noted.
        for (string parent = Parent(linuxPath); parent != "/"; parent = Parent(parent))
        {
            string native = this.settings.HostPath(parent);
            if (Directory.Exists(native))
            {
                try
                {
                    // Used for nothing but its failure to be read.
                    using IEnumerator<string> probe = Directory.EnumerateFileSystemEntries(native).GetEnumerator();
                    // Listing the first entry is enough to raise the access error on a directory
                    // that can be seen but not read.
                    probe.MoveNext();
                }
                catch (UnauthorizedAccessException)
                {
                    this.Unreadable.Add(parent);
                }
                catch (IOException)
                {
                }

                return;
            }
        }
    }

    /// <summary>
    /// The whole file when it fits under the cap and the first part of it when it does not, with the true size returned either way.
    /// </summary>
    private static (byte[] Content, long Size) ReadBounded(FileInfo file)
    {
        long size = file.Length;
        // Files that report zero length, such as many under /proc, give empty content and size
        // zero rather than a read.
        if (size <= 0)
        {
            return ([], 0);
        }

        // The cast is safe because the length is capped at MaxHashBytes before it; a 5 MB file
        // gives a 1048576-byte buffer and a returned size of 5000000.
        byte[] content = new byte[(int)Math.Min(size, MaxHashBytes)];
        using FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.None);
        int filled = 0;
        while (filled < content.Length)
        {
            int read = stream.Read(content, filled, content.Length - filled);
            // A file that shrank after its length was taken ends the loop early, and only the
            // bytes actually read are returned.
            if (read <= 0)
            {
                break;
            }

            filled += read;
        }

        return (filled == content.Length ? content : content[..filled], size);
    }

    private static WatchedFile Describe(string set, byte[] content, long size, string? link)
    {
        using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hasher.AppendData(content);
        // Hashing the true size only when it passed the cap keeps a small file's digest equal to a
        // plain SHA-256 of it, while growth past 1 MiB still changes a capped file's digest.
        if (size > content.Length)
        {
            hasher.AppendData(Encoding.ASCII.GetBytes("size:" + size.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        WatchedFile result = new() { Sha256 = Convert.ToHexStringLower(hasher.GetHashAndReset()), Size = size, Link = link };
        if (set == SshKeys)
        {
            result.Keys = KeyHashes(Encoding.UTF8.GetString(content));
        }
        else if (set == Preload)
        {
            result.Entries = Encoding.UTF8.GetString(content).Split('\n').Select(line => line.Trim()).Count(line => line.Length > 0 && !line.StartsWith('#'));
        }

        return result;
    }

    /// <summary>Each key's data field, hashed and shortened, distinct and sorted.</summary>
    public static List<string> KeyHashes(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        SortedSet<string> hashes = new(StringComparer.Ordinal);
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            string[] tokens = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // The token after the key type is the key data, so options before it and the comment
            // after it do not change the hash; a line with no known type is hashed whole.
            int at = Array.FindIndex(tokens, token => KeyTypePrefixes.Any(prefix => token.StartsWith(prefix, StringComparison.Ordinal)));
            string key = at >= 0 && at + 1 < tokens.Length ? tokens[at + 1] : line;
            // Sixteen hex digits keep the first 8 bytes of the digest.
            hashes.Add(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16));
        }

        return [.. hashes];
    }

    private string? ReadText(string linuxPath)
    {
        string native = this.settings.HostPath(linuxPath);
        try
        {
            FileInfo file = new(native);
            return file.Exists ? Encoding.UTF8.GetString(ReadBounded(file).Content) : null;
        }
        catch (UnauthorizedAccessException)
        {
            this.Unreadable.Add(linuxPath);
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// A path with every symlink resolved, reading the links through the host path mapping.
    /// <para><code>realpath</code>, with at most 16 link expansions so a link loop cannot hang the scan.</para>
    /// </summary>
    public string Resolve(string linuxPath)
    {
        ArgumentNullException.ThrowIfNull(linuxPath);
        List<string> pending = [.. linuxPath.Split('/', StringSplitOptions.RemoveEmptyEntries)];
        List<string> stack = [];
        int expansions = 0;
        for (int i = 0; i < pending.Count; i++)
        {
            string part = pending[i];
            if (part == ".")
            {
                continue;
            }

            if (part == "..")
            {
                // Going above the root stays at the root, as the kernel does.
                if (stack.Count > 0)
                {
                    stack.RemoveAt(stack.Count - 1);
                }

                continue;
            }

            string soFar = "/" + string.Join('/', stack.Append(part));
            string? link = null;
            try
            {
                link = new DirectoryInfo(this.settings.HostPath(soFar)).LinkTarget;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }

            // After 16 expansions every further link is kept as a plain name, so a loop ends with
            // a partly resolved path rather than hanging.
            if (link == null || ++expansions > 16)
            {
                stack.Add(part);
                continue;
            }

            // An absolute link target restarts from the root; a relative one carries on from the
            // link's own directory, which is the stack as it stands.
            if (link.StartsWith('/'))
            {
                stack.Clear();
            }

            // The rest carries on from where the link points.
            pending.InsertRange(i + 1, link.Split('/', StringSplitOptions.RemoveEmptyEntries));
        }

        return "/" + string.Join('/', stack);
    }

    private static string Parent(string linuxPath)
    {
        int at = linuxPath.LastIndexOf('/');
        // A path with no slash or only a leading one has the root as its parent.
        return at > 0 ? linuxPath[..at] : "/";
    }

    private static readonly string[] SystemdDirectories = ["/etc/systemd/system", "/lib/systemd/system", "/usr/lib/systemd/system"];
    private static readonly string[] UnitSuffixes = [".service", ".timer", ".socket", ".path"];
    private static readonly string[] CronFiles = ["/etc/crontab", "/etc/anacrontab"];
    private static readonly string[] CronDirectories = ["/etc/cron.d", "/etc/cron.hourly", "/etc/cron.daily", "/etc/cron.weekly", "/etc/cron.monthly"];
    private static readonly string[] StartupFiles = ["/etc/rc.local", "/etc/profile", "/etc/bash.bashrc", "/etc/bash.bash_logout",
        "/etc/zsh/zshrc", "/etc/zsh/zprofile", "/etc/zsh/zshenv", "/etc/environment"];
    private static readonly string[] StartupDirectories = ["/etc/init.d", "/etc/profile.d", "/etc/xdg/autostart",
        "/etc/update-motd.d", "/etc/apt/apt.conf.d", "/etc/udev/rules.d", "/etc/modules-load.d", "/etc/NetworkManager/dispatcher.d", "/etc/X11/Xsession.d"];
    private static readonly string[] AccountStartupFiles = [".bashrc", ".bash_profile", ".bash_login", ".bash_logout", ".profile",
        ".zshrc", ".zprofile", ".zshenv", ".zlogin", ".xprofile", ".xsessionrc"];
    private static readonly string[] WebRoots = ["/var/www", "/usr/share/nginx/html", "/srv/www", "/srv/http"];

    private static readonly string[] WebScriptSuffixes = [".php", ".phtml", ".php3", ".php4", ".php5", ".php7", ".phar",
        ".jsp", ".jspx", ".asp", ".aspx", ".ashx", ".asmx", ".cgi", ".pl", ".py", ".sh", ".war"];
    private static readonly string[] WebConfigNames = [".htaccess", ".htpasswd", ".user.ini", "web.config", "php.ini"];
    private static readonly string[] WebStaticSuffixes = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".avif", ".svg", ".ico",
        ".bmp", ".tif", ".tiff", ".css", ".js", ".mjs", ".map", ".woff", ".woff2", ".ttf", ".otf", ".eot", ".mp3", ".mp4",
        ".m4a", ".m4v", ".webm", ".ogg", ".wav", ".mov", ".log", ".lock"];
    private static readonly string[] WebBusyDirectories = ["/.git/", "/node_modules/", "/cache/", "/.cache/", "/tmp/", "/temp/", "/sessions/", "/logs/", "/log/"];
    private static readonly string[] KeyTypePrefixes = ["ssh-", "ecdsa-sha2-", "sk-ssh-", "sk-ecdsa-"];

    private int webEntriesLeft;
}

/// <summary>One change in one set, in the unified shape every set reports.</summary>
public sealed record CapturedChange(string Set, string Path, WatchedFile File, DateTimeOffset At);
