using System.Collections.Concurrent;
using LansaVio.Core.Model;
using LansaVio.Core.Network;
using LansaVio.Platform.Windows;

namespace LansaVio.Agent;

/// <summary>
/// Watches the connections the machine opens and hands them to the beacon detector, which looks for a program that keeps
/// calling the same address at a steady period.
///
/// Connections come either from the kernel probe (<see cref="Observe"/>) or, where that does not carry them, from a poll of
/// the established connections (<see cref="Poll"/>). The program behind a connection is read once per process id. On Windows,
/// programs in the system directory or signed by Microsoft are excluded, and that verdict is cached per path.
/// </summary>
public sealed class BeaconWatch
{
    /// <summary>How often the connections are read. <c>30 seconds</c>: a beacon's period is its tell, and its patience is hours.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly BeaconDetector detector;
    /// <summary>
    /// Seen is the time of the read and is not refreshed on a cache hit. An entry is therefore
    /// dropped ten minutes after it was read, even while the pid lives, and is read again.
    /// </summary>
    private readonly Dictionary<int, (string Path, DateTimeOffset Seen)> programs = [];
    private readonly Dictionary<string, bool> verdicts = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> previous = new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue lets the first Poll read at once.
    /// </summary>
    private DateTimeOffset due = DateTimeOffset.MinValue;
    private bool first = true;

    public BeaconWatch()
    {
        detector = new BeaconDetector(Excluded);
    }

    /// <summary>The type of the last error reading the connections, the one the status shows; cleared by the next good read.</summary>
    public string? LastError { get; private set; }

    /// <summary>Whether the kernel probe is carrying the connection events, which is also when this process's polling of them stops. One producer, not two feeding one detector twice.</summary>
    public bool KernelFed { get; private set; }

    /// <summary>One connection from the kernel; <c>null</c> when it was dropped for having no program or being this sensor's own.</summary>
    public Detection? Observe(string program, string address, int port, DateTimeOffset at)
    {
        // Once any kernel event arrives, this stays true, and Poll returns nothing from then on.
        this.KernelFed = true;
        return program.Length == 0 || program.EndsWith("lansavio-agent", StringComparison.OrdinalIgnoreCase)
            || program.EndsWith("lansavio-agent.exe", StringComparison.OrdinalIgnoreCase)
            ? null   // the sensor's own connection to its server: at the configured period, forever, by design
            : this.detector.Observe(program, address, port, at);
    }

    /// <summary>
    /// The polling side of the watch, when the kernel probe does not carry the connections: reads the established
    /// connections at most once per <see cref="Every"/> and hands the ones that are new since the last read to the detector.
    /// The first read only records what exists.
    /// </summary>
    public IReadOnlyList<Detection> Poll(DateTimeOffset now)
    {
        if (this.KernelFed || now < this.due)
        {
            return Array.Empty<Detection>();
        }
    
        // The timer's own period whatever happens below: a table that fails to read is not read again at once.
        this.due = now + Every;
        var found = new List<Detection>();
        try
        {
            var current = new HashSet<string>(StringComparer.Ordinal);
            foreach (var connection in IncidentSnapshot.EstablishedConnections())
            {
                var id = $"{connection.Pid}|{connection.Local}|{connection.Remote}";
                current.Add(id);
                // The first read only fills current. Pids 4 and below and this process are never
                // passed on.
                if (this.first || this.previous.Contains(id) || connection.Pid <= 4 || connection.Pid == Environment.ProcessId)
                {
                    continue;
                }

                // The split is at the last colon, so "[::1]:443" gives "::1" and port 443.
                var address = ParseEndpoint(connection.Remote).Address;
                if (address is null)
                {
                    continue;
                }

                var path = this.ProgramOf(connection.Pid, now);
                if (path is null || path.Length == 0)
                {
                    continue;
                }

                var observed = this.detector.Observe(path, address, ParseEndpoint(connection.Remote).Port, now);
                if (observed is not null)
                {
                    found.Add(observed);
                }
            }

            // Reached only when the whole table was read. After a failed read, the next one still
            // compares against the last good set.
            this.previous = current;
            this.first = false;
            this.LastError = null;
            foreach (var pid in this.programs.Where(pair => now - pair.Value.Seen > TimeSpan.FromMinutes(10)).Select(pair => pair.Key).ToList())
            {
                this.programs.Remove(pid);   // a pid that has lived its life: the next process that wears it is read again
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            this.LastError = e.GetType().Name;
        }

        return found;
    }

    public IReadOnlyDictionary<string, object?> Status() => new SortedDictionary<string, object?>(StringComparer.Ordinal)
    {
        ["connections_observed"] = this.detector.Observed,
        ["pairs_tracked"] = this.detector.Tracked,
        ["last_error"] = this.LastError,
    };

    /// <summary>The program of a connection, read once per life of the pid; <c>null</c> or empty where it cannot be read.</summary>
    private string? ProgramOf(int pid, DateTimeOffset now)
    {
        if (this.programs.TryGetValue(pid, out var known))
        {
            return known.Path;
        }

        string? path = null;
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // LinkTarget gives the target path of the exe link without resolving it further.
                path = new FileInfo($"/proc/{pid}/exe").LinkTarget; // the binary that was executed, by name and not by what it has become since
            }
            else if (OperatingSystem.IsWindows())
            {
                path = ProcessImage.Path(pid);
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // a process that ended between the connection being read and this, or one that cannot be read: left unreadable
        }

        // An unreadable program is cached as empty, so it is not retried until the entry ages out.
        // This call still returns null, and the caller skips both null and empty.
        this.programs[pid] = (path ?? "", now);
        return path;
    }

    /// <summary>Whether a program is part of the operating system: on Windows, in the system directory or signed by Microsoft, judged once per distinct path.</summary>
    private bool Excluded(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        if (this.verdicts.TryGetValue(path, out var known))
        {
            return known;
        }

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing separator keeps a sibling such as C:\WindowsApps from matching C:\Windows.
        // An empty folder path matches nothing.
        var verdict = windows.Length > 0 && path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)
            || AuthenticodeSignature.IsMicrosoft(path);
        // The cache holds at most 2049 entries, then it is emptied whole and every verdict is
        // worked out again.
        if (this.verdicts.Count > 2048)
        {
            this.verdicts.Clear();   // boundedness: the cache never grows past this
        }

        this.verdicts[path] = verdict;
        return verdict;
    }

    private static (string? Address, int Port) ParseEndpoint(string endpoint)
    {
        var separator = endpoint.LastIndexOf(':');
        // With no colon, a colon in first place, or a port that is not an integer, the result is
        // (null, 0), and the caller skips the connection.
        return separator <= 0 || !int.TryParse(endpoint[(separator + 1)..], out var port)
            ? (null, 0)
            : (endpoint[..separator].Trim('[', ']'), port);
    }
}
