/*
 * Captures what was running and connected when a high-severity detection arrives: processes, TCP
 * connections, administrative sessions and, on Windows, recent sign-in events. It writes this as
 * indented JSON into a snapshots folder under the state directory. Attach decides whether a
 * detection gets a snapshot, calls Take, and returns a copy of the detection whose evidence names
 * the file and its SHA-256, so the record can later be matched to its exact bytes. Take reads each
 * section through Part, so one unreadable source marks only that section; it writes through a
 * temporary file and then prunes the folder to the newest Keep files. Process and connection
 * readers use Win32 Toolhelp and IP Helper calls on Windows and /proc on Linux, and return empty
 * lists elsewhere. The instance keeps the time of the last attempt, a success counter and the last
 * error type.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LansaVio.Core.Model;
using LansaVio.Core.Response;
using LansaVio.Platform.Windows;


namespace LansaVio.Agent;

/// <summary>
/// <para>What was running and connected when a detection was made — evidence that
/// otherwise evaporates. Processes close, users log off and connections end; by the
/// time someone investigates, the trail that mattered is gone.</para>
/// </summary>
public sealed class IncidentSnapshot
{
    /// <summary>
    /// Caps the number of process entries in one snapshot on both Windows and Linux. This bounds
    /// file size on hosts with very many processes.
    /// </summary>
    private const int MaxProcesses = 4000;
    /// <summary>
    /// On Windows this caps the combined IPv4 and IPv6 list, and also the rows read per family. On
    /// Linux it applies to each /proc table separately, so up to twice this many connections can
    /// appear.
    /// </summary>
    private const int MaxConnections = 4000;
    public const string Schema = "lansavio.incident-snapshot.v1";
    /// <summary>
    /// Used twice: as the number of snapshot files kept on disk, and as the most sign-in events
    /// read into one snapshot.
    /// </summary>
    public const int Keep = 50;
    /// <summary>
    /// The shortest interval between two snapshot attempts from Attach. It is measured from the
    /// last attempt, whether or not that attempt succeeded.
    /// </summary>
    public static readonly TimeSpan MinimumGap = TimeSpan.FromMinutes(2);

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true
    };

    private readonly string directory;
    /// <summary>
    /// Starts at MinValue so the first qualifying detection always passes the gap check.
    /// </summary>
    private DateTimeOffset last = DateTimeOffset.MinValue;

    public IncidentSnapshot(string stateDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        // Snapshots live in their own subfolder, so the "*.json" listing and pruning only ever
        // touch snapshot files.
        directory = Path.Combine(stateDirectory, "snapshots");
    }

    public string Directory => directory;
    /// <summary>
    /// Counts only snapshots that were fully written. A failed attempt leaves it unchanged.
    /// </summary>
    public long Taken { get; private set; }
    /// <summary>
    /// Holds the exception type name of the latest failed Attach. A later success leaves it
    /// unchanged.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>Attach a snapshot reference to a significant detection; failures are
    /// reported rather than allowed to block the response that already happened.</summary>
    public Detection Attach(Detection detection, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(detection);
        // Skips detections below High, detections within MinimumGap of the previous attempt, and
        // categories starting with "sensor.". Each skip returns the same detection instance
        // untouched.
        if (detection.Severity < Severity.High || now - last < MinimumGap
            || detection.Category.StartsWith("sensor.", StringComparison.Ordinal))
        {
            return detection;
        }
        // Recorded before Take runs, so a failing attempt still holds back the next one for the
        // full gap.
        last = now;
        try
        {
            var (file, hash) = Take(detection, now);
            // Copies the evidence rather than changing it, so the incoming detection is never
            // altered. Any existing "snapshot" keys in the copy are overwritten.
            var evidence = new Dictionary<string, object?>(detection.Evidence, StringComparer.Ordinal)
            {
                ["snapshot"] = file,
                ["snapshot_sha256"] = hash
            };
            // Rebuilds the detection with every other field carried over unchanged; only the
            // evidence differs.
            return new Detection(detection.Category, detection.Severity, detection.Summary,
                detection.Source, evidence, detection.ObservedAt, detection.EventId,
                detection.ResponseAuthorized, detection.ResponseExempt);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception or EventLogException)
        {
            // Only the listed exception types are absorbed here. Any other exception propagates to
            // the caller.
            LastError = caught.GetType().Name;
            return detection;
        }
    }

    /// <summary>
    /// Public and not rate-limited, unlike Attach. Each call reads all sections, writes one file,
    /// prunes old files and returns the file name (not the full path) with the lowercase hex
    /// SHA-256 of the written bytes.
    /// </summary>
    public (string File, string Sha256) Take(Detection cause, DateTimeOffset now)
    {
        // Sorted dictionaries with ordinal keys make the key order in the JSON stable between
        // runs. The sessions list of strings is cast to objects so Part can take it, and sign-ins
        // are read only on Windows.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["schema"] = Schema,
            ["taken_utc"] = now.ToString("o", CultureInfo.InvariantCulture),
            ["machine"] = Environment.MachineName,
            ["cause"] = new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["event_id"] = cause.EventId,
                ["category"] = cause.Category,
                ["severity"] = SeverityNames.ToWire(cause.Severity),
                ["summary"] = cause.Summary,
                ["source"] = cause.Source
            },
            ["processes"] = Part(Processes),
            ["connections"] = Part(Connections),
            ["sessions"] = Part(() => Sessions().Cast<object?>().ToList()),
            ["sign_ins"] = OperatingSystem.IsWindows() ? Part(WindowsSignIns) : new List<object?>()
        }, Json);
        System.IO.Directory.CreateDirectory(directory);
        // The name begins with a fixed-width UTC timestamp, so ordinal name order equals time
        // order. It ends with at most the first eight characters of the event id; for example, id
        // "abc" gives "...Z-abc.json". A second snapshot with the same second and prefix replaces
        // the first.
        var file = now.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + "-"
            + cause.EventId[..Math.Min(8, cause.EventId.Length)] + ".json";
        var path = Path.Combine(directory, file);
        // Writing to a ".tmp" name and then moving it over the target means a reader never sees a
        // half-written ".json" file.
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, true);
        // Names sort newest first because they start with the timestamp. Skipping the first Keep
        // names leaves only older files, which are deleted; with 53 files, the 3 oldest go.
        foreach (var old in System.IO.Directory.EnumerateFiles(directory, "*.json").OrderByDescending(name => name, StringComparer.Ordinal).Skip(Keep))
        {
            File.Delete(old);
        }
        Taken++;
        // The hash covers exactly the bytes written to disk, so re-hashing the file must give the
        // same value.
        return (file, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    /// <summary>One part of a snapshot must never stop the rest being taken.</summary>
    private static object? Part(Func<List<object?>> read)
    {
        try
        {
            // Section readers run here, inside this try, so a failure while opening a source (for
            // example, the Security event log) is also caught.
            return read();
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception or EventLogException)
        {
            // In place of the list, the section becomes an object naming the exception type. This
            // shows a reader that the source could not be read, rather than that it was empty.
            return new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["unreadable"] = caught.GetType().Name
            };
        }
    }

    /// <summary>
    /// Returns file names only, newest first, in the same ordinal order pruning uses. Returns an
    /// empty list when no snapshot has ever been written.
    /// </summary>
    public IReadOnlyList<string> List()
        => System.IO.Directory.Exists(directory)
            ? System.IO.Directory.EnumerateFiles(directory, "*.json").Select(Path.GetFileName).OfType<string>()
                .OrderByDescending(name => name, StringComparer.Ordinal).ToList()
            : Array.Empty<string>();

    public IReadOnlyDictionary<string, object?> Status()
        => new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["directory"] = directory,
            ["taken"] = Taken,
            ["last_error"] = LastError
        };

    /// <summary>
    /// Any platform other than Windows and Linux gets an empty list.
    /// </summary>
    private static List<object?> Processes()
    {
        var result = new List<object?>();
        if (OperatingSystem.IsWindows())
        {
            // Take stops the Toolhelp iterator early, and disposing it runs the finally in
            // WindowsProcesses, which closes the handle.
            foreach (var (pid, parent, name) in WindowsProcesses().Take(MaxProcesses))
            {
                result.Add(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["pid"] = pid,
                    ["ppid"] = parent,
                    ["name"] = name,
                    ["path"] = ProcessPath(pid)
                });
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            // Numeric names are PIDs; other /proc entries are skipped. Up to 8000 entries are
            // looked at, while the MaxProcesses check below stops after 4000 recorded processes.
            foreach (var processDirectory in System.IO.Directory.EnumerateDirectories("/proc").Take(8000))
            {
                if (!int.TryParse(Path.GetFileName(processDirectory), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                {
                    continue;
                }
                try
                {
                    var stat = File.ReadAllText(Path.Combine(processDirectory, "stat"));
                    // The command name sits between the first "(" and the last ")". Using the last
                    // ")" keeps names that contain spaces or brackets whole; for "42 (a b) S 1
                    // ...", the name is "a b".
                    var open = stat.IndexOf('(');
                    var close = stat.LastIndexOf(')');
                    // Starts two characters after ")" to skip the closing bracket and the
                    // following space. fields[0] is then the state letter and fields[1] the parent
                    // PID.
                    var fields = stat[(close + 2)..].Split(' ');
                    string? path = null;
                    try
                    {
                        // Reads the link target of the exe entry. It stays null when that target
                        // cannot be read.
                        path = new FileInfo(Path.Combine(processDirectory, "exe")).LinkTarget;
                    }
                    catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
                    {
                        // Root cannot be read from a smaller account; the name remains evidence.
                    }
                    result.Add(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["pid"] = pid,
                        ["ppid"] = int.Parse(fields[1], CultureInfo.InvariantCulture),
                        ["name"] = stat[(open + 1)..close],
                        ["path"] = path
                    });
                }
                catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or FormatException or ArgumentOutOfRangeException or IndexOutOfRangeException)
                {
                    // A process can disappear while incident context is being collected.
                }
                // Checked after each directory, including ones that failed, so the loop ends as
                // soon as the cap of recorded processes is reached.
                if (result.Count >= MaxProcesses)
                {
                    break;
                }
            }
        }
        return result;
    }

    private static string? ProcessPath(int pid)
    {
        try
        {
            // On Windows the path comes from ProcessImage.Path; elsewhere from the main module of
            // the live process.
            if (OperatingSystem.IsWindows())
                return ProcessImage.Path(pid);
            using var process = Process.GetProcessById(pid);
            return process.MainModule?.FileName;
        }
        catch (Exception caught) when (caught is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // A process can exit between enumeration and its executable being read.
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<(int Pid, int Parent, string Name)> WindowsProcesses()
    {
        // Takes a Toolhelp snapshot of the process list. Both zero and -1 (the invalid handle
        // value) mean it failed, and the iterator then yields nothing.
        var snapshot = CreateToolhelp32Snapshot(2, 0);
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
        {
            yield break;
        }
        try
        {
            // Process32First needs the size field filled with the structure's size before the
            // call.
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snapshot, ref entry))
            {
                yield break;
            }
            do
            {
                // Each entry is copied into a tuple before the next call reuses the same
                // structure.
                yield return ((int)entry.ProcessId, (int)entry.ParentProcessId, entry.ExeFile);
            } while (Process32Next(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// The sequential Unicode layout mirrors the wide-character Toolhelp process entry that
    /// Process32FirstW and Process32NextW fill in, including the 260-character fixed buffer for the
    /// executable name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public IntPtr DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order,
        int family, int tableClass, uint reserved);

    private static List<object?> Connections()
    {
        var result = new List<object?>();
        if (OperatingSystem.IsWindows())
        {
            // Family 2 yields rows in the IPv4 layout and 23 in the 16-byte IPv6 layout (see
            // WindowsTcp). The overall Take caps the combined list.
            foreach (var (local, remote, state, pid) in WindowsTcp(2).Concat(WindowsTcp(23)).Take(MaxConnections))
            {
                result.Add(Connection(local, remote, state, pid));
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            // Built once, before either table is read, so every row can look up its owning PID.
            var owners = LinuxSocketOwners();
            foreach (var table in new[] { "tcp", "tcp6" })
            {
                var path = "/proc/net/" + table;
                if (!File.Exists(path)) continue;
                // Skip the header and read at most the cap.
                foreach (var line in File.ReadLines(path).Skip(1).Take(MaxConnections))
                {
                    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than ten fields are skipped. fields[1] and [2] are the
                    // endpoints, [3] the state in hex and [9] the socket inode. An inode with no
                    // known owner gets PID 0.
                    if (fields.Length < 10) continue;
                    result.Add(Connection(LinuxEndpoint(fields[1]), LinuxEndpoint(fields[2]),
                        LinuxState(fields[3]), owners.TryGetValue(fields[9], out var pid) ? pid : 0));
                }
            }
        }
        return result;
    }

    /// <summary>Established connections as (local, remote, pid). Empty where connections
    /// are not read, which is not the same as having none.</summary>
    public static IReadOnlyList<(string Local, string Remote, int Pid)> EstablishedConnections()
    {
        var result = new List<(string, string, int)>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var (local, remote, state, pid) in WindowsTcp(2).Concat(WindowsTcp(23)))
            {
                if (state == "established") result.Add((local, remote, pid));
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            Dictionary<string, int>? owners = null;
            foreach (var table in new[] { "tcp", "tcp6" })
            {
                var path = "/proc/net/" + table;
                if (!File.Exists(path)) continue;
                foreach (var line in File.ReadLines(path).Skip(1).Take(MaxConnections))
                {
                    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 10 || fields[3] != "01") continue; // 01 = TCP_ESTABLISHED
                    // The owner map is built only when the first established line is found, so a
                    // host with none never walks every process's descriptors.
                    owners ??= LinuxSocketOwners();
                    result.Add((LinuxEndpoint(fields[1]), LinuxEndpoint(fields[2]),
                        owners.TryGetValue(fields[9], out var pid) ? pid : 0));
                }
            }
        }
        return result;
    }

    private static SortedDictionary<string, object?> Connection(string local, string remote,
        string state, int pid)
        => new(StringComparer.Ordinal)
        {
            ["local"] = local,
            ["remote"] = remote,
            ["state"] = state,
            ["pid"] = pid
        };

    /// <summary>Socket inode to owning pid, read from each process's descriptors.</summary>
    private static Dictionary<string, int> LinuxSocketOwners()
    {
        // Maps socket inode to PID by following each process's fd links.
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var processDirectory in System.IO.Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(processDirectory), NumberStyles.None,
                CultureInfo.InvariantCulture, out var pid)) continue;
            try
            {
                foreach (var fd in System.IO.Directory.EnumerateFiles(Path.Combine(processDirectory, "fd")))
                {
                    var link = new FileInfo(fd).LinkTarget;
                    // A socket link looks like "socket:[12345]"; the slice drops the
                    // eight-character prefix and the closing bracket, leaving "12345".
                    if (link is not null && link.StartsWith("socket:[", StringComparison.Ordinal))
                    {
                        // TryAdd keeps the first PID found for a socket shared by several
                        // processes.
                        map.TryAdd(link[8..^1], pid);
                    }
                }
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
                // A process exits between reads; an unowned connection is reported
                // with pid 0, the same as on a system that cannot give the answer.
            }
        }
        return map;
    }

    /// <summary>The kernel's table entry: an address in hex, as 32-bit words, and a
    /// port in hex.</summary>
    private static string LinuxEndpoint(string hex)
    {
        var split = hex.IndexOf(':');
        var port = int.Parse(hex[(split + 1)..], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var bytes = Convert.FromHexString(hex[..split]);
        // Each 32-bit address word is written in reversed byte order; IPAddress takes
        // network order, so each word is reversed.
        for (var offset = 0; offset < bytes.Length; offset += 4) Array.Reverse(bytes, offset, 4);
        var address = new IPAddress(bytes);
        return (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? "[" + address + "]" : address.ToString()) + ":" + port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only these state codes get names; any other code becomes "other". Matching is exact against
    /// the text, so "0A" must be uppercase as read.
    /// </summary>
    private static string LinuxState(string hex) => hex switch
    {
        "01" => "established",
        "02" => "syn_sent",
        "03" => "syn_recv",
        "06" => "time_wait",
        "08" => "close_wait",
        "0A" => "listen",
        _ => "other"
    };

    /// <summary>
    /// Reads one address family's TCP table with owning PIDs, and returns an empty list whenever
    /// the size query or the read fails.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<(string Local, string Remote, string State, int Pid)> WindowsTcp(int family)
    {
        const int AllConnections = 5;
        var result = new List<(string, string, string, int)>();
        var size = 0;
        // The first call passes no buffer and only reports the size needed in size. Table class 5,
        // named AllConnections here, is the form whose rows the loop below reads with an owning
        // PID.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, AllConnections, 0);
        if (size <= 0)
        {
            return result;
        }
        var pointer = Marshal.AllocHGlobal(size);
        try
        {
            // Any nonzero result from the second call yields an empty list rather than an
            // exception.
            if (GetExtendedTcpTable(pointer, ref size, false, family, AllConnections, 0) != 0)
            {
                return result;
            }
            // The buffer starts with a 32-bit row count, and the rows follow from offset 4.
            var count = Marshal.ReadInt32(pointer);
            var row = pointer + 4;
            for (var index = 0; index < count && index < MaxConnections; index++)
            {
                if (family == 2)
                {
                    // MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID differ in widths.
                    var state = Marshal.ReadInt32(row);
                    // On a little-endian machine, BitConverter gives back the address bytes in
                    // memory order, which is the order IPAddress expects. The IPv4 row is 24
                    // bytes: state, local address, local port, remote address, remote port, PID.
                    var local = new System.Net.IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row + 4)));
                    var localPort = Port(Marshal.ReadInt32(row + 8));
                    var remote = new System.Net.IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row + 12)));
                    var remotePort = Port(Marshal.ReadInt32(row + 16));
                    var pid = Marshal.ReadInt32(row + 20);
                    result.Add((local + ":" + localPort, remote + ":" + remotePort,
                        WindowsState(state), pid));
                    row += 24;
                }
                else
                {
                    // The IPv6 row is 56 bytes. The bytes at offsets 16–19 and 40–43 are skipped,
                    // and the ports, state and PID follow at the offsets read here.
                    var local = new byte[16];
                    Marshal.Copy(row, local, 0, 16);
                    var localPort = Port(Marshal.ReadInt32(row + 20));
                    var remote = new byte[16];
                    Marshal.Copy(row + 24, remote, 0, 16);
                    var remotePort = Port(Marshal.ReadInt32(row + 44));
                    var state = Marshal.ReadInt32(row + 48);
                    var pid = Marshal.ReadInt32(row + 52);
                    result.Add(($"[{new System.Net.IPAddress(local)}]:{localPort}",
                        $"[{new System.Net.IPAddress(remote)}]:{remotePort}",
                        WindowsState(state), pid));
                    row += 56;
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
        return result;
    }

    /// <summary>
    /// Swaps the low two bytes of a port stored in network order; raw 0x5000 gives 0x0050 = 80.
    /// Higher bits are ignored.
    /// </summary>
    private static int Port(int raw) => ((raw & 0xff) << 8) | ((raw >> 8) & 0xff);

    // MIB_TCP_STATE
    private static string WindowsState(int state) => state switch
    {
        2 => "listen",
        3 => "syn_sent",
        4 => "syn_recv",
        5 => "established",
        8 => "close_wait",
        11 => "time_wait",
        _ => "other"
    };

    /// <summary>Administrative sessions visible from the service.</summary>
    private static IReadOnlyList<string> Sessions()
    {
        try
        {
            // On the listed failures this returns an empty list itself, so the sessions section
            // shows empty rather than Part's "unreadable" marker.
            return HostAddresses.AdminSessions().ToList();
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            // A failed session read must not make the whole snapshot useless.
            return Array.Empty<string>();
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<object?> WindowsSignIns()
    {
        var result = new List<object?>();
        // Reads the Security log newest first, filtered to the three event ids in the XPath query.
        var query = new EventLogQuery("Security", PathType.LogName,
            "*[System[(EventID=4624 or EventID=4625 or EventID=4648)]]")
        {
            ReverseDirection = true
        };
        using var reader = new EventLogReader(query);
        // Stops after Keep records or when the log runs out, whichever comes first.
        while (result.Count < Keep)
        {
            using var record = reader.ReadEvent();
            if (record is null)
            {
                break;
            }
            // Fields missing from an event come out as null through GetValueOrDefault instead of
            // failing the read.
            var fields = SysmonEvents.Fields(record.ToXml());
            result.Add(new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["utc"] = record.TimeCreated?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
                ["event_id"] = record.Id,
                ["account"] = fields.GetValueOrDefault("TargetUserName"),
                ["domain"] = fields.GetValueOrDefault("TargetDomainName"),
                ["logon_type"] = fields.GetValueOrDefault("LogonType"),
                ["address"] = fields.GetValueOrDefault("IpAddress"),
                ["program"] = fields.GetValueOrDefault("ProcessName")
            });
        }
        return result;
    }
}
